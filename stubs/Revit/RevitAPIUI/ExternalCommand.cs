// Stand-in for Autodesk Revit's API (RevitAPIUI.dll): Result, IExternalCommand, IExternalApplication, ExternalCommandData. See stubs/Revit/README.md.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    /// <summary>Что хост передаёт команде: приложение с активным документом.</summary>
    public partial class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }
}
