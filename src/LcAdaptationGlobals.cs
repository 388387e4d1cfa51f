using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace NavisWorks23
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;

    internal static class LcAdaptationGlobals
    {
        // Whether the writer API is initialised
        public static bool yr;

        // The viewer asks to switch back by writing an exported element's Id into this file
        public static readonly string RequestFile = Path.Combine(Path.GetTempPath(), "nwswitchback.txt");

        private static FileSystemWatcher s_watcher;
        private static ExternalEvent s_event;

        public static void LiNwcApiTerminate()
        {
            Module1.LiNwcApiTerminate();
            yr = false;
        }

        // Asks the user to confirm stopping the export; true means stop
        public static bool atg()
        {
            return MessageBox.Show("Stop the export?", "Export", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Starts listening for the viewer's requests. The host takes API calls only in its own
        /// context, so the watcher raises an external event instead of acting on its thread.
        /// </summary>
        public static void Activate()
        {
            if (s_watcher != null)
            {
                return;
            }
            ExternalEvent request = ExternalEvent.Create(new LcSwitchBackHandler());
            s_event = request;
            s_watcher = new FileSystemWatcher(Path.GetDirectoryName(RequestFile), Path.GetFileName(RequestFile));
            s_watcher.Created += delegate { request.Raise(); };
            s_watcher.Changed += delegate { request.Raise(); };
            s_watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Carries out the pending request: selects and shows the element in the active document.
        /// A request that is gone or not yet a whole Id is left for the next change to bring; an
        /// Id that names no element changes nothing.
        /// </summary>
        public static void arg(UIApplication uiApp)
        {
            long id;
            try
            {
                if (!long.TryParse(File.ReadAllText(RequestFile).Trim(), out id))
                {
                    return;
                }
                File.Delete(RequestFile);
            }
            catch (IOException)
            {
                return;
            }
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Element element = uiDoc == null ? null : uiDoc.Document.GetElement(new ElementId(id));
            if (element == null)
            {
                return;
            }
            uiDoc.Selection.SetElementIds(new List<ElementId> { element.Id });
            uiDoc.ShowElements(element.Id);
        }

        // Stops listening
        public static void ari()
        {
            if (s_watcher != null)
            {
                s_watcher.Dispose();
                s_watcher = null;
            }
            if (s_event != null)
            {
                s_event.Dispose();
                s_event = null;
            }
        }
    }
}
