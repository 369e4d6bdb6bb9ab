/*
 * Runs a Revit command that reads sewer manhole rows from a dialog and builds each well as a
 * vertical stack of precast family instances. Each filled row goes to SewerWellSolver, which
 * returns element counts. BuildSequence orders those counts bottom-up, and the needed family types
 * are resolved before any placement. PlaceWell stacks the instances by their heights, then shifts
 * every element above the neck slab sideways onto the neck axis. It then writes depth and marking
 * parameters onto the "ПН" instance. Each well gets its own transaction, all inside one
 * transaction group, so the run can be undone as a single step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using VK_Core.Compat;
using VK_Core.Wells;

namespace ZalnoFen
{
    /// <summary>
    /// Колодцы (канализация).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class NvkSewerCmd : IExternalCommand
    {
        /// <summary>
        /// Revit's internal length unit is the foot, so millimetre values are multiplied by this
        /// factor: 1500 mm × (1/304.8) ≈ 4.921 ft.
        /// </summary>
        private const double FT_PER_MM = 1.0 / 304.8;
        /// <summary>
        /// Number of input rows the dialog creates.
        /// </summary>
        private const int ROWS = 15;
        /// <summary>
        /// Sign of the fallback sideways shift applied to elements above the neck slab: true moves
        /// them toward negative X.
        /// </summary>
        private const bool MOVE_TO_LEFT = true;

        /// <summary>
        /// Edge-to-axis offsets in millimetres, keyed by well diameter, used by the fallback shift
        /// when the neck is built from "КС7" rings.
        /// </summary>
        private static readonly Dictionary<int, double> EDGE2AXIS_700 = new Dictionary<int, double>
        {
            { 1000, 160 }, { 1500, 420 }, { 2000, 680 },
        };
        /// <summary>
        /// Same kind of edge-to-axis table, used when the neck is built from "КС10" rings or the
        /// 1000 neck option is set; it has no 1000 mm key.
        /// </summary>
        private static readonly Dictionary<int, double> EDGE2AXIS_1000 = new Dictionary<int, double>
        {
            { 1500, 260 }, { 2000, 520 },
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            try
            {
                // Disposing the form at the end of this block also disposes the fonts it created,
                // through its Disposed handler.
                using (var form = new SewerWellForm(doc))
                {
                    if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                    var rows = form.GetRows();
                    if (rows.Count == 0)
                    {
                        MessageBox.Show("Нет заполненных строк. Заполните DN и Hобщ, мм.");
                        return Result.Cancelled;
                    }

                    using (var tg = new TransactionGroup(doc, "Колодцы (канализация)"))
                    {
                        tg.Start();
                        int col = 0;
                        foreach (var row in rows)
                        {
                            // A row whose solver result has an Error is reported and skipped, and
                            // it does not use up a placement column.
                            SewerWellResult res = SewerWellSolver.SolveOne(
                                row.Dn, row.Htotal,
                                row.MhDiaOpt, row.LidName, row.Neck1000);

                            if (!string.IsNullOrEmpty(res.Error))
                            {
                                MessageBox.Show($"Строка {row.Index}: {res.Error}");
                                continue;
                            }

                            var seq = BuildSequence(res);
                            var required = seq.Select(t => t.Item1).ToList();
                            // All family types for the row are resolved before the transaction
                            // starts, so a row with missing types places nothing.
                            var symbolByName = SymbolSearch.EnsureSymbols(doc, required,
                                out List<string> missing, out var suggestions);

                            if (missing.Count > 0)
                            {
                                string msg = "Нет типов: " + string.Join(", ", missing);
                                if (suggestions.Count > 0)
                                {
                                    var sugLines = new List<string>();
                                    foreach (var kv in suggestions) sugLines.Add(kv.Key + " → " + string.Join("; ", kv.Value));
                                    msg += "\n\nВозможные совпадения:\n" + string.Join("\n", sugLines);
                                }
                                MessageBox.Show($"Строка {row.Index}\n{msg}");
                                continue;
                            }

                            // Wells are laid out 5000 mm apart along X: columns 0, 1 and 2 get X =
                            // 5000, 10000 and 15000 mm, all at Y = 5000 mm and the row level's
                            // elevation.
                            double x = 5000.0 + col * 5000.0;
                            double y = 5000.0;
                            var basePt = new XYZ(x * FT_PER_MM, y * FT_PER_MM, row.Level.Elevation);

                            using (var t = new Transaction(doc, $"Колодец (строка {row.Index})"))
                            {
                                t.Start();
                                // The position value is 16 plus the count of wells already placed,
                                // so the first well placed gets 16.
                                PlaceWell(doc, res, basePt, row.Level, row.Seismicity, row.Mark, symbolByName, 16 + col);
                                t.Commit();
                                col++;
                            }
                        }
                        // Assimilate merges the per-row transactions into one undo entry; if an
                        // exception skips this call, disposing the group rolls it back.
                        tg.Assimilate();
                    }
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.ToString();
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns (family name, count) pairs in bottom-to-top order: first the "ПН" slab for the
        /// well diameter, then the shaft rings from widest to narrowest, then one neck slab, then
        /// the neck rings and parts, and finally the lid.
        /// </summary>
        private static List<Tuple<string, int>> BuildSequence(SewerWellResult res)
        {
            var seq = new List<Tuple<string, int>>();
            var elems = res.Elems;
            var mhName = WaterWellSolver.SETS[res.MhDia].PN.Item1;
            if (elems.TryGetValue(mhName, out int pnCount)) seq.Add(Tuple.Create(mhName, pnCount));

            // "КС10.9" is taken as a shaft ring only when the well diameter is 1000. It is listed
            // again in the neck loop below, so a 1000 well gets it twice in the sequence, and
            // PlaceWell skips the second copy once the neck slab is passed.
            foreach (var ks in new[] { "КС20.9", "КС20.6", "КС15.9", "КС15.6", "КС10.9", "КС10.6" })
                if (elems.TryGetValue(ks, out int count) && (ks != "КС10.9" || res.MhDia == 1000)) seq.Add(Tuple.Create(ks, count));

            // Only one slab is added. "ПП 15-1" takes priority, then "ПП 20-1", and otherwise the
            // diameter's standard slab from SETS is used.
            if (elems.TryGetValue("ПП 15-1", out int pp15Count)) seq.Add(Tuple.Create("ПП 15-1", pp15Count));
            else if (elems.TryGetValue("ПП 20-1", out int pp20Count)) seq.Add(Tuple.Create("ПП 20-1", pp20Count));
            else
            {
                var ppName = WaterWellSolver.SETS[res.MhDia].PP.Item1;
                if (elems.TryGetValue(ppName, out int ppCount)) seq.Add(Tuple.Create(ppName, ppCount));
            }

            foreach (var step in new[] { "КС10.3", "КС10.9", "КС7.9", "КС7.3", "ПО", "КО" })
                if (elems.TryGetValue(step, out int count)) seq.Add(Tuple.Create(step, count));

            foreach (var lid in new[] { "Люк Т", "Люк Л", "Люк ПТМ", "Люк" })
                if (elems.TryGetValue(lid, out int count)) seq.Add(Tuple.Create(lid, count));

            return seq;
        }

        /// <summary>
        /// Places one instance at basePt raised by zMm millimetres. How it is placed depends on the
        /// family's placement type: level-based and any other type go on the level, while
        /// work-plane-based families get a new horizontal sketch plane through the point.
        /// </summary>
        private static FamilyInstance PlaceOne(Document doc, FamilySymbol fs, XYZ basePt, Level level, double zMm)
        {
            var pt = new XYZ(basePt.X, basePt.Y, basePt.Z + zMm * FT_PER_MM);
            var fpt = fs.Family.FamilyPlacementType;
            if (fpt == FamilyPlacementType.OneLevelBased)
                return RevitCompat.NewFamilyInstanceOnLevel(doc, pt, fs, level, StructuralType.NonStructural);
            if (fpt == FamilyPlacementType.WorkPlaneBased)
            {
                var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, pt);
                var wp = SketchPlane.Create(doc, plane);
                return RevitCompat.NewFamilyInstanceOnWorkPlane(doc, pt, fs, wp, StructuralType.NonStructural);
            }
            return RevitCompat.NewFamilyInstanceOnLevel(doc, pt, fs, level, StructuralType.NonStructural);
        }

        /// <summary>
        /// Stacks the sequence bottom-up, starting at the level, and sorts each placed instance
        /// into a group below or above the neck slab. It then aligns the upper group with the slab
        /// and writes totals onto the "ПН" instance. It must run inside an open transaction.
        /// </summary>
        private static void PlaceWell(Document doc, SewerWellResult res, XYZ basePt, Level level,
            int seismicity, string wellMark, Dictionary<string, FamilySymbol> symbolByName, int? positionIndex)
        {
            // Running height in millimetres: each element is placed at the top of the one before
            // it, so after a 100 mm and a 1000 mm element the next one goes at z = 1100.
            double curZmm = 0.0;
            FamilyInstance pnInst = null;
            FamilyInstance ppInst = null;
            int hTotalMm = 0, hWorkPlaced = 0, hNeckPlaced = 0;
            var elementH = WaterWellSolver.ELEMENT_H_MM;
            // An element name is counted as working height if it is in workingNames and as neck
            // height otherwise; "КС10.9" is in both sets but is always counted as working because
            // this set is checked first.
            var workingNames = new HashSet<string> { "КС10.6", "КС15.6", "КС20.6", "КС10.9", "КС15.9", "КС20.9" };
            var neckNames = new HashSet<string> { "ПП10", "ПП15", "ПП20", "ПП 15-1", "ПП 20-1", "КС10.3", "КС7.3", "КС7.9", "КО", "ПО", "Люк", "Люк Т", "Люк Л", "Люк ПТМ" };
            var aboveNames = new HashSet<string> { "КС10.3", "КС10.9", "КС7.9", "КС7.3", "ПО", "КО", "Люк", "Люк Т", "Люк Л", "Люк ПТМ" };
            var belowNames = new HashSet<string> { "ПН10", "ПН15", "ПН20", "КС20.9", "КС20.6", "КС15.9", "КС15.6", "КС10.9", "КС10.6" };

            var aboveIds = new List<ElementId>();
            var belowIds = new List<ElementId>();
            bool neckPassed = false;

            string ppName = WaterWellSolver.SETS[res.MhDia].PP.Item1;
            // With the 1000 neck option on a 1500 or 2000 well, the neck slab is the converter
            // slab "ПП 15-1" or "ПП 20-1" instead of the SETS slab.
            bool isNeckConverter = res.Neck1000 && (res.MhDia == 1500 || res.MhDia == 2000);
            if (isNeckConverter)
                ppName = res.MhDia == 1500 ? "ПП 15-1" : "ПП 20-1";

            foreach (var step in BuildSequence(res))
            {
                string fam = step.Item1;
                int count = step.Item2;
                // A name missing from symbolByName throws, which ends the row's transaction and
                // fails the whole command through the catch in Execute.
                if (!symbolByName.TryGetValue(fam, out FamilySymbol fs))
                    throw new InvalidOperationException("Нет активированного типа: " + fam);
                // Names without an entry in ELEMENT_H_MM get height 0, so they sit at the same
                // level as the next element and add nothing to the totals.
                int singleH = elementH.ContainsKey(fam) ? elementH[fam] : 0;
                for (int i = 0; i < count; i++)
                {
                    // The skip checks apply only after the neck slab is placed. Skipped items are
                    // not placed, not counted and do not raise curZmm, which keeps only one neck
                    // ring type (КС10 or КС7) above the slab.
                    if (neckPassed)
                    {
                        if (res.MhDia == 1000 && (fam == "КС10.3" || fam == "КС10.9")) continue;
                        if (!res.Neck1000 && (fam == "КС10.3" || fam == "КС10.9")) continue;
                        if (res.Neck1000 && (fam == "КС7.3" || fam == "КС7.9")) continue;
                    }
                    var ins = PlaceOne(doc, fs, basePt, level, curZmm);
                    hTotalMm += singleH;
                    if (workingNames.Contains(fam)) hWorkPlaced += singleH;
                    else if (neckNames.Contains(fam)) hNeckPlaced += singleH;

                    if (fam.StartsWith("ПН")) pnInst = ins;

                    // The first instance matching the neck slab name marks the switch from below
                    // to above; it belongs to neither group.
                    bool isNeckSlab = (fam == ppName)
                        && (!isNeckConverter || fam == "ПП 15-1" || fam == "ПП 20-1");
                    if (isNeckSlab && !neckPassed)
                    {
                        ppInst = ins;
                        neckPassed = true;
                    }

                    if (neckPassed && aboveNames.Contains(fam))
                        aboveIds.Add(ins.Id);

                    if (!neckPassed && belowNames.Contains(fam))
                        belowIds.Add(ins.Id);

                    curZmm += singleH;
                }
            }

            // First alignment attempt: move the upper group in XY so that the connector of its
            // lowest element lines up with the neck slab's highest connector. The fallback table
            // offset below is used only if this does not happen.
            bool didCenter = false;
            try
            {
                if (ppInst != null && aboveIds.Count > 0)
                {
                    var ppTop = BestConnector(ppInst, preferTop: true);
                    var firstAbove = doc.GetElement(aboveIds[0]) as FamilyInstance;
                    XYZ aboveLower = null;
                    // On the first upper element, the connector nearest the slab's top height is
                    // used; if the element has no connectors, its highest connector is tried.
                    if (firstAbove != null)
                        aboveLower = BestConnector(firstAbove, preferTop: false, targetZ: ppTop != null ? (double?)ppTop.Z : null)
                                   ?? BestConnector(firstAbove, preferTop: true);
                    if (ppTop != null && aboveLower != null)
                    {
                        double dx = ppTop.X - aboveLower.X;
                        double dy = ppTop.Y - aboveLower.Y;
                        // Moves smaller than 1e-9 ft are skipped. The group still counts as
                        // centred, so the fallback does not run.
                        if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9)
                        {
                            var delta = new XYZ(dx, dy, 0.0);
                            ElementTransformUtils.MoveElements(doc, aboveIds, delta);
                        }
                        didCenter = true;
                    }
                }
            }
            catch { }

            // Fallback: shift the upper group along X by the slab's half-width minus the table
            // edge-to-axis value, never by a negative amount.
            if (!didCenter)
            {
                // When both neck types apply, the КС7 table is tried first.
                bool neckIsKcBelow = res.Elems.ContainsKey("КС7.3") || res.Elems.ContainsKey("КС7.9");
                bool neckIs1000 = res.Elems.ContainsKey("КС10.3") || res.Elems.ContainsKey("КС10.9") || res.Neck1000;
                double edgeToAxis = 0.0;
                if (neckIsKcBelow && EDGE2AXIS_700.TryGetValue(res.MhDia, out var ax700)) edgeToAxis = ax700;
                else if (neckIs1000 && EDGE2AXIS_1000.TryGetValue(res.MhDia, out var ax1000)) edgeToAxis = ax1000;

                double ppHalfWidth = 0.0;
                if (ppInst != null)
                {
                    var bb = ppInst.get_BoundingBox(null);
                    // The half-width is half the slab's model-space bounding box along X, in
                    // millimetres. For a hypothetical 1700 mm box on a 1500 well with a КС7 neck,
                    // the shift is 850 − 420 = 430 mm.
                    if (bb != null) ppHalfWidth = 0.5 * Math.Abs(bb.Max.X - bb.Min.X) / FT_PER_MM;
                }
                double moveMm = (edgeToAxis > 0.0 && ppHalfWidth > 0.0)
                    ? Math.Max(0.0, ppHalfWidth - edgeToAxis) : 0.0;

                if (aboveIds.Count > 0 && Math.Abs(moveMm) > 1e-6)
                {
                    double signedMove = MOVE_TO_LEFT ? -moveMm : moveMm;
                    var delta = new XYZ(signedMove * FT_PER_MM, 0.0, 0.0);
                    ElementTransformUtils.MoveElements(doc, aboveIds, delta);
                }
            }

            // If no "ПН" element was placed, no parameters are written.
            if (pnInst != null)
            {
                // The full depth adds the solver's HBench to the placed stack height, rounds it to
                // 10 mm and converts it to feet.
                SetParam(pnInst, "Полная глубина колодца по профилю", RoundTo10(hTotalMm + res.HBench) * FT_PER_MM);
                // These two heights are passed as plain millimetre counts; SetParam converts them
                // to whatever storage type the parameter has.
                SetParam(pnInst, "Высота_рабочей_части", RoundTo10(hWorkPlaced));
                SetParam(pnInst, "Горловина", RoundTo10(hNeckPlaced));
                if (!string.IsNullOrEmpty(wellMark)) SetParam(pnInst, "Марка колодца", wellMark);
                if (seismicity > 0) SetParam(pnInst, "Сейсмичность", seismicity);
                // The tray depth is DN plus 100 mm: DN 160 gives 260 mm, stored in feet.
                SetParam(pnInst, "Глубина лотка", (res.Dn + 100) * FT_PER_MM);
                if (positionIndex.HasValue) SetParam(pnInst, "ADSK_Позиция_Комплект", positionIndex.Value);
            }
        }

        /// <summary>
        /// Rounds to the nearest 10 mm using Math.Round's default round-half-to-even: 1235 becomes
        /// 1240, and 1245 also becomes 1240.
        /// </summary>
        private static int RoundTo10(int mm)
        {
            return (int)Math.Round(mm / 10.0) * 10;
        }

        /// <summary>
        /// Writes a value by parameter name, converting it to the parameter's storage type. Missing
        /// or read-only parameters and failed conversions are skipped without error.
        /// </summary>
        private static void SetParam(Element e, string name, object value)
        {
            try
            {
                var p = e.LookupParameter(name);
                if (p == null || p.IsReadOnly) return;
                if (p.StorageType == StorageType.Double) p.Set(Convert.ToDouble(value));
                else if (p.StorageType == StorageType.Integer) p.Set(Convert.ToInt32(value));
                else p.Set(Convert.ToString(value));
            }
            catch { }
        }

        /// <summary>
        /// Returns the origins of all MEP connectors on the instance, or an empty list if it has no
        /// MEP model or connector manager, or if reading them throws.
        /// </summary>
        private static IList<XYZ> CollectConnectors(FamilyInstance inst)
        {
            try
            {
                var mep = inst.MEPModel;
                if (mep == null) return new XYZ[0];
                var cm = mep.ConnectorManager;
                if (cm == null) return new XYZ[0];
                var pts = new List<XYZ>();
                foreach (Connector c in cm.Connectors) pts.Add(c.Origin);
                return pts;
            }
            catch { return new XYZ[0]; }
        }

        /// <summary>
        /// Chooses one connector point. preferTop gives the one with the highest Z, targetZ gives
        /// the one with Z closest to it, and with neither it returns the first one; it returns null
        /// when there are no connectors.
        /// </summary>
        private static XYZ BestConnector(FamilyInstance inst, bool preferTop,
            double? targetZ = null)
        {
            var pts = CollectConnectors(inst);
            if (pts.Count == 0) return null;
            if (preferTop) return pts.OrderBy(c => c.Z).Last();
            if (targetZ.HasValue)
                return pts.OrderBy(c => Math.Abs(c.Z - targetZ.Value)).First();
            return pts[0];
        }

        // ===================== диалог =====================
        private class SewerWellForm : Form
        {
            /// <summary>
            /// The document is kept only to list its levels for the level picker.
            /// </summary>
            private readonly Document _doc;
            private ComboBox _levelBox;
            private TextBox _seisBox;
            private readonly List<RowControls> _rows = new List<RowControls>();

            public SewerWellForm(Document doc)
            {
                _doc = doc;
                Text = "Колодцы (канализация)";
                Width = 1260; Height = 700; // ≈ 333 × 185 мм
                StartPosition = FormStartPosition.CenterScreen;
                Font = new System.Drawing.Font("Segoe UI", 9f);
                BuildUi();
            }

            private void BuildUi()
            {
                var lbl1 = new Label { Text = "Уровень:", Left = 20, Top = 15, Width = 60 };
                _levelBox = new ComboBox { Left = 80, Top = 12, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
                // Levels appear in collector order, and the first one is preselected; the ComboBox
                // shows each level by its Name.
                foreach (Level lv in new FilteredElementCollector(_doc).OfClass(typeof(Level)))
                    _levelBox.Items.Add(lv);
                if (_levelBox.Items.Count > 0) _levelBox.SelectedIndex = 0;

                var lblS = new Label { Text = "Сейсмичность (общая):", Left = 320, Top = 15, Width = 150 };
                _seisBox = new TextBox { Left = 480, Top = 12, Width = 60 };
                Controls.Add(lbl1); Controls.Add(_levelBox); Controls.Add(lblS); Controls.Add(_seisBox);

                var bold = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
                var formFont = Font;
                // Both the bold header font and the form's Font are disposed when the form is
                // disposed.
                Disposed += (s, e) => { bold.Dispose(); formFont.Dispose(); };
                Action<string, int, int> hdr = (txt, x, w) =>
                    Controls.Add(new Label { Text = txt, Left = x, Top = 50, Width = w, Font = bold });
                hdr("DN", 20, 80);
                hdr("Hобщ, мм", 110, 100);
                hdr("Dкол, мм (опц.)", 230, 140);
                hdr("Люк", 380, 60);
                hdr("Марка", 450, 100);
                hdr("Горл.1000", 560, 80);

                // Rows begin 75 px from the top and are spaced 28 px apart, so 15 rows end near
                // 467 px.
                int top = 75;
                for (int i = 0; i < ROWS; i++)
                {
                    var rc = new RowControls(this, top);
                    _rows.Add(rc);
                    top += 28;
                }

                var ok = new Button { Text = "OK", Left = 1040, Top = 10, Width = 110 };
                ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
                var cancel = new Button { Text = "Отмена", Left = 1160, Top = 10, Width = 90 };
                cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
                Controls.Add(ok); Controls.Add(cancel);
            }

            /// <summary>
            /// Turns each filled grid row into a Row. Rows without a parsable height are skipped,
            /// and Index numbers only the filled ones: if grid rows 1 and 3 are filled, they get
            /// Index 1 and 2.
            /// </summary>
            public List<Row> GetRows()
            {
                var list = new List<Row>();
                int seis = 0;
                // If the shared seismicity text does not parse, it stays 0, and PlaceWell does not
                // write that parameter.
                int.TryParse(_seisBox.Text, out seis);
                var level = _levelBox.SelectedItem as Level;
                int idx = 1;
                foreach (var rc in _rows)
                {
                    if (!rc.HasData()) continue;
                    list.Add(new Row
                    {
                        Index = idx++,
                        Dn = rc.GetDn(),
                        Htotal = rc.GetH(),
                        MhDiaOpt = rc.GetDcol(),
                        LidName = rc.GetLidName(),
                        Mark = rc.GetMark(),
                        Neck1000 = rc.GetNeck1000(),
                        Seismicity = seis,
                        Level = level,
                    });
                }
                return list;
            }

            /// <summary>
            /// One grid line of input controls; the controls are added to the parent form and
            /// positioned under the matching header columns.
            /// </summary>
            private class RowControls
            {
                private readonly ComboBox _dn, _dcol, _lid, _mark;
                private readonly TextBox _h;
                private readonly CheckBox _neck;
                public RowControls(Form form, int top)
                {
                    _dn = new ComboBox { Left = 20, Top = top, Width = 80, DropDownStyle = ComboBoxStyle.DropDownList };
                    foreach (var v in new[] { "110", "160", "200", "225", "315", "400", "500", "630", "800" })
                        _dn.Items.Add(v);
                    if (_dn.Items.Count > 0) _dn.SelectedIndex = 0;
                    _h = new TextBox { Left = 110, Top = top, Width = 100 };
                    _dcol = new ComboBox { Left = 230, Top = top, Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
                    _dcol.Items.AddRange(new object[] { "(auto)", "1000", "1500", "2000" });
                    _dcol.SelectedIndex = 0;
                    _lid = new ComboBox { Left = 380, Top = top, Width = 60, DropDownStyle = ComboBoxStyle.DropDownList };
                    _lid.Items.AddRange(new object[] { "Т", "Л", "ПТМ" });
                    _lid.SelectedIndex = 0;
                    _mark = new ComboBox { Left = 450, Top = top, Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
                    _mark.Items.AddRange(new object[] { "КСЛ", "КСП", "КСУ" });
                    _mark.SelectedIndex = 0;
                    _neck = new CheckBox { Left = 560, Top = top + 4, Width = 18 };
                    form.Controls.AddRange(new System.Windows.Forms.Control[] { _dn, _h, _dcol, _lid, _mark, _neck });
                }
                /// <summary>
                /// A row counts as filled only when the height text parses as an integer; DN and
                /// the other lists always have a selection.
                /// </summary>
                public bool HasData()
                {
                    int v; return int.TryParse(_h.Text, out v);
                }
                public int GetDn() => int.Parse(_dn.Text);
                public int GetH() => int.Parse(_h.Text);
                /// <summary>
                /// "(auto)" returns null, which leaves the choice of well diameter to the solver.
                /// </summary>
                public int? GetDcol() { return _dcol.Text == "(auto)" ? (int?)null : int.Parse(_dcol.Text); }
                /// <summary>
                /// Maps the short lid codes to the lid family names used in the sequence; any other
                /// text gives plain "Люк".
                /// </summary>
                public string GetLidName()
                {
                    string v = _lid.Text;
                    if (v == "Т") return "Люк Т";
                    if (v == "Л") return "Люк Л";
                    if (v == "ПТМ") return "Люк ПТМ";
                    return "Люк";
                }
                public string GetMark() => _mark.Text ?? "";
                public bool GetNeck1000() => _neck.Checked;
            }
        }

        /// <summary>
        /// One filled input row, passed from the dialog to the solver and to placement.
        /// </summary>
        private class Row
        {
            public int Index;
            public int Dn;
            /// <summary>
            /// Total height in millimetres as typed; the solver splits it into elements.
            /// </summary>
            public int Htotal;
            public int? MhDiaOpt;
            public string LidName;
            public string Mark;
            public bool Neck1000;
            public int Seismicity;
            public Level Level;
        }
    }
}
