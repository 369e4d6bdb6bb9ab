/*
 * Runs as a Revit external command that reads up to 15 rows of water-supply well input from a
 * WinForms dialog, solves each row's element stack with WaterWellSolver and places the resulting
 * family instances as a vertical stack in the active document. Execute takes each row through
 * SolveOne, then BuildSequence to get the ordered type names, then SymbolSearch.EnsureSymbols to
 * resolve them to FamilySymbols, then one Transaction per well that calls PlaceWell, all inside
 * one TransactionGroup. PlaceWell stacks instances bottom-up by their heights and splits them at
 * the neck piece. It lines up the part above the neck horizontally, by connectors or by a table
 * offset, and writes height totals to the base piece's parameters. Rows that fail solving or lack
 * types are reported in a message box and skipped.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VK_Core.Compat;
using VK_Core.Wells;

namespace ZalnoFen {
    [Transaction(TransactionMode.Manual)]
    public class NvkWaterCmd : IExternalCommand {
        /// <summary>
        /// Revit stores lengths in feet, so a millimetre value is multiplied by this (1 ft = 304.8
        /// mm); dividing by it turns feet back into millimetres.
        /// </summary>
        private const double FT_PER_MM = 1.0 / 304.8;
        /// <summary>
        /// Sets how many input rows the dialog builds; each row sits 28 px below the previous one,
        /// starting at y = 75.
        /// </summary>
        private const int ROWS = 15;
        private const bool MOVE_TO_LEFT = true;

        /// <summary>
        /// Millimetre values keyed by well diameter, used only in the fallback horizontal shift
        /// when the well contains a КС7.3 or КС7.9 ring; the value is subtracted from half the neck
        /// piece's width, e.g. key 1500 gives 420.
        /// </summary>
        private static readonly Dictionary<int, double> EDGE2AXIS_700 = new Dictionary<int, double>() {
            { 1000, 160.0 }, { 1500, 420.0 }, { 2000, 680.0 }
        };
        /// <summary>
        /// Same fallback table for wells whose neck is the 1000 variant; it has no 1000 key, so a
        /// 1000 well gets no offset from it.
        /// </summary>
        private static readonly Dictionary<int, double> EDGE2AXIS_1000 = new Dictionary<int, double>() {
            { 1500, 260.0 }, { 2000, 520.0 }
        };

        /// <summary>
        /// Heights of these types add up to the working-part height written to the base piece;
        /// КС10.9 is here, so it counts as working even when placed above the neck.
        /// </summary>
        private static readonly HashSet<string> WORKING_NAMES = new HashSet<string>() {
            "КС10.6", "КС15.6", "КС20.6", "КС10.9", "КС15.9", "КС20.9"
        };
        /// <summary>
        /// Heights of these types add up to the neck height; they are checked only when the type is
        /// not in WORKING_NAMES.
        /// </summary>
        private static readonly HashSet<string> NECK_NAMES = new HashSet<string>() {
            "ПП10", "ПП15", "ПП20", "ПП 15-1", "ПП 20-1", "КС10.3", "КС7.3", "КС7.9",
            "КО", "ПО", "Люк", "Люк Т", "Люк Л", "Люк ПТМ"
        };

        /// <summary>
        /// Returns Cancelled if the dialog is not confirmed or no row is filled, and Failed with
        /// the full exception text if anything throws. It returns Succeeded even when every row was
        /// skipped, because per-row problems are only shown in message boxes.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) { message = "Откройте документ Revit."; return Result.Failed; }
            Document doc = uidoc.Document;

            try {
                using (WaterWellForm form = new WaterWellForm(doc)) {
                    DialogResult dr = form.ShowDialog();
                    // Closing the dialog any way other than the OK button yields a non-OK result
                    // and ends the command.
                    if (dr != DialogResult.OK) return Result.Cancelled;

                    List<WellRow> rows = form.GetRows();
                    if (rows.Count == 0) {
                        MessageBox.Show("Нет заполненных строк. Заполните DN и Hобщ, мм.");
                        return Result.Cancelled;
                    }

                    // Assimilate merges the per-well transactions into a single undo step; if an
                    // exception escapes, the group is disposed while still started, which rolls
                    // back wells already committed.
                    using (TransactionGroup tg = new TransactionGroup(doc, "Колодцы (водопровод)")) {
                        tg.Start();
                        // Counts only wells actually placed, so skipped rows leave no gap in the
                        // spacing or in the position number passed to PlaceWell.
                        int wellIndex = 0;
                        foreach (WellRow r in rows) {
                            // A non-empty Error from the solver means this row cannot be built; it
                            // is reported and the loop moves on.
                            WellResult res = WaterWellSolver.SolveOne(r.Dn, r.Htotal, r.MhDiaOpt, r.LidName, r.Neck1000);
                            if (!string.IsNullOrEmpty(res.Error)) {
                                MessageBox.Show(string.Format("Строка {0}: {1}", r.Index, res.Error));
                                continue;
                            }

                            // Only the distinct type names matter for symbol lookup; the per-name
                            // counts are used later by PlaceWell.
                            List<string> neededNames = BuildSequence(res)
                                .Select(p => p.Item1).Distinct().ToList();
                            List<string> missing;
                            Dictionary<string, List<string>> suggestions;
                            // Resolves every needed name to a FamilySymbol; names that cannot be
                            // found come back in missing, with candidate names per missing type in
                            // suggestions.
                            Dictionary<string, FamilySymbol> symbolByName =
                                SymbolSearch.EnsureSymbols(doc, neededNames, out missing, out suggestions);
                            if (missing.Count > 0) {
                                string msg = "Нет типов: " + string.Join(", ", missing);
                                if (suggestions.Count > 0) {
                                    List<string> lines = new List<string>();
                                    foreach (KeyValuePair<string, List<string>> kv in suggestions)
                                        lines.Add(kv.Key + " → " + string.Join("; ", kv.Value));
                                    msg += "\n\nВозможные совпадения:\n" + string.Join("\n", lines);
                                }
                                MessageBox.Show(string.Format("Строка {0}\n{1}", r.Index, msg));
                                continue;
                            }

                            // Wells are laid out along X, 5000 mm apart: the first at 5000 mm, the
                            // second at 10000 mm, and so on, all at Y = 5000 mm. Z is the chosen
                            // level's elevation, which is already in feet.
                            double col = (5000 + wellIndex * 5000);
                            double row = 5000.0;
                            XYZ basePt = new XYZ(col * FT_PER_MM, row * FT_PER_MM, r.Level.Elevation);

                            // Each well gets its own transaction; if PlaceWell throws, the
                            // exception leaves this loop and the whole command fails.
                            using (Transaction t = new Transaction(doc, string.Format("Колодец (строка {0})", r.Index))) {
                                t.Start();
                                PlaceWell(doc, res, basePt, r.Level, r.Seismicity, symbolByName, wellIndex + 1, r.GroupDiameter);
                                t.Commit();
                                wellIndex++;
                            }
                        }
                        tg.Assimilate();
                    }
                }
                return Result.Succeeded;
            } catch (Exception ex) {
                message = ex.ToString();
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds the bottom-to-top placement order as (type name, count) pairs, taking only names
        /// present in res.Elems. The order is: the set's base slab, working rings from largest to
        /// smallest, the neck transition, then rings, slabs and lids above it. PlaceWell stacks in
        /// exactly this order and detects the neck from it.
        /// </summary>
        private static List<Tuple<string, int>> BuildSequence(WellResult res) {
            List<Tuple<string, int>> seq = new List<Tuple<string, int>>();
            Dictionary<string, int> e = res.Elems;
            int n;
            // The base slab name depends on the well diameter through the solver's SETS table.
            string ppMh = WaterWellSolver.SETS[res.MhDia].PN.Item1;
            if (e.TryGetValue(ppMh, out n)) seq.Add(Tuple.Create(ppMh, n));
            // КС10.9 is listed among working rings only for a 1000 well; for 1500 and 2000 wells
            // it is added after the transition instead.
            foreach (string nm in new string[] { "КС20.9", "КС20.6", "КС15.9", "КС15.6", "КС10.9", "КС10.6" })
                if (e.TryGetValue(nm, out n) && (nm != "КС10.9" || res.MhDia == 1000)) seq.Add(Tuple.Create(nm, n));
            // A converter transition (ПП 15-1 or ПП 20-1) takes the place of the set's normal
            // transition slab; at most one transition entry is added.
            if (e.TryGetValue("ПП 15-1", out n)) seq.Add(Tuple.Create("ПП 15-1", n));
            else if (e.TryGetValue("ПП 20-1", out n)) seq.Add(Tuple.Create("ПП 20-1", n));
            else {
                string ppMhFull = WaterWellSolver.SETS[res.MhDia].PP.Item1;
                if (e.TryGetValue(ppMhFull, out n)) seq.Add(Tuple.Create(ppMhFull, n));
            }
            // For 1500 and 2000 wells, 1000-diameter rings sit on top of the transition, so they
            // follow it in the sequence.
            if (res.MhDia != 1000) {
                if (e.TryGetValue("КС10.3", out n)) seq.Add(Tuple.Create("КС10.3", n));
                if (e.TryGetValue("КС10.9", out n)) seq.Add(Tuple.Create("КС10.9", n));
            }
            if (e.TryGetValue("КС7.9", out n)) seq.Add(Tuple.Create("КС7.9", n));
            if (e.TryGetValue("КС7.3", out n)) seq.Add(Tuple.Create("КС7.3", n));
            if (e.TryGetValue("ПО", out n)) seq.Add(Tuple.Create("ПО", n));
            if (e.TryGetValue("КО", out n)) seq.Add(Tuple.Create("КО", n));
            // Each lid variant present in Elems is appended, so more than one lid type can be
            // placed if the solver returned several.
            foreach (string lv in new string[] { "Люк Т", "Люк Л", "Люк ПТМ", "Люк" })
                if (e.TryGetValue(lv, out n)) seq.Add(Tuple.Create(lv, n));
            return seq;
        }

        /// <summary>
        /// Places the symbol at basePt raised by zMm millimetres. Level-based families go on the
        /// level, and work-plane-based families go on a new horizontal sketch plane through the
        /// point, creating one sketch plane per instance. Any other placement type falls back to
        /// level placement.
        /// </summary>
        private static FamilyInstance PlaceOne(Document doc, FamilySymbol fs, XYZ basePt, Level level, double zMm) {
            XYZ placePt = new XYZ(basePt.X, basePt.Y, basePt.Z + zMm * FT_PER_MM);
            FamilyPlacementType pt = fs.Family.FamilyPlacementType;
            if (pt == FamilyPlacementType.OneLevelBased) {
                return RevitCompat.NewFamilyInstanceOnLevel(doc, placePt, fs, level, StructuralType.NonStructural);
            }
            if (pt == FamilyPlacementType.WorkPlaneBased) {
                Plane plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, placePt);
                SketchPlane sp = SketchPlane.Create(doc, plane);
                return RevitCompat.NewFamilyInstanceOnWorkPlane(doc, placePt, fs, sp, StructuralType.NonStructural);
            }
            return RevitCompat.NewFamilyInstanceOnLevel(doc, placePt, fs, level, StructuralType.NonStructural);
        }

        /// <summary>
        /// Stacks the instances, collects the ones above the neck piece and lines them up, then
        /// writes totals to the base slab. Precondition: symbolByName holds every name from
        /// BuildSequence, otherwise it throws.
        /// </summary>
        private static void PlaceWell(Document doc, WellResult res, XYZ basePt, Level level, int seismicity,
                                      Dictionary<string, FamilySymbol> symbolByName,
                                      int? positionIndex, int? groupDiameterValue) {
            // Running height in mm; each instance is placed at the current value, which then grows
            // by that instance's height.
            double zOffset = 0.0;
            FamilyInstance pnInst = null;
            FamilyInstance ppInst = null;
            int depth = 0, work = 0, neckH = 0;
            Dictionary<string, int> hMap = WaterWellSolver.ELEMENT_H_MM;
            HashSet<string> kcWorking = new HashSet<string>() { "КС10.3", "КС10.9" };
            HashSet<string> kcNeck = new HashSet<string>() { "КС7.3", "КС7.9" };
            HashSet<string> aboveNames = new HashSet<string>() { "КС10.3", "КС10.9", "КС7.9", "КС7.3", "ПО", "КО", "Люк", "Люк Т", "Люк Л", "Люк ПТМ" };
            HashSet<string> belowNames = new HashSet<string>() { "ПН10", "ПН15", "ПН20", "КС20.9", "КС20.6", "КС15.9", "КС15.6", "КС10.9", "КС10.6" };
            List<ElementId> aboveIds = new List<ElementId>();
            List<ElementId> belowIds = new List<ElementId>();
            bool neckPassed = false;
            // The neck piece is normally the set's transition slab; with the 1000 neck option on a
            // 1500 or 2000 well it is the matching converter.
            string expectedNeckName = WaterWellSolver.SETS[res.MhDia].PP.Item1;
            bool isNeckConverter = res.Neck1000 && (res.MhDia == 1500 || res.MhDia == 2000);
            if (isNeckConverter) expectedNeckName = (res.MhDia == 1500) ? "ПП 15-1" : "ПП 20-1";

            List<Tuple<string, int>> sequence = BuildSequence(res);

            foreach (Tuple<string, int> tc in sequence) {
                string typeName = tc.Item1;
                int cnt = tc.Item2;

                FamilySymbol fs;
                if (!symbolByName.TryGetValue(typeName, out fs))
                    throw new InvalidOperationException("Нет активированного типа: " + typeName);

                // Types without a height entry add 0, so the next instance is placed at the same
                // elevation.
                int h = hMap.ContainsKey(typeName) ? hMap[typeName] : 0;

                for (int i = 0; i < cnt; i++) {
                    // After the neck piece, КС10.3/КС10.9 are skipped when the well is 1000 or the
                    // 1000 neck is off, and КС7.3/КС7.9 are skipped when the 1000 neck is on.
                    // Skipped pieces add no height to any total. For example, a 1500 well without
                    // the 1000 neck places no КС10.9 above its transition.
                    if (neckPassed) {
                        bool isTop = (typeName == "КС10.3" || typeName == "КС10.9");
                        bool isNeckTop = (typeName == "КС7.3" || typeName == "КС7.9");
                        if ((res.MhDia == 1000 && isTop) || (!res.Neck1000 && isTop)) continue;
                        if (res.Neck1000 && isNeckTop) continue;
                    }

                    FamilyInstance inst = PlaceOne(doc, fs, basePt, level, zOffset);

                    // Depth counts every placed piece, including the base slab, which falls in
                    // neither named set.
                    depth += h;
                    if (WORKING_NAMES.Contains(typeName)) work += h;
                    else if (NECK_NAMES.Contains(typeName)) neckH += h;

                    // If several ПН-prefixed pieces were placed, the last one receives the
                    // parameters.
                    if (typeName.StartsWith("ПН")) pnInst = inst;

                    // The first instance matching the neck name is recorded as the neck piece. It
                    // is not added to aboveIds itself because its name is not in aboveNames.
                    if (!neckPassed && (typeName == expectedNeckName ||
                                        (!isNeckConverter && typeName == WaterWellSolver.SETS[res.MhDia].PP.Item1))) {
                        ppInst = inst;
                        neckPassed = true;
                    }

                    if (neckPassed && aboveNames.Contains(typeName)) aboveIds.Add(inst.Id);
                    if (!neckPassed && belowNames.Contains(typeName)) belowIds.Add(inst.Id);

                    zOffset += h;
                }
            }

            // First alignment attempt: move every piece above the neck in X and Y so the first
            // one's lower connector sits over the neck piece's topmost connector. Elevations are
            // not changed, and any exception here just leaves offsetApplied false.
            bool offsetApplied = false;
            try {
                if (ppInst != null && aboveIds.Count > 0) {
                    XYZ ppTop = BestConnector(ppInst, true, null);
                    FamilyInstance above0 = doc.GetElement(aboveIds[0]) as FamilyInstance;
                    XYZ above0Lower = null;
                    if (above0 != null) {
                        // The lower connector is the one whose Z is nearest the neck's top
                        // connector. Without that Z, the first connector in manager order is used.
                        above0Lower = BestConnector(above0, false, ppTop != null ? ppTop.Z : (double?)null) ?? BestConnector(above0, true);
                    }
                    if (ppTop != null && above0Lower != null) {
                        double dx = ppTop.X - above0Lower.X;
                        double dy = ppTop.Y - above0Lower.Y;
                        // Moves are skipped below a 1e-9 ft difference, but offsetApplied is still
                        // set, so an already aligned stack does not fall through to the fallback
                        // shift.
                        if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9) {
                            XYZ off = new XYZ(dx, dy, 0.0);
                            ElementTransformUtils.MoveElements(doc, aboveIds, off);
                        }
                        offsetApplied = true;
                    }
                }
            } catch {
            }

            // Fallback when connectors could not be used: shift the upper pieces by d = max(0,
            // half the neck piece's width − table value) mm in negative X. For example, a 1500
            // well with КС7.3 and a neck 1700 mm wide gives 850 − 420 = 430 mm to the left. If no
            // table applies or there is no neck instance, d is 0 and nothing moves.
            if (!offsetApplied) {
                // A КС7.x neck is checked first, so it wins over the 1000-neck table when both
                // conditions hold.
                bool neckIsKcBelow = res.Elems.ContainsKey("КС7.3") || res.Elems.ContainsKey("КС7.9");
                bool neckIs1000 = res.Elems.ContainsKey("КС10.3") || res.Elems.ContainsKey("КС10.9") || res.Neck1000;
                double edgeToAxis = 0.0, ax;
                if (neckIsKcBelow && EDGE2AXIS_700.TryGetValue(res.MhDia, out ax)) edgeToAxis = ax;
                else if (neckIs1000 && EDGE2AXIS_1000.TryGetValue(res.MhDia, out ax)) edgeToAxis = ax;

                double ppHalfWidth = 0.0;
                if (ppInst != null) {
                    BoundingBoxXYZ ppBB = ppInst.get_BoundingBox(null);
                    // The bounding box is in feet; dividing by FT_PER_MM gives the half-width in
                    // millimetres.
                    if (ppBB != null) ppHalfWidth = 0.5 * Math.Abs(ppBB.Max.X - ppBB.Min.X) / FT_PER_MM;
                }
                double d = (edgeToAxis > 0 && ppHalfWidth > 0) ? Math.Max(0, ppHalfWidth - edgeToAxis) : 0;
                if (aboveIds.Count > 0 && Math.Abs(d) > 1e-6) {
                    double sign = -1.0;
                    XYZ off = new XYZ(sign * d * FT_PER_MM, 0, 0);
                    ElementTransformUtils.MoveElements(doc, aboveIds, off);
                }
            }

            // Total depth is written as a length in feet, while the working and neck heights are
            // written as rounded millimetre numbers. SetParam converts each value to whatever
            // storage the parameter uses. Example: a depth of 2344 mm becomes 2340 mm and is then
            // converted to feet.
            if (pnInst != null) {
                SetParam(pnInst, "Полная глубина колодца по профилю", RoundTo10(depth) * FT_PER_MM);
                SetParam(pnInst, "Высота_рабочей_части", RoundTo10(work));
                SetParam(pnInst, "Горловина", RoundTo10(neckH));
                SetParam(pnInst, "ADSK_Позиция_Сортировка", res.Dn);
                if (positionIndex.HasValue) SetParam(pnInst, "ADSK_Позиция_Комплект", positionIndex.Value);
                if (groupDiameterValue.HasValue) SetParam(pnInst, "ADSK_Группирование", groupDiameterValue.Value);
                // Seismicity is written only when positive, so an empty or unparsable dialog
                // entry, read as 0, leaves the parameter untouched.
                if (seismicity > 0) SetParam(pnInst, "Сейсмичность", seismicity);
            }
        }

        /// <summary>
        /// Rounds to the nearest 10 mm using Math.Round's default round-half-to-even: 2345 gives
        /// 234.5, which rounds to 234 and returns 2340; 2355 gives 2360.
        /// </summary>
        private static int RoundTo10(int mm) {
            return (int)(Math.Round(mm / 10.0)) * 10;
        }

        /// <summary>
        /// Silently skips missing or read-only parameters and converts the value according to the
        /// parameter's storage type, with other storage types receiving the string form. Any
        /// exception is swallowed, so a parameter problem never stops placement.
        /// </summary>
        private static void SetParam(Element e, string name, object value) {
            try {
                Parameter p = e.LookupParameter(name);
                if (p == null || p.IsReadOnly) return;
                switch (p.StorageType) {
                    case StorageType.Double: p.Set(Convert.ToDouble(value)); break;
                    case StorageType.Integer: p.Set(Convert.ToInt32(value)); break;
                    case StorageType.String: p.Set(Convert.ToString(value)); break;
                    default: p.Set(Convert.ToString(value)); break;
                }
            } catch {
            }
        }

        /// <summary>
        /// Returns the origins of all connectors on the instance, or an empty array when it has no
        /// MEP model or connector manager, or when reading them throws.
        /// </summary>
        private static IList<XYZ> CollectConnectors(FamilyInstance inst) {
            try {
                MEPModel m = inst.MEPModel;
                if (m == null) return new XYZ[0];
                ConnectorManager cm = m.ConnectorManager;
                if (cm == null) return new XYZ[0];
                List<XYZ> res = new List<XYZ>();
                foreach (Connector c in cm.Connectors) res.Add(c.Origin);
                return res;
            } catch {
                return new XYZ[0];
            }
        }

        /// <summary>
        /// Returns null when the instance has no connectors. With preferTop it returns the highest
        /// connector, with a target Z the one nearest that height, and otherwise the first in
        /// connector manager order.
        /// </summary>
        private static XYZ BestConnector(FamilyInstance inst, bool preferTop, double? targetZ = null) {
            IList<XYZ> pts = CollectConnectors(inst);
            if (pts.Count == 0) return null;
            if (preferTop) return pts.OrderBy(c => c.Z).Last();
            if (targetZ.HasValue) return pts.OrderBy(c => Math.Abs(c.Z - targetZ.Value)).First();
            return pts[0];
        }

        /// <summary>
        /// Dialog collecting one level and one seismicity value shared by all wells, plus ROWS rows
        /// of per-well input; Execute reads it through GetRows after ShowDialog returns OK.
        /// </summary>
        private class WaterWellForm : Form {
            private readonly Document _doc;
            private ComboBox _levelBox;
            private TextBox _seisBox;
            private readonly List<RowControls> _rows = new List<RowControls>();

            public WaterWellForm(Document doc) {
                _doc = doc;
                Text = "Колодцы (водопровод)";
                Width = 1260;
                Height = 700;
                StartPosition = FormStartPosition.CenterScreen;
                Font = new Font("Segoe UI", 9f);
                BuildUi();
            }

            private void BuildUi() {
                Label l1 = new Label() { Text = "Уровень:", Left = 20, Top = 15, Width = 60 };
                // Lists every level in the document and shows each by its Name; the first level is
                // preselected when any exist.
                _levelBox = new ComboBox() { Left = 80, Top = 12, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
                foreach (Level lv in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>())
                    _levelBox.Items.Add(lv);
                if (_levelBox.Items.Count > 0) _levelBox.SelectedIndex = 0;
                Label l2 = new Label() { Text = "Сейсмичность (общая):", Left = 320, Top = 15, Width = 150 };
                _seisBox = new TextBox() { Left = 480, Top = 12, Width = 60 };
                Controls.Add(l1); Controls.Add(_levelBox); Controls.Add(l2); Controls.Add(_seisBox);

                // Both fonts are disposed together with the form, which makes the column headers'
                // bold font and the form font live exactly as long as the dialog.
                Font bold = new Font(Font, FontStyle.Bold);
                Font formFont = Font;
                Disposed += (s, e) => { bold.Dispose(); formFont.Dispose(); };
                Action<string, int, int> hdr = (txt, x, w) => Controls.Add(new Label() { Text = txt, Left = x, Top = 50, Width = w, Font = bold });
                hdr("DN", 20, 80);
                hdr("D трубы (групп.)", 110, 120);
                hdr("Hобщ, мм", 240, 100);
                hdr("Dкол, мм (опц.)", 350, 140);
                hdr("Люк", 500, 60);
                hdr("Горл.1000", 570, 80);

                int y = 75;
                for (int i = 0; i < ROWS; i++) {
                    RowControls rc = new RowControls(this, y);
                    _rows.Add(rc);
                    y += 28;
                }

                Button ok = new Button() { Text = "OK", Left = 1040, Top = 10, Width = 110 };
                // Setting DialogResult before Close makes ShowDialog return OK; the cancel button
                // does the same with Cancel.
                ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
                Button cancel = new Button() { Text = "Отмена", Left = 1160, Top = 10, Width = 90 };
                cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
                Controls.Add(ok); Controls.Add(cancel);
            }

            /// <summary>
            /// A row counts as filled only if its height field parses as an integer. Index numbers
            /// filled rows consecutively from 1, so the row number shown in error messages skips
            /// empty rows. Every row gets the same level and seismicity.
            /// </summary>
            public List<WellRow> GetRows() {
                List<WellRow> res = new List<WellRow>();
                int seisVal = 0;
                // An empty or non-numeric seismicity entry leaves the value at 0.
                int.TryParse(_seisBox.Text, out seisVal);
                Level lvl = _levelBox.SelectedItem as Level;
                int idx = 1;
                foreach (RowControls rc in _rows) {
                    if (!rc.HasData()) continue;
                    res.Add(new WellRow() {
                        Index = idx++,
                        Dn = rc.GetDn(),
                        GroupDiameter = rc.GetGroupDn(),
                        Htotal = rc.GetH(),
                        MhDiaOpt = rc.GetDcol(),
                        LidName = rc.GetLidName(),
                        Neck1000 = rc.GetNeck1000(),
                        Seismicity = seisVal,
                        Level = lvl
                    });
                }
                return res;
            }

            /// <summary>
            /// One dialog row. Its controls are added straight onto the form at the given top
            /// coordinate, and this object keeps references to them so the values can be read back.
            /// </summary>
            private class RowControls {
                private readonly ComboBox _dn;
                private readonly ComboBox _groupDn;
                private readonly TextBox _h;
                private readonly ComboBox _dcol;
                private readonly ComboBox _lid;
                private readonly CheckBox _neck;
                public RowControls(Form form, int top) {
                    _dn = new ComboBox() {
                        Left = 20, Top = top, Width = 80, DropDownStyle = ComboBoxStyle.DropDownList
                    };
                    foreach (string v in new string[] { "63", "90", "110", "160", "200", "225", "315", "400", "500" })
                        _dn.Items.Add(v);
                    if (_dn.Items.Count > 0) _dn.SelectedIndex = 0;

                    _groupDn = new ComboBox() {
                        Left = 110, Top = top, Width = 120, DropDownStyle = ComboBoxStyle.DropDownList
                    };
                    foreach (string v in new string[] { "63", "90", "110", "160", "200", "225", "315", "400", "500" })
                        _groupDn.Items.Add(v);
                    if (_groupDn.Items.Count > 0) _groupDn.SelectedIndex = 0;

                    _h = new TextBox() { Left = 240, Top = top, Width = 100 };

                    _dcol = new ComboBox() {
                        Left = 350, Top = top, Width = 140, DropDownStyle = ComboBoxStyle.DropDownList
                    };
                    // "(auto)" leaves the well diameter for the solver to choose; the other
                    // entries force 1000, 1500 or 2000.
                    _dcol.Items.AddRange(new object[] { "(auto)", "1000", "1500", "2000" });
                    _dcol.SelectedIndex = 0;

                    _lid = new ComboBox() {
                        Left = 500, Top = top, Width = 60, DropDownStyle = ComboBoxStyle.DropDownList
                    };
                    _lid.Items.AddRange(new object[] { "Т", "Л", "ПТМ" });
                    _lid.SelectedIndex = 0;

                    // Sets the 1000-neck option for this row, passed on as Neck1000.
                    _neck = new CheckBox() { Left = 590, Top = top + 4, Width = 18 };

                    form.Controls.AddRange(new Control[] { _dn, _groupDn, _h, _dcol, _lid, _neck });
                }

                /// <summary>
                /// Any integer counts as data, including zero or negative values; the DN fields
                /// always have a selection, so they are not checked.
                /// </summary>
                public bool HasData() {
                    int h;
                    return int.TryParse(_h.Text, out h);
                }
                /// <summary>
                /// The DN lists are drop-down only with a preselected numeric item, so this parse
                /// reads one of the listed values.
                /// </summary>
                public int GetDn() {
                    return int.Parse(_dn.Text);
                }
                public int GetGroupDn() {
                    return int.Parse(_groupDn.Text);
                }
                public int GetH() {
                    return int.Parse(_h.Text);
                }
                public int? GetDcol() {
                    // Returns null for "(auto)", which SolveOne receives as the optional well
                    // diameter.
                    return (_dcol.Text == "(auto)") ? (int?)null : int.Parse(_dcol.Text);
                }
                /// <summary>
                /// Maps the short lid choice to the full lid type name used in the solver's element
                /// names and in BuildSequence; any other text maps to plain "Люк".
                /// </summary>
                public string GetLidName() {
                    string v = _lid.Text;
                    if (v == "Т") return "Люк Т";
                    if (v == "Л") return "Люк Л";
                    if (v == "ПТМ") return "Люк ПТМ";
                    return "Люк";
                }
                public bool GetNeck1000() {
                    return _neck.Checked;
                }
            }
        }

        /// <summary>
        /// Carries one filled dialog row's values to Execute: DN and group diameter from the lists,
        /// total height in mm, the optional well diameter, the lid type name, the 1000-neck flag,
        /// plus the shared seismicity and level.
        /// </summary>
        private class WellRow {
            public int Index;
            public int Dn;
            public int GroupDiameter;
            public int Htotal;
            public int? MhDiaOpt;
            public string LidName;
            public bool Neck1000;
            public int Seismicity;
            public Level Level;
        }
    }
}
