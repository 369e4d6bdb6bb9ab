/*
 * Runs the sheets-from-3D-views command on sheets3d.xml and checks the ViewSheet, title-block
 * FamilyInstance and Viewport elements in the saved model. The input checks entries in list #1 and
 * clicks #2.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ZalnoFen.Tests
{
    // Задача 8: листы из 3D видов. Форматы: А1 (1), А4 (2), А3 (3). Виды: «3D В1» 100×60 фт в 1:100
    // (305×183 мм на бумаге), «3D Узел» 10×8 фт в 1:20 (152×122 мм), «3D Прочее».
    public class Sheets3DTests
    {
        private const string Cmd = "ZalnoFen.CreateSheetsFrom3DViewsCmd";

        private static XDocument Model() => Harness.Model("sheets3d.xml");

        private static XElement[] Of(XDocument d, string cls) =>
            d.Root.Elements("Element").Where(e => (string)e.Attribute("class") == cls).ToArray();

        [Fact]
        public void SheetPerCheckedViewWithSmallestFittingTitleBlockAndViewAtCentre()
        {
            // Entries 1 and 3 of the list turn out to be the В1 and Узел views.
            var (output, saved) = Harness.Run(Model().ToString(), Cmd, "#1=1,3\nclick #2\n");

            Assert.Contains("Result: Succeeded", output);
            // One sheet is made per checked view, named after it. The viewport points are half the
            // sheet size: -0.68897637795 ft = -210 mm and 0.4872047244 ft = 148.5 mm for A3
            // (420×297), and -0.344488189 ft = -105 mm for A4.
            Assert.Equal(new[] { "3D В1", "3D Узел" }, Of(saved, "ViewSheet").Select(s => (string)s.Attribute("name")));
            // В1 на А3 (А4 узок, А1 велик), узел на А4
            Assert.Equal(new[] { "3", "2" }, Of(saved, "FamilyInstance").Select(t => (string)t.Attribute("typeId")));
            // центр листа: основная надпись от точки влево и вверх
            Assert.Equal(new[] { "10 -0.68897637795,0.4872047244,0", "11 -0.344488189,0.4872047244,0" },
                Of(saved, "Viewport").Select(v => v.Attribute("viewId").Value + " " + v.Attribute("point").Value));
        }

        [Fact]
        public void ViewAlreadyOnSheetLeavesNoEmptySheet()
        {
            // The first run puts В1 on a sheet, and the second run tries to place the same view
            // again.
            var first = Harness.Run(Model().ToString(), Cmd, "#1=1\nclick #2\n").Saved;

            var (output, saved) = Harness.Run(first.ToString(), Cmd, "#1=1\nclick #2\n");

            // The failed insert is reported in a message box naming the view.
            Assert.Contains("[MessageBox] Ошибка при вставке вида 3D В1:", output);
            // The sheet made for the failed insert is removed, so only the first run's sheet and
            // title block remain.
            Assert.Single(Of(saved, "ViewSheet"));
            Assert.Single(Of(saved, "FamilyInstance"));
        }

        [Fact]
        public void NoTitleBlocksIsReported()
        {
            var m = Model();
            // Removing every FamilySymbol leaves the project with no title-block types.
            foreach (var e in Of(m, "FamilySymbol")) e.Remove();

            var (output, saved) = Harness.Run(m.ToString(), Cmd, "#1=1\nclick #2\n");

            // A model without title blocks ends as Failed, not Cancelled, and no sheet is created.
            Assert.Contains("[MessageBox] В проекте нет форматов листов.", output);
            Assert.Contains("Result: Failed", output);
            Assert.Empty(Of(saved, "ViewSheet"));
        }

        [Fact]
        public void NoViewsIsReported()
        {
            var m = Model();
            foreach (var e in Of(m, "View3D")) e.Remove();

            // With no 3D views, the command ends as Cancelled without any input being given.
            var (output, _) = Harness.Run(m.ToString(), Cmd, "");

            Assert.Contains("[MessageBox] В проекте нет 3D видов.", output);
            Assert.Contains("Result: Cancelled", output);
        }
    }
}
