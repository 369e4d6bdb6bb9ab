/*
 * Runs the pipe-insulation command on insulate.xml with dialog answers. It checks the printed
 * counts and the PipeInsulation elements in the saved model, which are matched to pipes through
 * their host attribute.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ZalnoFen.Tests
{
    // Задача 5: изоляция труб. Модель: В1 — 11, ввод 110 мм 12, 13 с изоляцией 30; T3 (латиница) — 14; Т4 — 15.
    public class PipeInsulateTests
    {
        private static string Model() => Harness.Model("insulate.xml").ToString();

        private static XElement[] Insulation(XDocument d) =>
            d.Root.Elements("Element").Where(e => (string)e.Attribute("class") == "PipeInsulation").ToArray();

        /// <summary>
        /// Host ids are sorted so the checks do not depend on creation order.
        /// </summary>
        private static string[] Hosts(XDocument d) =>
            Insulation(d).Select(e => (string)e.Attribute("host")).OrderBy(h => h).ToArray();

        [Fact]
        public void B1IsInsulatedButLargeInletAndInsulatedPipeIsSkipped()
        {
            // With default options, the input clicks #5 and then #3.
            var (output, saved) = Harness.Run(Model(), "ZalnoFen.PipeInsulateCmd", "click #5\nclick #3\n");

            // Of the three pipes found, the 110 mm inlet 12 is filtered out. Pipe 13 already has
            // insulation and is skipped, so only pipe 11 gets new insulation.
            Assert.Contains("Труб найдено (до фильтра): 3\nК изоляции: 2\nСоздано изоляций: 1\nУдалено старых: 0\nПропущено: 1", output);
            Assert.Equal(new[] { "11", "13" }, Hosts(saved));
            var made = Insulation(saved).Single(e => (string)e.Attribute("host") == "11");
            Assert.Equal("20", (string)made.Attribute("typeId"));
            Assert.Equal("0.04265", (string)made.Element("Param").Attribute("value")); // толщина из типа
        }

        [Fact]
        public void ReplaceExistingDeletesOldInsulationAndMakesItAnew()
        {
            // Setting #4 to 1 turns on replacement: pipe 13's old insulation is deleted and made
            // again, so nothing is skipped.
            var (output, saved) = Harness.Run(Model(), "ZalnoFen.PipeInsulateCmd", "#4=1\nclick #5\nclick #3\n");

            Assert.Contains("Создано изоляций: 2\nУдалено старых: 1\nПропущено: 0", output);
            Assert.Equal(new[] { "11", "13" }, Hosts(saved));
            // Both insulations now have type 20, including the one remade on pipe 13.
            Assert.All(Insulation(saved), e => Assert.Equal("20", (string)e.Attribute("typeId")));
        }

        [Fact]
        public void T3T4TakesBothSystemsWithLatinLookAlikes()
        {
            // Setting #3 to 1 selects T3/T4. Pipe 14's system name uses a Latin T and is still
            // found, together with pipe 15.
            var (output, saved) = Harness.Run(Model(), "ZalnoFen.PipeInsulateCmd", "#3=1\nclick #5\nclick #3\n");

            Assert.Contains("Труб найдено (до фильтра): 2", output);
            // Pipe 13 keeps its old insulation, while pipes 14 and 15 get new insulation.
            Assert.Equal(new[] { "13", "14", "15" }, Hosts(saved));
        }
    }
}
