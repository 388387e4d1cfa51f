/*
 * Handles the export command for the Revit application. CanExecute always enables it. Executed
 * runs an LcRevitUIExport over the raising application with an empty element set, then disposes
 * it. OnShutdown has nothing to release.
 */
using System;

namespace NavisWorks23
{

	using Autodesk.Revit.DB;

	using Autodesk.Revit.Attributes;
	using Autodesk.Revit.UI;
	using Autodesk.Revit.UI.Events;
	using ElementSet = Autodesk.Revit.DB.ElementSet;

	[Transaction(TransactionMode.Manual)]
	public partial class LcRevitExportApplication : IExternalApplication, IDisposable
	{
		public virtual Result OnShutdown(UIControlledApplication application)
		{
			return Result.Succeeded;
		}

		/// <summary>
		/// Runs the Navisworks export for the application raising the command.
		/// </summary>
		private static void Executed(object sender, ExecutedEventArgs e)
		{
			using (var ui = new LcRevitUIExport())
			{
				// The sender is cast with as, so a sender of any other type reaches Execute as
				// null.
				var uiApp = sender as UIApplication;
				string exceptionMessage = null;
				var elements = new ElementSet();
				ui.Execute(uiApp, ref exceptionMessage, elements, null);
			}
		}

		private static void CanExecute(object sender, CanExecuteEventArgs e)
		{
			e.CanExecute = true;
		}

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
