/*
 * Runs the schedules-to-sheets command on specsheets.xml, which needs no input. It checks where
 * each ScheduleSheetInstance lands, which title-block type its sheet carries, and the section
 * parameters written to sheets, title blocks and a title-block type.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ZalnoFen.Tests
{
    // Задача 9: спецификации на листы. Штампы: TSL_DSG (тип 2) и STB_ВК_Форма_3 А3А (тип 4), А3.
    // Спецификации: «В1 Арматура» (10, 3 строки), «В1 Трубопроводы» (11, 20 строк = 175 мм), «T3,T4 Оборудование»
    // (12, латиница). Место на первом листе 191 мм, таблицы одна под другой через 6 мм, верх — 260 мм.
    public class SpecSheetsTests
    {
        private const string Cmd = "ZalnoFen.CreateSpecSheetsCmd";

        private static XDocument Model() => Harness.Model("specsheets.xml");

        private static XElement[] Of(XDocument d, string cls) =>
            d.Root.Elements("Element").Where(e => (string)e.Attribute("class") == cls).ToArray();

        /// <summary>
        /// Single fails if the parameter is missing or repeated.
        /// </summary>
        private static string P(XElement e, string name) =>
            (string)e.Elements("Param").Single(p => (string)p.Attribute("name") == name).Attribute("value");

        // «спецификация:тип штампа её листа:верх в мм» по порядку листов
        private static string[] Placed(XDocument d) =>
            Of(d, "ScheduleSheetInstance").Select(s =>
            {
                // A schedule's sheet is found through ownerView, and each sheet must own exactly
                // one FamilyInstance, its title block.
                var tb = Of(d, "FamilyInstance").Single(t => (string)t.Attribute("ownerView") == (string)s.Attribute("ownerView"));
                // y is the second point coordinate, in feet.
                var y = double.Parse(s.Attribute("point").Value.Split(',')[1], CultureInfo.InvariantCulture);
                // y is converted from feet to mm and rounded, so a top at 0.853 ft gives 260.
                return s.Attribute("viewId").Value + ":" + tb.Attribute("typeId").Value + ":" + Math.Round(y * 304.8);
            }).ToArray();

        [Fact]
        public void SchedulesOfEachSystemInCategoryOrderWithSectionSet()
        {
            var m = Model();
            // With 10 rows the piping table is 95 mm. The fixture table then starts at 260 − 95 −
            // 6 = 159 mm on the same sheet.
            Of(m, "ViewSchedule")[1].SetAttributeValue("rows", 10); // трубопроводы 95 мм: арматура влезает

            var (output, saved) = Harness.Run(m.ToString(), Cmd, "");

            Assert.Contains("Result: Succeeded", output);
            // Piping 11 comes first at 260, fixtures 10 sit below it at 159, and schedule 12 takes
            // its own sheet. All three are on title-block type 2.
            Assert.Equal(new[] { "11:2:260", "10:2:159", "12:2:260" }, Placed(saved));
            Assert.Equal(2, Of(saved, "ViewSheet").Length);
            // Every sheet and title block gets section ВК.С. Девятиграфка is 0 on the title
            // blocks, and the second FamilySymbol in the file gets Основной штамп 0.
            Assert.All(Of(saved, "ViewSheet"), s => Assert.Equal("ВК.С", P(s, "Раздел проекта")));
            Assert.All(Of(saved, "FamilyInstance"), t => Assert.Equal(("0", "ВК.С"), (P(t, "Девятиграфка"), P(t, "ADSK_Штамп Раздел проекта"))));
            Assert.Equal("0", P(Of(saved, "FamilySymbol")[1], "Основной штамп"));
        }

        [Fact]
        public void FullSheetGoesOnNewSheetOfSecondBlock()
        {
            // With the default 20 rows, piping takes 175 mm. Adding the 6 mm gap leaves only 10 mm
            // of the 191 mm, so fixtures 10 move to a new sheet with type 4 at 260.
            var (_, saved) = Harness.Run(Model().ToString(), Cmd, "");

            Assert.Equal(new[] { "11:2:260", "10:4:260", "12:2:260" }, Placed(saved));
            // The second title block, on the new sheet, gets Девятиграфка_Шапка 1 and the section.
            var second = Of(saved, "FamilyInstance")[1];
            Assert.Equal(("1", "ВК.С"), (P(second, "Девятиграфка_Шапка"), P(second, "ADSK_Штамп Раздел проекта")));
        }

        [Fact]
        public void VariantSystemScheduleOnlyOnItsOwnSheet()
        {
            var m = Model();
            // Schedule 13 names system В1о, which starts like В1 but is a different system.
            m.Root.Add(new XElement("Element", new XAttribute("id", "13"), new XAttribute("class", "ViewSchedule"),
                new XAttribute("name", "В1о Арматура"), new XAttribute("rows", "3")));

            var (_, saved) = Harness.Run(m.ToString(), Cmd, "");

            // Schedule 13 goes on a sheet of its own, type 2 at 260, and not onto В1's sheets.
            Assert.Equal(new[] { "11:2:260", "10:4:260", "12:2:260", "13:2:260" }, Placed(saved));
        }

        [Fact]
        public void MissingTitleBlockIsReported()
        {
            var m = Model();
            // Removing the second FamilySymbol leaves one of the needed title-block types missing.
            Of(m, "FamilySymbol")[1].Remove();

            var (output, saved) = Harness.Run(m.ToString(), Cmd, "");

            // The missing type ends the command as Cancelled, with no sheets created.
            Assert.Contains("[MessageBox] Не найден подходящий тип штампа.", output);
            Assert.Contains("Result: Cancelled", output);
            Assert.Empty(Of(saved, "ViewSheet"));
        }
    }
}
