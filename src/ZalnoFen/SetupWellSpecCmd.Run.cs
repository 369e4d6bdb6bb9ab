/*
 * Prepares a project for the precast-concrete manhole schedule. It detects the categories of well
 * elements present in the model and keeps only those that accept parameter bindings. It ensures a
 * shared parameter file is open and has the VK group. It binds the text, length and volume
 * parameters to the kept categories, and makes sure a drafting view named after the schedule
 * exists. Categories are collected before the transaction starts, and every document change runs
 * inside one transaction, so an exception before Commit rolls the whole setup back.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZalnoFen
{
    // ---------- Настройка проекта под ведомость ЖБИ колодцев ----------
    public partial class SetupWellSpecCmd
    {
        const string SpecViewName = "Ведомость ЖБИ колодцев";
        const string SharedGroupName = "VK";

        #region Run — ФОП, параметры VK_*, привязка, вид ведомости
        public static void Run(UIDocument uidoc)
        {
            if (uidoc == null) throw new ArgumentNullException(nameof(uidoc));
            Document doc = uidoc.Document;
            var a = new AppCtx { app = doc.Application };

            // Категории колодцев — по найденным элементам ЖБИ
            CategorySet cats = a.app.Create.NewCategorySet();
            // Categories that cannot take a parameter binding are dropped, so the set can be
            // smaller than the detected list or even empty.
            foreach (BuiltInCategory bic in DetectWellCategories(doc))
            {
                Category cat = Category.GetCategory(doc, bic);
                if (IsBindableCategory(cat)) cats.Insert(cat);
            }

            using (Transaction t = new Transaction(doc, "VK: Настроить ведомость ЖБИ колодцев"))
            {
                t.Start();

                // ФОП приложения; если не задан — свой, в %AppData%\ZalnoFen
                DefinitionFile file = a.app.OpenSharedParameterFile();
                // With no shared parameter file set, one is created empty under AppData\ZalnoFen,
                // or reused if it already exists. It is then made the application's shared
                // parameter file, which changes that setting for the whole Revit session, and
                // opened again.
                if (file == null)
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalnoFen");
                    Directory.CreateDirectory(dir);
                    string path = Path.Combine(dir, "VK_SharedParameters.txt");
                    if (!File.Exists(path)) File.WriteAllText(path, "");
                    a.app.SharedParametersFilename = path;
                    file = a.app.OpenSharedParameterFile();
                }

                // The VK group is reused when the file already has it, otherwise it is created in
                // the file.
                var c = new BindingCtx
                {
                    group = file.Groups[SharedGroupName] ?? file.Groups.Create(SharedGroupName),
                    catSet = cats,
                    map = doc.ParameterBindings
                };

                // Текстовые, длины, объём — экземпляра, в группу "Данные"
                foreach (string name in TextParams)
                    Bind(Ext(name, SpecTypeId.String.Text, ref c), GroupTypeId.Data, ref a, ref c);
                foreach (string name in LengthParams)
                    Bind(Ext(name, SpecTypeId.Length, ref c), GroupTypeId.Data, ref a, ref c);
                Bind(Ext(VolumeParam, SpecTypeId.Volume, ref c), GroupTypeId.Data, ref a, ref c);

                EnsureDraftingView(doc, SpecViewName);

                t.Commit();
            }
        }
        #endregion
    }
}
