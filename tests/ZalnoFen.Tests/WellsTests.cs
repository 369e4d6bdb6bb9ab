using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using VK_Core.Wells;
using Xunit;

namespace ZalnoFen.Tests
{
    // Задачи 11 и 12: колодцы. Модель: уровень, типы ЖБИ в разных написаниях ("КС 10-9", латинское "KC7.3",
    // "ПП15-1", "КС-10.3"), ПН15 не активирован, люки — семейство на рабочей плоскости.
    // Строки: 1 — авто-диаметр; 2 — слишком мелкая; 3 — Ø1500 с горловиной 1000 и люком Л.
    public class WellsTests
    {
        private static string Model() => Harness.Model("nvk_wells.xml").ToString();

        private static XElement One(XDocument d, string typeId) =>
            d.Root.Elements("Element").Single(e => (string)e.Attribute("typeId") == typeId);

        private static string P(XElement e, string name) =>
            (string)e.Elements("Param").Single(p => (string)p.Attribute("name") == name).Attribute("value");

        private static int Mm(string ft) => (int)Math.Round(double.Parse(ft, System.Globalization.CultureInfo.InvariantCulture) * 304.8);

        private static int Z(XElement e) => Mm(((string)e.Attribute("point")).Split(',')[2]);

        [Fact]
        public void WaterWellsStackToRowDepthAndShallowRowIsReported()
        {
            var (output, saved) = Harness.Run(Model(), "ZalnoFen.NvkWaterCmd",
                "#4=7\n#11=110\n#12=110\n#13=2510\n#17=63\n#19=500\n#23=160\n#24=160\n#25=2640\n#26=1500\n#27=Л\n#28=1\nclick #101\n");

            Assert.Contains("[MessageBox] Строка 2: Глубина 500 мм мала: наименьший колодец Ø1000 — 1030 мм.", output);
            XElement pn10 = One(saved, "11"), pn15 = One(saved, "12");
            Assert.Equal(2510, Mm(P(pn10, "Полная глубина колодца по профилю")));
            Assert.Equal(new[] { "1780", "630", "110", "1", "7" }, new[] { "Высота_рабочей_части", "Горловина",
                "ADSK_Позиция_Сортировка", "ADSK_Позиция_Комплект", "Сейсмичность" }.Select(n => P(pn10, n)));
            Assert.Equal(2510 - 120, Z(One(saved, "21")));            // люк Т сверху стопки
            Assert.Equal(2640, Mm(P(pn15, "Полная глубина колодца по профилю")));
            Assert.Equal(2640 - 80, Z(One(saved, "22")));             // люк Л
            Assert.Equal(2640 - 80 - 70 - 150 - 290, Z(One(saved, "18"))); // КС10.3 на "ПП 15-1"
        }

        [Fact]
        public void SewerWellsAddTrayToStack()
        {
            var (output, saved) = Harness.Run(Model(), "ZalnoFen.NvkSewerCmd",
                "#11=160\n#12=2770\n#15=КСП\n#17=315\n#18=900\n#23=200\n#24=2940\n#25=1500\n#26=Л\n#28=1\nclick #101\n");

            Assert.Contains("[MessageBox] Строка 2: Глубина 900 мм мала: наименьший колодец Ø1000 с лотком 415 мм — 1445 мм.", output);
            XElement pn10 = One(saved, "11"), pn15 = One(saved, "12");
            Assert.Equal(2770, Mm(P(pn10, "Полная глубина колодца по профилю")));
            Assert.Equal(260, Mm(P(pn10, "Глубина лотка")));
            Assert.Equal("КСП", P(pn10, "Марка колодца"));
            Assert.Equal(2770 - 260 - 120, Z(One(saved, "21")));
            Assert.Equal(2940, Mm(P(pn15, "Полная глубина колодца по профилю")));
            Assert.Equal(2940 - 300 - 80, Z(One(saved, "22")));
        }

        [Fact]
        public void WellOnLevelChosenByName()
        {
            var m = Harness.Model("nvk_wells.xml");
            m.Root.AddFirst(XElement.Parse("<Element id=\"5\" class=\"Level\" name=\"Этаж 2\"><Param bip=\"LEVEL_ELEV\" type=\"Double\" value=\"10\"/></Element>"));

            var (_, saved) = Harness.Run(m.ToString(), "ZalnoFen.NvkWaterCmd", "#2=Этаж 2\n#11=110\n#13=2510\nclick #101\n");

            Assert.Equal(3048, Z(One(saved, "11")));
        }

        [Fact]
        public void MissingTypeIsReportedWithSimilarNames()
        {
            var (output, saved) = Harness.Run(Model().Replace("name=\"КО\"", "name=\"КО-6\""), "ZalnoFen.NvkWaterCmd",
                "#11=110\n#13=2510\nclick #101\n");

            Assert.Contains("[MessageBox] Строка 1\nНет типов: КО\n\nВозможные совпадения:\nКО → КО-6; ПО", output);
            Assert.DoesNotContain(saved.Root.Elements(), e => (string)e.Attribute("class") == "FamilyInstance");
        }

        [Fact]
        public void DiameterFollowsDn()
        {
            Assert.Equal(new[] { 1000, 1500, 2000 }, new[] { 160, 225, 500 }
                .Select(dn => WaterWellSolver.SolveOne(dn, 2510, null, "Люк Т", false).MhDia));
            Assert.Equal(new[] { 1000, 1500 }, new[] { 630, 800 }
                .Select(dn => SewerWellSolver.SolveOne(dn, 3500, null, "Люк Т", false).MhDia));
        }

        [Fact]
        public void Neck1000NeedsAtLeast1500()
        {
            var auto = WaterWellSolver.SolveOne(110, 2640, null, "Люк Л", true);
            Assert.Equal(1500, auto.MhDia);
            Assert.Equal(new[] { "ПН15", "КС15.9", "ПП 15-1", "КС10.3", "ПО", "КО", "Люк Л" }, auto.Elems.Keys);

            var given1000 = WaterWellSolver.SolveOne(110, 2510, 1000, "Люк Т", true);
            Assert.False(given1000.Neck1000);
            Assert.Contains("КС7.3", given1000.Elems.Keys);
        }

        [Fact]
        public void DnTooLargeForGivenDiameterIsError()
        {
            Assert.Equal("DN 400 велик для колодца Ø1000 (допустимо до DN 160).",
                WaterWellSolver.SolveOne(400, 2510, 1000, "Люк Т", false).Error);
        }

        [Fact]
        public void DepthBetweenRingHeightsTakesNearestStack()
        {
            var r = WaterWellSolver.SolveOne(110, 3000, null, "Люк Т", false);
            Assert.Equal(3090, r.Elems.Sum(kv => WaterWellSolver.ELEMENT_H_MM[kv.Key] * kv.Value)); // в допуске 145 мм
            Assert.Equal(3, r.Elems["КС7.3"]);
        }
    }
}
