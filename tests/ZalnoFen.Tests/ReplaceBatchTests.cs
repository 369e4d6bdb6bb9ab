/*
 * Runs the batch replacement command on replace_batch.xml and checks the type ids and diameters in
 * the saved model. SteelToPp enters the target type name in control #4 and clicks #5; the cancel
 * test clicks #6 instead.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ZalnoFen.Tests
{
    // Задача 6: массовая замена. Модель: стальные трубы 11 (20 мм), 12 (25 мм), отвод 41, тройник 42, муфта 43;
    // тип ПП «Водопровод PN20» (ПП по материалу сегмента, размеры 20/25/32) и ПП-фитинги 31, 33, 35.
    public class ReplaceBatchTests
    {
        private const string SteelToPp = "#4=Водопровод PN20\nclick #5\n";

        private static XDocument Model() => Harness.Model("replace_batch.xml");

        /// <summary>
        /// Single fails the test if the id is missing or repeated.
        /// </summary>
        private static XElement El(XDocument d, string id) =>
            d.Root.Elements("Element").Single(e => (string)e.Attribute("id") == id);

        private static string Type(XDocument d, string id) => (string)El(d, id).Attribute("typeId");
        /// <summary>
        /// The diameter is read from the element's first Param child.
        /// </summary>
        private static string Dia(XDocument d, string id) => (string)El(d, id).Element("Param").Attribute("value");

        [Fact]
        public void SteelToPpTakesNextSizeAndPpFittings()
        {
            var (output, saved) = Harness.Run(Model().ToString(), "ZalnoFen.ReplaceBatchMepCmd", SteelToPp);

            // Two pipes and three fittings are replaced, and nothing is skipped.
            Assert.Contains("Заменено труб: 2\nЗаменено фитингов: 3\nПропущено (нет типа фитинга / нет большего типоразмера): 0", output);
            // Pipes 11 and 12 take type 4, and the elbow, tee and coupling take fittings 31, 33
            // and 35.
            Assert.Equal(new[] { "4", "4", "31", "33", "35" }, new[] { "11", "12", "41", "42", "43" }.Select(id => Type(saved, id)));
            // Each pipe moves up one size. 20 mm becomes 0.082 ft, which is 25/304.8, and 25 mm
            // becomes 0.105 ft, which is 32/304.8.
            Assert.Equal(new[] { "0.082", "0.105" }, new[] { Dia(saved, "11"), Dia(saved, "12") });
        }

        [Fact]
        public void PipeWithoutLargerSizeIsSkipped()
        {
            var m = Model();
            // Removing the last size leaves pipe 12 (25 mm) with no larger size.
            El(m, "3").Elements("Size").Last().Remove(); // ПП только 20 и 25 мм

            var (output, saved) = Harness.Run(m.ToString(), "ZalnoFen.ReplaceBatchMepCmd", SteelToPp);

            // Only pipe 11 is replaced.
            Assert.Contains("Заменено труб: 1", output);
            // Pipe 12 keeps steel type 1 and its 25 mm diameter of 0.082 ft.
            Assert.Equal(("1", "0.082"), (Type(saved, "12"), Dia(saved, "12")));
        }

        [Fact]
        public void FittingKindWithoutPpTypeIsSkipped()
        {
            var m = Model();
            El(m, "33").Remove(); // нет ПП-тройника

            var (output, saved) = Harness.Run(m.ToString(), "ZalnoFen.ReplaceBatchMepCmd", SteelToPp);

            // Tee 42 has no matching fitting, so it is skipped and keeps its steel type 23, while
            // the other two fittings change.
            Assert.Contains("Заменено фитингов: 2\nПропущено (нет типа фитинга / нет большего типоразмера): 1", output);
            Assert.Equal("23", Type(saved, "42"));
        }

        [Fact]
        public void CancelChangesNothing()
        {
            // Clicking #6 after choosing the type cancels the command.
            var (output, saved) = Harness.Run(Model().ToString(), "ZalnoFen.ReplaceBatchMepCmd", "#4=Водопровод PN20\nclick #6\n");

            Assert.Contains("Result: Cancelled", output);
            // All five elements keep their original type ids.
            Assert.Equal(new[] { "1", "1", "21", "23", "25" }, new[] { "11", "12", "41", "42", "43" }.Select(id => Type(saved, id)));
        }
    }
}
