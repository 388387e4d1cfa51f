namespace NavisWorks23
{
    using Autodesk.Revit.UI;
    using ElementSet = Autodesk.Revit.DB.ElementSet;

    public partial class LcActivateSwitchBack
    {
        // Listening goes on until the command is disposed
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            LcAdaptationGlobals.Activate();
            return Result.Succeeded;
        }
    }
}
