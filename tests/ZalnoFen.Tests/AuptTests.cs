using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ZalnoFen.Tests
{
    // Задача 10: АУПТ. Модель: Г-образный контур 10×8 м без угла 4×3 м (модельные линии 11–16, выделены, одна
    // развёрнута) в помещении 6 на уровне 2 (+3 м), под ним — помещение 3 уровня 1 высотой 3 м; в виде 3D общего
    // уровня нет, первый уровень — 0.
    public class AuptTests
    {
        private const string Cmd = "ZalnoFen.AuptCmd";

        private static XDocument Model() => Harness.Model("aupt.xml");

        /// <summary>
        /// Only FamilyInstance elements of category OST_Sprinklers count, so other classes in that
        /// category are left out.
        /// </summary>
        private static XElement[] Sprinklers(XDocument d) =>
            d.Root.Elements("Element").Where(e => (string)e.Attribute("category") == "OST_Sprinklers" && (string)e.Attribute("class") == "FamilyInstance").ToArray();

        // точки в метрах, округлённые до мм
        private static double[][] Points(XDocument d) =>
            Sprinklers(d).Select(e => ((string)e.Attribute("point")).Split(',').Select(v => Math.Round(double.Parse(v, CultureInfo.InvariantCulture) * 0.3048, 3)).ToArray()).ToArray();

        [Fact]
        public void SprinklersOnGridInContourAtRoomLevelPlusOneMetre()
        {
            var (output, saved) = Harness.Run(Model().ToString(), Cmd, "1\n");

            // The level is floor 2 at +1.0 m. With a step range of 1.5 to 3.5 m, eight heads are
            // placed and none are skipped.
            Assert.Contains("Уровень (помещение): Этаж 2 (+1.0 м)\nШаг по СП, м: 1.5 … 3.5\nРазмещено: 8\nПропущено: 0", output);
            Assert.All(Sprinklers(saved), e => Assert.Equal("2", (string)e.Attribute("level")));
            // The expected x,y pairs are in metres, in saved order. Three heads lie along y=1.5,
            // three lie near y=4, and the last row at y=6.5 stops at x=4.5, so no head falls in
            // the cut-away corner.
            Assert.Equal(new[] { 1.5, 1.5, 5, 1.5, 8.5, 1.5, 1.5, 4, 5, 4, 8.5, 3.5, 1.5, 6.5, 4.5, 6.5 },
                Points(saved).SelectMany(p => p.Take(2)));
            // A height of 4.0 m is level 2's +3 m plus 1 m.
            Assert.All(Points(saved), p => Assert.Equal(4.0, p[2]));
        }

        [Fact]
        public void OpenContourIsRefused()
        {
            var m = Model();
            m.Root.SetAttributeValue("selection", "11,14,12,13,16");

            var (output, saved) = Harness.Run(m.ToString(), Cmd, "1\n");

            // Carriage returns are stripped so the newline between the dialog text and the result
            // line matches on any platform.
            Assert.Contains("[TaskDialog] АУПТ: Выделите замкнутые линии (Model/Detail) и запустите снова.\nResult: Cancelled", output.Replace("\r", ""));
            Assert.Empty(Sprinklers(saved));
        }

        [Fact]
        public void CancelledGroupDialogPlacesNothing()
        {
            // Empty input gives the group dialog no answer, which counts as a cancel.
            var (output, saved) = Harness.Run(Model().ToString(), Cmd, "");

            Assert.Contains("Result: Cancelled", output);
            Assert.Empty(Sprinklers(saved));
        }
    }
}
