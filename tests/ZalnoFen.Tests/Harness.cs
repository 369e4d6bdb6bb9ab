using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Xunit;

// Console общий для всех тестов: по одному
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalnoFen.Tests
{
    /// <summary>Запуск примера-хоста в процессе теста, как его запускает пользователь.</summary>
    public static class Harness
    {
        /// <summary>Модель из tests/ZalnoFen.Tests/Models.</summary>
        public static XDocument Model(string file, [CallerFilePath] string src = "") =>
            XDocument.Load(Path.Combine(Path.GetDirectoryName(src), "Models", file));

        /// <summary>
        /// Пишет модель во временный файл, запускает ZalnoFenHost с ответами input на Console.In,
        /// возвращает напечатанное и сохранённую модель (null, если она не сохранилась).
        /// command == null — только запуск надстройки (OnStartup/OnShutdown), без модели.
        /// </summary>
        public static (string Output, XDocument Saved) Run(string modelXml, string command, string input)
        {
            // A unique temp name keeps runs apart. The saved model sits beside it with an
            // ".out.xml" ending.
            var model = Path.Combine(Path.GetTempPath(), "zf_" + Guid.NewGuid().ToString("N") + ".xml");
            var saved = Path.ChangeExtension(model, ".out.xml");
            var output = new StringWriter();
            // Kept so the finally block can restore the console even if the host throws.
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;

            // Каждый запуск хоста — новый сеанс Revit: кэш проверки лицензии сбрасывается
            typeof(LicenseManager).GetField("_okCached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            try
            {
                // No input means the first read sees end of input, the same as an empty answer.
                Console.SetIn(new StringReader(input ?? ""));
                Console.SetOut(output);
                if (command == null)
                    ZalnoFenHost.Program.Run(new string[0]);
                else
                {
                    File.WriteAllText(model, modelXml);
                    ZalnoFenHost.Program.Run(new[] { model, command, saved });
                }
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }

            // The saved file is read before deletion. File.Delete does not throw for a file that
            // was never written.
            var doc = File.Exists(saved) ? XDocument.Load(saved) : null;
            File.Delete(model);
            File.Delete(saved);
            return (output.ToString(), doc);
        }
    }
}
