/*
 * Concrete exporter built on LcIRevitBase. It reports no scene statistics, so ExportScene appends
 * nothing to the caller's message.
 */
using System;

namespace NavisWorks23
{
    using Autodesk.Revit.DB;

    using Autodesk.Revit.UI;
    using ElementSet = Autodesk.Revit.DB.ElementSet;

    public partial class LcRevitUIExport : LcIRevitBase, IDisposable 
    {
        /// <summary>
        /// Starts unsignalled, so the first wait on it blocks until Set is called.
        /// </summary>
        System.Threading.AutoResetEvent m_event = new System.Threading.AutoResetEvent(false);
        NavisworksExportOptions m_options;
        UIDocument m_ui_document;

        protected override string GetSceneStatisticsInfo()
        {
            return "";
        }

        #region Disposable Code
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion // Disposable Code
    }
}
