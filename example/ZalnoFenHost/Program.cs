// Пример хоста: делает за Revit его часть для ZalnoFen.dll (см. README.md в корне).
// ZalnoFenHost.exe [model.xml CommandFullName [out.xml]]
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZalnoFenHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args) => Run(args);

        public static int Run(string[] args)
        {
            FormDriver.Hook();

            // Манифест рядом с exe: какую сборку загрузить и какой класс приложения создать
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var addIn = XDocument.Load(Path.Combine(dir, "ZalnoFen.addin")).Root.Element("AddIn");
            var asm = Assembly.LoadFrom(Path.Combine(dir, (string)addIn.Element("Assembly")));
            var app = (IExternalApplication)Activator.CreateInstance(asm.GetType((string)addIn.Element("FullClassName"), true));

            var ribbon = new UIControlledApplication();
            Console.WriteLine("OnStartup: " + app.OnStartup(ribbon));
            if (args.Length < 2)
            {
                app.OnShutdown(ribbon);
                return 0;
            }

            // Команда — как Revit запускает её по кнопке: на открытой модели через ExternalCommandData
            var uiapp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            var uidoc = uiapp.OpenAndActivateDocument(args[0]);
            var cmd = (IExternalCommand)Activator.CreateInstance(asm.GetType(args[1], true));
            string message = "";
            Result result;
            try { result = cmd.Execute(new ExternalCommandData { Application = uiapp }, ref message, new ElementSet()); }
            catch (Exception ex) { result = Result.Failed; message = ex.Message; } // Revit: сбой внешней команды
            Console.WriteLine("Result: " + result);
            Console.WriteLine("Message: " + message);

            app.OnShutdown(ribbon);
            if (args.Length > 2) uidoc.Document.SaveAs(args[2]);
            return result == Result.Succeeded ? 0 : 1;
        }
    }
}
