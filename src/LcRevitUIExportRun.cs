using System;
using System.Threading;

namespace NavisWorks23
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using ElementSet = Autodesk.Revit.DB.ElementSet;

    public partial class LcRevitUIExport
    {
        /// <summary>
        /// Exports the active document. Without a file name the user picks one; the active 3D
        /// view is exported when there is one, else the model.
        /// </summary>
        public Result Execute(UIApplication app, ref string message, ElementSet elements, string filename)
        {
            m_ui_document = app.ActiveUIDocument;
            Document document = m_ui_document.Document;
            bool interactive = filename == null;
            if (interactive)
            {
                using (var dialog = new System.Windows.Forms.SaveFileDialog())
                {
                    dialog.Filter = "Scene cache (*.nwc)|*.nwc";
                    dialog.FileName = document.Title + ".nwc";
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return Result.Cancelled;
                    }
                    filename = dialog.FileName;
                }
            }
            var options = new NavisworksExportOptions();
            if (m_ui_document.ActiveView is View3D)
            {
                options.ExportScope = NavisworksExportScope.View;
                options.ViewId = m_ui_document.ActiveView.Id;
            }
            return Export(document, options, elements, ref message, filename, interactive);
        }

        /// <summary>
        /// Writes the document to filename with the .nwc extension. With a GUI the progress dialog
        /// runs on a thread of its own, so it keeps drawing while this thread exports.
        /// </summary>
        public Result Export(Document document, NavisworksExportOptions options, ElementSet elements,
          ref string message, string filename, bool guiAvailable)
        {
            m_document = document;
            m_application = document.Application;
            m_options = options;
            m_filename = filename.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase) ? filename : filename + ".nwc";
            RevitExportProgress progress = null;
            if (guiAvailable)
            {
                var thread = new Thread(() =>
                {
                    progress = new RevitExportProgress(m_filename, true);
                    m_event.Set();
                    progress.RunStatusForm();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                m_event.WaitOne();
            }
            else
            {
                progress = new RevitExportProgress(m_filename, false);
            }
            using (progress)
            {
                return ExportScene(progress, ref message);
            }
        }

        /// <summary>
        /// The selected elements, those the chosen or converted view shows, or, for a linked
        /// document, all of its elements.
        /// </summary>
        public override ElementSet GetElementSet(Document document)
        {
            var elements = new ElementSet();
            if (document == m_document && m_options.ExportScope == NavisworksExportScope.SelectedElements)
            {
                foreach (ElementId id in m_options.GetSelectedElementIds())
                {
                    Element element = document.GetElement(id);
                    if (element != null)
                    {
                        elements.Insert(element);
                    }
                }
                return elements;
            }
            View view = document == m_document ? (m_main_view ?? m_converted_view) : null;
            var collector = view != null ? new FilteredElementCollector(document, view.Id) : new FilteredElementCollector(document);
            foreach (Element element in collector.WhereElementIsNotElementType())
            {
                elements.Insert(element);
            }
            return elements;
        }

        /// <summary>
        /// A 3D view chosen as the scope is exported as it is; otherwise a 3D view is made.
        /// </summary>
        public override void SetConvertedView(ref string created_view_name)
        {
            m_main_view = m_options.ExportScope == NavisworksExportScope.View ? m_document.GetElement(m_options.ViewId) as View : null;
            m_converted_view = m_main_view as View3D;
            m_converted_view_was_created = false;
            if (m_converted_view != null)
            {
                return;
            }
            using (var transaction = new Transaction(m_document, "Export view"))
            {
                transaction.Start();
                Create3DView(ref created_view_name);
                transaction.Commit();
            }
        }

        #region Disposable Code
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_event.Close();
            }
        }
        #endregion // Disposable Code
    }
}
