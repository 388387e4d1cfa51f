namespace NavisWorks23
{
	using Autodesk.Revit.DB.ExternalService;
	using Autodesk.Revit.UI;

	public partial class LcRevitExportApplication
	{
		// The host's own export command, which the add-in carries out instead
		public const string ExportCommandName = "ID_EXPORT_NWC";

		/// <summary>
		/// Registers the exporter with the host's export service and binds the export command.
		/// </summary>
		public virtual Result OnStartup(UIControlledApplication application)
		{
			ExternalService service = ExternalServiceRegistry.GetService(
			  ExternalServices.BuiltInExternalServices.NavisworksExporterService);
			service.AddServer(new LcNavisworksExporter());
			AddInCommandBinding binding = application.CreateAddInCommandBinding(
			  RevitCommandId.LookupCommandId(ExportCommandName));
			binding.Executed += Executed;
			binding.CanExecute += CanExecute;
			return Result.Succeeded;
		}
	}
}
