// Stand-in for Autodesk Revit's API (RevitAPIUI.dll): UIApplication, UIDocument. See stubs/Revit/README.md.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>Запущенное приложение. ExternalEvent.Raise работает с последним созданным.</summary>
    public partial class UIApplication
    {
        internal static UIApplication Current;

        public UIApplication(ApplicationServices.Application application)
        {
            Application = application;
            Current = this;
        }

        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }

        /// <summary>Открывает файл модели (stubs/Revit/README.md) и делает его активным документом.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
            return ActiveUIDocument;
        }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }
    }
}
