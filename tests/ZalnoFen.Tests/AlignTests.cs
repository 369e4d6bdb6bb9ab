/*
 * Runs the alignment command on align.xml and checks the saved model's coordinate strings. Each
 * test answers the command's element picks on standard input, one id per line, and reads back the
 * curve and point attributes.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ZalnoFen.Tests
{
    // Задача 4: «Выровнять трубу». Модель: опорная 1 по оси X; целевая 2 (закреплена) на 2 фута в стороне,
    // через отвод 3 к трубе 4; труба 5 ни к чему не подключена.
    public class AlignTests
    {
        private static string Model() => Harness.Model("align.xml").ToString();

        /// <summary>
        /// Single throws unless exactly one Element has the id, so a missing or duplicated element
        /// fails the test.
        /// </summary>
        private static XElement El(XDocument d, string id) =>
            d.Root.Elements("Element").Single(e => (string)e.Attribute("id") == id);

        [Fact]
        public void TargetAndConnectedMoveOntoBaseAxis()
        {
            // The two input lines answer the picks in turn: element 1 first, then element 2.
            var (output, saved) = Harness.Run(Model(), "ZalnoFen.AlignMepCurvesCommand", "1\n2\n");

            Assert.Contains("Result: Succeeded", output);
            // Target 2 starts at y=2 (see the cancelled test). It keeps its x span of 0 to 4.8,
            // drops onto y=0 and stays pinned.
            Assert.Equal("0,0,0 4.8,0,0", (string)El(saved, "2").Attribute("curve"));
            Assert.Equal("true", (string)El(saved, "2").Attribute("pinned"));
            Assert.Equal("5,0,0", (string)El(saved, "3").Attribute("point"));
            // Elbow 3 ends at 5,0,0. Pipe 4 is checked only at its ends: its start must begin with
            // 5,0.2 and its far end stays at 5,4,0.
            Assert.StartsWith("5,0.2", (string)El(saved, "4").Attribute("curve"));
            Assert.EndsWith(" 5,4,0", (string)El(saved, "4").Attribute("curve"));
            // Base 1 and unconnected pipe 5 must come back unchanged.
            Assert.Equal("0,0,0 10,0,0", (string)El(saved, "1").Attribute("curve"));
            Assert.Equal("0,3,0 4,3,0", (string)El(saved, "5").Attribute("curve"));
        }

        [Fact]
        public void TargetBeyondShortBaseOfSameNetworkMovesAcrossOnly()
        {
            var m = Harness.Model("align.xml");
            El(m, "1").SetAttributeValue("curve", "3,0,0 10,0,0");   // опорная короче: целевая левее её начала
            // This connection joins base 1 to pipe 4, so the base and the target end up in one
            // connected network.
            m.Root.Add(new XElement("Connection", new XAttribute("a", "1:0"), new XAttribute("b", "4:1")));

            var (_, saved) = Harness.Run(m.ToString(), "ZalnoFen.AlignMepCurvesCommand", "1\n2\n");

            // The target still moves only across, onto y=0, and the base keeps its shortened span
            // starting at x=3.
            Assert.Equal("0,0,0 4.8,0,0", (string)El(saved, "2").Attribute("curve"));
            Assert.Equal("3,0,0 10,0,0", (string)El(saved, "1").Attribute("curve"));
        }

        [Fact]
        public void CancelledPickReturnsCancelled()
        {
            // The empty second line cancels the second pick.
            var (output, saved) = Harness.Run(Model(), "ZalnoFen.AlignMepCurvesCommand", "1\n\n");

            Assert.Contains("Result: Cancelled", output);
            // The target keeps its original position at y=2.
            Assert.Equal("0,2,0 4.8,2,0", (string)El(saved, "2").Attribute("curve"));
        }
    }
}
