// Stand-in for Autodesk Revit's API (RevitAPI.dll): Autodesk.Revit.ApplicationServices.Application.
// OpenDocumentFile reads the XML model file of stubs/Revit/README.md.
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Только в заглушке: приложение создаёт хост (в Revit его даёт сам Revit).</summary>
        public Application() { Create = new Autodesk.Revit.Creation.Application(); }

        public Autodesk.Revit.Creation.Application Create { get; }

        /// <summary>
        /// Empty by default in this stub; in Revit it holds the path configured for the session.
        /// </summary>
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>Файл общих параметров, заданный в SharedParametersFilename; null, если не задан или его нет.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            return DefinitionFile.Read(SharedParametersFilename);
        }

        public Document OpenDocumentFile(string fileName) => ModelFile.Load(this, fileName);
    }
}
