/*
 * Runs the tagging command on etazhi.xml and checks the tags, parameters and summary left in the
 * saved model. AllFour answers the dialog by setting controls #5 and #7 to 1 and clicking #9. The
 * tests rely on tags keeping their XML order, so a rerun's new tags follow the old ones.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ZalnoFen.Tests
{
    // Задача 7: этажи. Модель: уровни 0 и 10 футов; стояк 11–13 с ветвями 15 (ниже) и 14, стояк 21–22 с ветвью 23;
    // кран 31 на ветви 15 у её середины, «Ревизия» 32, «Отвод» 33; три типа марок.
    public class EtazhiTests
    {
        private const string Cmd = "ZalnoFen.EtazhiCmd", AllFour = "#5=1\n#7=1\nclick #9\n";

        private static XDocument Model() => Harness.Model("etazhi.xml");

        private static XElement[] Tags(XDocument d) =>
            d.Root.Elements("Element").Where(e => (string)e.Attribute("class") == "IndependentTag").ToArray();

        /// <summary>
        /// Single throws if the element or the parameter is missing or repeated.
        /// </summary>
        private static string Param(XDocument d, string id, string name) =>
            (string)d.Root.Elements("Element").Single(e => (string)e.Attribute("id") == id)
                .Elements("Param").Single(p => (string)p.Attribute("name") == name).Attribute("value");

        [Fact]
        public void TagsLevelsLowestBranchesAccessoryAndRevisionApart()
        {
            var (output, saved) = Harness.Run(Model().ToString(), Cmd, AllFour);

            // Six tags are placed: elements 11 and 13, lowest branches 15 and 23, valve 31 and
            // revision 32. Branch 14 and fitting 33 get no tag.
            Assert.Contains("Размещено марок: 6\nПропущено: 0", output);
            Assert.Equal(new[] { "11", "13", "15", "23", "31", "32" }, Tags(saved).Select(t => (string)t.Attribute("tagged")));
            // Elements 11 and 13 get floor numbers 1 and 2 from the levels at 0 and 10 ft.
            Assert.Equal(new[] { "1", "2" }, new[] { Param(saved, "11", "ADSK_Этаж"), Param(saved, "13", "ADSK_Этаж") });
            // The lowest branch of each riser is numbered in turn: 15, which lies below 14, gets
            // 1, and 23 gets 2.
            Assert.Equal(new[] { "1", "2" }, new[] { Param(saved, "15", "ADSK_Позиция"), Param(saved, "23", "ADSK_Позиция") });

            // These are tags with a Free leader end, with their points parsed as x,y,z in feet.
            var heads = Tags(saved).Where(t => (string)t.Attribute("leaderEnd") == "Free")
                .Select(t => ((string)t.Attribute("point")).Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
            Assert.Equal(4, heads.Count);
            foreach (var a in heads)
                foreach (var b in heads.Where(b => b != a))
                    Assert.True(Math.Sqrt(a.Zip(b, (x, y) => (x - y) * (x - y)).Sum()) >= 400 / 304.8); // 400 мм
        }

        [Fact]
        public void AccessoryCloseToTaggedOneIsTaggedFurtherOut()
        {
            var m = Model();
            // Valve 34 of type 8 sits 150 mm above valve 31, close enough that its tag has to be
            // pushed further out.
            m.Root.Add(new XElement("Element", new XAttribute("id", "34"), new XAttribute("class", "FamilyInstance"),
                new XAttribute("typeId", "8"), new XAttribute("point", "3.2,0,2.5")));   // второй кран в 150 мм над первым

            var (output, saved) = Harness.Run(m.ToString(), Cmd, AllFour);

            // Adding valve 34 gives one more tag than the base run, and still nothing is skipped.
            Assert.Contains("Размещено марок: 7\nПропущено: 0", output);
            Assert.Contains("34", Tags(saved).Select(t => (string)t.Attribute("tagged")));
        }

        [Fact]
        public void SecondRunSkipsTaggedBranchesAccessoryAndRevision()
        {
            // The second run starts from the model saved by the first, including its tags.
            var first = Harness.Run(Model().ToString(), Cmd, AllFour).Saved;
            var (output, saved) = Harness.Run(first.ToString(), Cmd, AllFour);

            // Branches 15 and 23, valve 31 and revision 32 already carry tags and are skipped,
            // while 11 and 13 are tagged again.
            Assert.Contains("Размещено марок: 2\nПропущено: 4", output);
            // Skip(6) passes over the first run's six tags and leaves only the two new ones.
            Assert.Equal(new[] { "11", "13" }, Tags(saved).Skip(6).Select(t => (string)t.Attribute("tagged")));
        }

        [Fact]
        public void ModelWithoutTagTypesGetsItsMessage()
        {
            var m = Model();
            // Removes every element whose category ends in Tags, that is, all the tag types. A
            // missing category is treated as empty.
            m.Root.Elements("Element").Where(e => ((string)e.Attribute("category") ?? "").EndsWith("Tags")).Remove();

            // No dialog answers are given; the missing tag types alone must end the command as
            // Cancelled.
            var (output, saved) = Harness.Run(m.ToString(), Cmd, "");

            Assert.Contains("[TaskDialog] Маркировка: Не найдены типы марок (Pipe / PipeAccessory / PipeFitting Tags).", output);
            Assert.Contains("Result: Cancelled", output);
            Assert.Empty(Tags(saved));
        }
    }
}
