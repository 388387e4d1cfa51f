using System;

namespace NavisWorks23
{
    using Autodesk.Revit.DB;
    using ElementSet = Autodesk.Revit.DB.ElementSet;
    using ExternalService = Autodesk.Revit.DB.ExternalService;
    using INavisworksExporter = Autodesk.Revit.DB.INavisworksExporter;
    using System.IO;

    public class LcNavisworksExporter : INavisworksExporter, IDisposable
    {
        #region INavisworksExporter Implementation

        /// <summary>
        /// Performs the Navisworks data export.
        /// </summary>
        /// <param name="document"> The document being exported. </param>
        /// <param name="folder">The folder in which to export the file.</param>
        /// <param name="name"> The requested name of the file to be written.
        /// Does not include the file extension .nwd/.nwc as this is
        /// determined automatically using parameters in the export options.</param>
        /// <param name="options"> The additional export options
        /// and export directory and file name( Manufacturer specific ) .</param>
        public virtual void Export(Document document, string folder, string name,
          NavisworksExportOptions options)
        {
            // A new UI exporter per call, disposed when the export ends, so no state carries over
            // between exports.
            using (var ui = new LcRevitUIExport())
            {
                string exceptionMessage = null;

                // An empty element set is passed, leaving the selection to the options and
                // document.
                var elements = new ElementSet();
                // The name has no extension; the extension is chosen later from the options.
                var filename = Path.Combine(folder, name);
                ui.Export(document, options, elements, ref exceptionMessage, filename, false);
            }
        }

        /// <summary>
        /// Validates the user provided export options.
        /// </summary>
        /// <param name="document"> The document being exported. </param>
        /// <param name="folder">The folder in which to export the file.</param>
        /// <param name="name">The requested name of the file to be written.</param>
        /// <param name="options"> The additional export options
        /// and export directory and file name( Manufacturer specific ) .</param>
        /// <param name="exceptionMessage">
        /// The error message if an exception thrown when validating the options.
        /// </param>
        /// <returns> Returns true if the options settings are valid, otherwise returns false. </returns>
        public virtual bool ValidateExportOptions(Document document, string folder, string name,
          NavisworksExportOptions options, ref string exceptionMessage)
        {
            // Only view-scoped exports are checked; other scopes always pass. The error message is
            // never set.
            if (options.ExportScope == NavisworksExportScope.View)
            {
                if (options.ViewId == null)
                    return false;

                // A view id that does not resolve in this document fails validation.
                var view = document.GetElement(options.ViewId);
                if (view == null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns an addin's verbose description in the add-in manager dialog.
        /// </summary>
        /// <returns> A string with the add-in's verbose description. </returns>
        public virtual string GetDescription()
        {
            // The same number is used in GetName, so both must change together.
            return "Autodesk Navisworks Exporters " + 2026;
        }

        /// <summary>
        /// Returns an addin's non-localized user visible name in the add-in manager dialog.
        /// </summary>
        /// <returns> A string with the add-in's non-localized user visible name. </returns>
        public virtual string GetName()
        {
            return "Navisworks " + 2026;
        }

        /// <summary>
        /// Gets the unique identifier for the external server exported by the application.
        /// </summary>
        /// <returns> The unique identifier for the server application. </returns>
        public virtual Guid GetServerId()
        {
            // Fixed identifier for this server within the export service. Changing it registers a
            // different server.
            return new Guid("68E1934C-EC3B-410C-8C82-434F0CF25446");
        }

        /// <summary>
        /// Gets the ID of this set of Navisworks export services.
        /// </summary>
        /// <returns> The ID of this set of export services. </returns>
        public virtual ExternalService.ExternalServiceId GetServiceId()
        {
            return Autodesk.Revit.DB.ExternalService.ExternalServices.
              BuiltInExternalServices.NavisworksExporterService;
        }

        /// <summary>
        /// Gets the name of the vendor providing the Navisworks export services.
        /// </summary>
        /// <returns> The vendor identifier string. </returns>
        /// <seealso cref="GetServiceId()"/>
        public virtual string GetVendorId()
        {
            return "Autodesk Navisworks";
        }

        #endregion // INavisworksExporter Implementation

        #region Disposable Code
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion // Disposable Code
    }
}
