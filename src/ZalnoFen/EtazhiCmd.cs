/*
 * Places pipe tags in the active view in up to four passes chosen in a dialog: level marks on
 * vertical risers, one branch pipe per riser, pipe accessories, and fittings whose names contain
 * "ревиз". Execute collects tag types, shows MarkOptionsForm, then runs every chosen pass inside
 * one transaction and reports how many tags were placed and skipped. Vertical pipes are grouped
 * into Riser objects by plan proximity. Risers then drive both the level pass and the branch
 * search through connector neighbours. A shared list of used tag-head points lets the branch,
 * accessory and fitting passes push later tags onto a spiral of offsets away from earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ComboBox = System.Windows.Forms.ComboBox;

namespace ZalnoFen
{
    /// <summary>
    /// Manual transaction mode means Execute must open and commit its own Transaction before
    /// creating tags or writing parameters.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class EtazhiCmd : IExternalCommand
    {
        // --- константы смещений ---
        private const double MM_IN_FT = 304.8;
        /// <summary>
        /// Base head offset for level tags (about 30 mm right, 15 mm up). The same pair sets the
        /// direction and the first step of the spiral in BuildSpiralShifts.
        /// </summary>
        private const double OFFSET_X = 30.0 / MM_IN_FT; // 0.09842519685 ft
        private const double OFFSET_Y = 15.0 / MM_IN_FT; // 0.04921259843 ft
        /// <summary>
        /// A unit pipe direction counts as vertical when |dir·Z| ≥ 0.98, i.e. within about 11.5° of
        /// the Z axis. Steeper sloped pipes are therefore treated as risers.
        /// </summary>
        private const double VERT_DOT_THR = 0.98;     // “вертикальность”: доля |Dot| с Z
        private const double BRANCH_MIN_LEN_MM = 500d;
        private const double TAG_SPACING_MM = 400d;

        /// <summary>
        /// Minimum branch length in feet (500 / 304.8 ≈ 1.640 ft); shorter neighbour pipes are
        /// never tagged as branches.
        /// </summary>
        private readonly static double BRANCH_MIN_LEN = BRANCH_MIN_LEN_MM / MM_IN_FT; // 0.5 m

        // --- размещение марок
        private readonly static double TAG_SPACING = TAG_SPACING_MM / MM_IN_FT;    // 400 мм между центрами марок при спиральном размещении

        /// <summary>
        /// Modal dialog that pairs a checkbox and a tag-type dropdown for each of the four passes.
        /// Execute reads the public properties only after ShowDialog returns OK.
        /// </summary>
        private class MarkOptionsForm : Form
        {
            public bool MarkFloors { get { return _chkFloors.Checked; } }
            public bool MarkPipes { get { return _chkPipes.Checked; } }
            public bool MarkAccessories { get { return _chkAcc.Checked; } }
            public bool MarkRevisions { get { return _chkRevs.Checked; } }

            /// <summary>
            /// Each getter returns null when its combo has no selection; Execute skips a pass whose
            /// symbol is null even if its box is checked.
            /// </summary>
            public FamilySymbol SelectedPipeTagForFloors { get { return (_cbFloors.SelectedItem as Item)?.Symbol; } }
            public FamilySymbol SelectedPipeTagForPipes { get { return (_cbPipes.SelectedItem as Item)?.Symbol; } }
            public FamilySymbol SelectedAccessoryTag { get { return (_cbAcc.SelectedItem as Item)?.Symbol; } }
            public FamilySymbol SelectedFittingTagForRevisions { get { return (_cbRevs.SelectedItem as Item)?.Symbol; } }

            /// <summary>
            /// Fixed pixel layout: checkboxes in a left column, combos at x=270, rows 34 px apart;
            /// the form is a fixed-size dialog, so these positions are not rearranged on resize.
            /// </summary>
            private readonly CheckBox _chkFloors = new CheckBox { Left = 12, Top = 12, Width = 250, Text = "Этажи" };
            private readonly ComboBox _cbFloors = new ComboBox { Left = 270, Top = 10, Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };

            private readonly CheckBox _chkPipes = new CheckBox { Left = 12, Top = 46, Width = 250, Text = "Трубы" };
            private readonly ComboBox _cbPipes = new ComboBox { Left = 270, Top = 44, Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };

            private readonly CheckBox _chkAcc = new CheckBox { Left = 12, Top = 80, Width = 250, Text = "Арматура трубопровода (ППМ)" };
            private readonly ComboBox _cbAcc = new ComboBox { Left = 270, Top = 78, Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };

            private readonly CheckBox _chkRevs = new CheckBox { Left = 12, Top = 114, Width = 250, Text = "Ревизии (соед. детали)" };
            private readonly ComboBox _cbRevs = new ComboBox { Left = 270, Top = 112, Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };

            /// <summary>
            /// pipeTags fills both the level and the branch combos, accTags fills the accessory
            /// combo, and fitTags fills the revision combo.
            /// </summary>
            public MarkOptionsForm(List<FamilySymbol> pipeTags, List<FamilySymbol> accTags, List<FamilySymbol> fitTags)
            {
                Text = "Маркировка: выбор категорий и типов";
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                Width = 820;
                Height = 205;

                var okBtn = new Button
                {
                    Left = 600,
                    Top = 150,
                    Width = 90,
                    Text = "OK",
                    DialogResult = DialogResult.OK
                };

                var cancelBtn = new Button
                {
                    Left = 700,
                    Top = 150,
                    Width = 90,
                    Text = "Отмена",
                    DialogResult = DialogResult.Cancel
                };

                AcceptButton = okBtn;
                CancelButton = cancelBtn;

                Controls.AddRange(new Control[]
                {
                    _chkFloors, _cbFloors,
                    _chkPipes, _cbPipes,
                    _chkAcc, _cbAcc,
                    _chkRevs, _cbRevs,
                    okBtn, cancelBtn
                });

                FillCombo(_cbFloors, pipeTags);
                FillCombo(_cbPipes, pipeTags);
                FillCombo(_cbAcc, accTags);
                FillCombo(_cbRevs, fitTags);

                // Only the level and pipe passes start checked, and only when pipe tag types
                // exist; the accessory and revision passes start unchecked.
                _chkFloors.Checked = pipeTags.Count > 0;
                _chkPipes.Checked = pipeTags.Count > 0;

                // The first entry in sort order is preselected, so the OK validation only fails
                // when a checked category has no tag types at all.
                if (_cbFloors.Items.Count > 0) _cbFloors.SelectedIndex = 0;
                if (_cbPipes.Items.Count > 0) _cbPipes.SelectedIndex = 0;
                if (_cbAcc.Items.Count > 0) _cbAcc.SelectedIndex = 0;
                if (_cbRevs.Items.Count > 0) _cbRevs.SelectedIndex = 0;

                // Setting DialogResult to None cancels the close that the button's own
                // DialogResult would trigger, keeping the dialog open after the warning. Checks
                // run in row order and stop at the first failure.
                okBtn.Click += (s, e) =>
                {
                    if (_chkFloors.Checked && _cbFloors.SelectedItem == null)
                    {
                        Warn("Выберите тип марки для этажей.");
                        DialogResult = System.Windows.Forms.DialogResult.None;
                        return;
                    }
                    if (_chkPipes.Checked && _cbPipes.SelectedItem == null)
                    {
                        Warn("Выберите тип марки для труб.");
                        DialogResult = System.Windows.Forms.DialogResult.None;
                        return;
                    }
                    if (_chkAcc.Checked && _cbAcc.SelectedItem == null)
                    {
                        Warn("Выберите тип марки для арматуры.");
                        DialogResult = System.Windows.Forms.DialogResult.None;
                        return;
                    }
                    if (_chkRevs.Checked && _cbRevs.SelectedItem == null)
                    {
                        Warn("Выберите тип марки для ревизий.");
                        DialogResult = System.Windows.Forms.DialogResult.None;
                        return;
                    }
                };
            }

            /// <summary>
            /// Clears the combo, then adds wrappers sorted by family name and then type name, so
            /// the dropdown shows types grouped by family.
            /// </summary>
            private void FillCombo(ComboBox cb, List<FamilySymbol> symbols)
            {
                cb.Items.Clear();
                foreach (var s in symbols
                    .OrderBy(x => x.FamilyName)
                    .ThenBy(x => x.Name))
                {
                    cb.Items.Add(new Item(s));
                }
            }

            private static void Warn(string msg)
            {
                MessageBox.Show(msg, "Маркировка", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            /// <summary>
            /// ComboBox shows items through ToString, so this wrapper gives each entry a "Family :
            /// Type" label while keeping the FamilySymbol for later use.
            /// </summary>
            private class Item
            {
                public FamilySymbol Symbol { get; }
                public Item(FamilySymbol s) { Symbol = s; }
                public override string ToString() => Symbol.FamilyName + " : " + Symbol.Name;
            }
        }

        /// <summary>
        /// Group of vertical pipes treated as one riser. Centroid holds the plan (XY) mean of the
        /// pipes' midpoints, with Z kept at 0.
        /// </summary>
        private class Riser
        {
            public List<Pipe> Pipes = new List<Pipe>();
            public XYZ Centroid = XYZ.Zero;

            /// <summary>
            /// Updates Centroid as a running mean without storing the midpoints. Example: centroid
            /// (0,0) after one pipe, then mid (0.1,0) gives n=2 and ((0·1+0.1)/2, 0) = (0.05, 0).
            /// </summary>
            public void Add(Pipe p, XYZ mid)
            {
                Pipes.Add(p);
                int n = Pipes.Count;
                Centroid = new XYZ((Centroid.X * (n - 1) + mid.X) / n, (Centroid.Y * (n - 1) + mid.Y) / n, 0d);
            }
        }

        /// <summary>
        /// Reads the numeric element id through reflection: first the Value property, then
        /// IntegerValue. This lets it use whichever property the loaded API exposes. Null, a
        /// missing property or any exception all yield 0.
        /// </summary>
        static int IdVal(ElementId id)
        {
            if (id == null) return 0;
            try
            {
                var vp = typeof(ElementId).GetProperty("Value");
                // Convert.ToInt32 throws on values outside the int range; the catch turns that
                // into a return of 0.
                if (vp != null) return Convert.ToInt32(vp.GetValue(id));
                var ip = typeof(ElementId).GetProperty("IntegerValue");
                if (ip != null) return Convert.ToInt32(ip.GetValue(id));
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Entry point. It exits with Cancelled on a perspective view, when no tag types exist,
        /// when the dialog is cancelled, or when no pass is chosen. Otherwise it returns Succeeded
        /// after showing the totals.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            Autodesk.Revit.DB.View view = doc.ActiveView;

            // IndependentTag placement is refused in perspective 3D views, so the command stops
            // before any dialog or transaction.
            if (view is View3D v3 && v3.IsPerspective)
            {
                TaskDialog.Show("Маркировка", "В перспективном 3D размещение марок не поддерживается.");
                return Result.Cancelled;
            }

            // пользовательский выбор категорий/типов
            var pipeTags = GetTagTypes(doc, BuiltInCategory.OST_PipeTags); // "Марки трубопроводов"
            var accTags = GetTagTypes(doc, BuiltInCategory.OST_PipeAccessoryTags); // "Марки арматуры трубопроводов" / ППМ
            var fitTags = GetTagTypes(doc, BuiltInCategory.OST_PipeFittingTags); // "Марки соединительных деталей"
            // The command continues when at least one of the three categories has tag types;
            // passes whose combos end up empty cannot be confirmed while checked.
            if (pipeTags.Count == 0 && accTags.Count == 0 && fitTags.Count == 0)
            {
                TaskDialog.Show("Маркировка", "Не найдены типы марок (Pipe / PipeAccessory / PipeFitting Tags).");
                return Result.Cancelled;
            }

            // Disposing the form at the end of the using block is safe because all its values are
            // copied into locals first.
            using (var dlg = new MarkOptionsForm(pipeTags, accTags, fitTags))
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                bool markFloors = dlg.MarkFloors;
                bool markPipes = dlg.MarkPipes;
                bool markAccessories = dlg.MarkAccessories;
                bool markRevisions = dlg.MarkRevisions;

                if (!markFloors && !markPipes && !markAccessories && !markRevisions)
                {
                    TaskDialog.Show("Маркировка", "Ничего не выбрано.");
                    return Result.Cancelled;
                }

                // These symbols are read once here; each pass later uses only the symbol's Id as
                // the tag type to enforce.
                FamilySymbol selPipeTagForFloors = dlg.SelectedPipeTagForFloors;
                FamilySymbol selPipeTagForPipes = dlg.SelectedPipeTagForPipes;
                FamilySymbol selAccTag = dlg.SelectedAccessoryTag;
                FamilySymbol selFitTagForRevs = dlg.SelectedFittingTagForRevisions;

                // placed and skipped accumulate across all four passes and are reported together
                // at the end.
                int placed = 0, skipped = 0;

                // All passes share one transaction, so tags and parameter values from every pass
                // are committed together.
                using (var t = new Transaction(doc, "Маркировка (этажи/ветви/ППМ/ревизии)"))
                {
                    t.Start();

                    // View axes in model coordinates. Tag offsets are built along them so heads
                    // move right/up on screen whatever the view orientation.
                    XYZ right = view.RightDirection.Normalize();
                    XYZ up = view.UpDirection.Normalize();

                    // Levels are sorted by elevation so the 1-based index passed to
                    // WriteFloorParamSafe counts from the lowest level. The branch pass also uses
                    // the first two entries as its height band.
                    var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                    // Shared by the branch, accessory and fitting passes only; level tags are
                    // never added, so later spiral placement does not avoid them.
                    var occupied = new List<XYZ>(); // занятые точки для спирального размещения

                    // ==== 1) Этажи — вертикальные стояки ====
                    if (markFloors && selPipeTagForFloors != null)
                    {
                        // Only pipes visible in the active view that pass IsVertical and whose
                        // system is not T3/T4 are grouped into risers for level marks.
                        var pipes = new FilteredElementCollector(doc, view.Id)
                            .OfCategory(BuiltInCategory.OST_PipeCurves)
                            .WhereElementIsNotElementType()
                            .OfClass(typeof(Pipe)).Cast<Pipe>()
                            .Where(IsVertical)
                            .Where(p => !IsSystemT3T4(p)) // не маркировать T3/T4
                            .ToList();

                        var risers = BuildRisers(pipes);

                        // Pairs each level with its 1-based position in elevation order; that
                        // position is what gets written to the tagged pipe.
                        foreach (var (level, i) in levels.Select((l, i) => (l, i + 1)))
                        {
                            double z = level.Elevation;
                            bool levelPlaced = false;
                            // Risers are tried in BuildRisers order; the first whose pipes span
                            // the level's elevation receives the tag, so each level gets at most
                            // one tag.
                            foreach (var rb in risers)
                            {
                                if (TryFindIntersectionOnRiser(rb, z, out var p0, out var ip))
                                {
                                    // Head sits 30 mm right and 15 mm up from the point where the
                                    // riser crosses the level. Example: ip + right·0.0984 ft +
                                    // up·0.0492 ft.
                                    var head = ip + right * OFFSET_X + up * OFFSET_Y;
                                    if (TryCreateFloorTagFixed(doc, view, new Reference(p0), head, selPipeTagForFloors.Id))
                                    {
                                        WriteFloorParamSafe(p0, i);
                                        placed++;
                                    }
                                    else skipped++;
                                    // The loop breaks once a crossing riser is found even if tag
                                    // creation failed, so a failure counts one skip and no other
                                    // riser is tried for that level.
                                    levelPlaced = true;
                                    break;
                                }
                            }
                            // A level that no riser crosses adds one skip.
                            if (!levelPlaced) skipped++;
                        }
                    }

                    // Regenerates the model between passes so later collectors and bounding boxes
                    // reflect tags and parameter changes made so far.
                    doc.Regenerate();

                    // ==== 2) Ветви — трубы (спиральное размещение) ====
                    if (markPipes && selPipeTagForPipes != null)
                    {
                        // Unlike the level pass, this collection keeps T3/T4 pipes, so risers here
                        // can differ from those of the level pass.
                        var pipesAll = new FilteredElementCollector(doc, view.Id)
                            .OfCategory(BuiltInCategory.OST_PipeCurves)
                            .WhereElementIsNotElementType()
                            .OfClass(typeof(Pipe)).Cast<Pipe>()
                            .Where(IsVertical)
                            .ToList();

                        var risers = BuildRisers(pipesAll);

                        // The search band runs from the lowest level to the next one up. With
                        // fewer than two levels it falls back to the view origin's Z and/or a
                        // fixed span above it.
                        double zFloor = levels.Count > 0 ? levels[0].Elevation : (view.Origin.Z);
                        double zNext = levels.Count > 1 ? levels[1].Elevation : (zFloor + 0.9144000000036575);

                        // Swap keeps zFloor ≤ zNext before the band is narrowed.
                        if (zNext < zFloor) { var tmp = zFloor; zFloor = zNext; zNext = tmp; }
                        // Narrowing by 0.05 ft at each end excludes branches lying right at a
                        // level. Example: levels at 0 and 10 ft give an open band (0.05, 9.95).
                        double zMin = zFloor + 0.05;
                        double zMax = zNext - 0.05;

                        // Numbers tagged branches 1, 2, 3… across all risers in tagging order; the
                        // counter only increases on success.
                        int idxCounter = 0;

                        foreach (var rb in risers)
                        {
                            var candidates = new List<(Pipe p, double h, double len)>();

                            // Neighbours are pipes connected to any riser pipe. Vertical ones,
                            // ones without a curve, ones shorter than the minimum length and ones
                            // whose mid-height falls outside the band are dropped.
                            foreach (var p in GetRiserNeighbors(rb))
                            {
                                if (IsVertical(p)) continue; // ветви только горизонтальные
                                if (!TryGetCurve(p, out var c)) continue;
                                // The 1e-9 ft tolerance lets a pipe of exactly the minimum length
                                // pass despite rounding.
                                if (c.Length + 1e-9 < BRANCH_MIN_LEN) continue;

                                var a = c.GetEndPoint(0);
                                var b = c.GetEndPoint(1);
                                double mzH = 0.5 * (a.Z + b.Z);
                                if (mzH <= zMin || mzH >= zMax) continue;

                                candidates.Add((p, mzH, c.Length));
                            }

                            // Picks the candidate with the lowest mid-height. On an empty list
                            // FirstOrDefault yields a default tuple whose p is null, which the
                            // next check treats as "no branch".
                            var best = candidates.OrderBy(x => x.h).FirstOrDefault();
                            if (best.p != null)
                            {
                                // A branch that already carries a tag in this view is skipped.
                                // This prevents duplicate tags on reruns or when two risers share
                                // the same lowest branch.
                                if (!HasTagOnElement(doc, view, best.p.Id))
                                {
                                    // MidPoint can dereference its curve safely here because every
                                    // candidate passed TryGetCurve above.
                                    var mid = MidPoint(best.p);
                                    if (PlaceTagWithAvoidance(doc, view,
                                        new Reference(best.p), mid,
                                        selPipeTagForPipes.Id,
                                        right, up, occupied))
                                    {
                                        SetSequentialIndex(best.p, ++idxCounter);
                                        placed++;
                                    }
                                    else skipped++;
                                }
                                else skipped++;
                            }
                            else skipped++;
                        }
                    }

                    doc.Regenerate();

                    // ==== 3) Арматура — ППМ ====
                    if (markAccessories && selAccTag != null)
                    {
                        // Every pipe accessory visible in the view is considered, untagged ones
                        // get a tag at their view bounding-box centre, and tagged ones count as
                        // skipped.
                        var acc = new FilteredElementCollector(doc, view.Id)
                            .OfCategory(BuiltInCategory.OST_PipeAccessory)
                            .WhereElementIsNotElementType()
                            .ToElements().ToList();

                        foreach (var e in acc)
                        {
                            if (HasTagOnElement(doc, view, e.Id))
                            {
                                skipped++;
                                continue;
                            }

                            // get_BoundingBox(view) can return null for an element without extents
                            // in this view; such elements are counted as skipped.
                            var bb = e.get_BoundingBox(view);
                            if (bb == null) { skipped++; continue; }

                            var anchor = (bb.Min + bb.Max) * 0.5;
                            if (PlaceTagWithAvoidance(doc, view,
                                new Reference(e), anchor,
                                selAccTag.Id,
                                view.RightDirection.Normalize(),
                                view.UpDirection.Normalize(),
                                occupied))
                                placed++;
                            else skipped++;
                        }
                    }

                    doc.Regenerate();

                    // ==== 4) Ревизии (соединительные детали типа «Ревизия»/«Ревиз») ====
                    if (markRevisions && selFitTagForRevs != null)
                    {
                        // Fittings are kept when the element name plus its type name, lower-cased
                        // with invariant culture, contains "ревиз". A non-FamilyInstance
                        // contributes only its own name.
                        var fits = new FilteredElementCollector(doc, view.Id)
                            .OfCategory(BuiltInCategory.OST_PipeFitting)
                            .WhereElementIsNotElementType()
                            .ToElements()
                            .Where(e =>
                            {
                                var n = (e.Name + " " + (e as FamilyInstance)?.Symbol?.Name).ToLowerInvariant();
                                return n.Contains("ревиз"); // ревизия / ревиз / ревизии
                            })
                            .ToList();

                        foreach (var e in fits)
                        {
                            if (HasTagOnElement(doc, view, e.Id))
                            {
                                skipped++;
                                continue;
                            }

                            var bb = e.get_BoundingBox(view);
                            if (bb == null) { skipped++; continue; }

                            var anchor = (bb.Min + bb.Max) * 0.5;
                            if (PlaceTagWithAvoidance(doc, view,
                                new Reference(e), anchor,
                                selFitTagForRevs.Id,
                                view.RightDirection.Normalize(),
                                view.UpDirection.Normalize(),
                                occupied))
                                placed++;
                            else skipped++;
                        }
                    }

                    // Committing once at the end makes every pass part of a single undo step.
                    t.Commit();
                }

                // одно итоговое сообщение
                TaskDialog.Show("Маркировка", $"Размещено марок: {placed}\nПропущено: {skipped}");
            }

            // Succeeded is returned even when every tag was skipped; the totals dialog is the only
            // report.
            return Result.Succeeded;
        }

        // создание IndependentTag без выноски с заданным типом
        private static bool TryCreateFloorTagFixed(
            Document doc, Autodesk.Revit.DB.View view, Reference r, XYZ head, ElementId typeId)
        {
            try
            {
                // Creates the tag without a leader at the head point, then switches it to the
                // requested type when the category default differs. Any exception, or a null tag,
                // is reported as false.
                var tag = IndependentTag.Create(doc, view.Id, r, false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, head);
                if (tag == null) return false;
                if (!IdUtil.Eq(tag.GetTypeId(), typeId))
                    tag.ChangeTypeId(typeId);
                return true;
            }
            catch { return false; }
        }

        // ==== СПИРАЛЬНОЕ РАЗМЕЩЕНИЕ МАРОК ====
        private static bool PlaceTagWithAvoidance(
            Document doc, Autodesk.Revit.DB.View view, Reference r, XYZ anchor, ElementId typeId,
            XYZ right, XYZ up, List<XYZ> occupied)
        {
            // Tries each spiral offset around the anchor in order. It skips heads within
            // TAG_SPACING of any earlier head, records the first head where tag creation succeeds,
            // and returns false once all offsets are used up.
            var shifts = BuildSpiralShifts(right, up);
            foreach (var shift in shifts)
            {
                var head = anchor + shift;
                // Distance is measured in 3D model space, so two heads that coincide on screen but
                // differ in depth may both be kept.
                if (occupied.Any(p => p.DistanceTo(head) < TAG_SPACING)) continue;

                // A failed creation attempt does not mark the point as occupied; the next offset
                // is tried instead.
                if (TryCreateLeaderFreeTag(doc, view, r, head, typeId))
                {
                    occupied.Add(head);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds 25 offsets: one small base offset, then six rings of four diagonal points
        /// (±right, ±up) each, ordered outward.
        /// </summary>
        private static List<XYZ> BuildSpiralShifts(XYZ right, XYZ up)
        {
            var shifts = new List<XYZ>();
            double[] steps = { 1d, 1.5, 2d, 2.5, 3d, 3.5 };
            // unit rescales the base offset so its length becomes TAG_SPACING. Example: |offset| =
            // √(30²+15²) ≈ 33.54 mm, so unit ≈ 400/33.54 ≈ 11.93. Step s then moves s·400 mm along
            // the diagonal: 400, 600 … 1400 mm.
            double unit = TAG_SPACING / Math.Sqrt(OFFSET_X * OFFSET_X + OFFSET_Y * OFFSET_Y); // виток не ближе TAG_SPACING
            foreach (double k in steps.Select(s => s * unit))
            {
                shifts.Add(right.Multiply(OFFSET_X * k) + up.Multiply(OFFSET_Y * k));
                shifts.Add(right.Multiply(-OFFSET_X * k) + up.Multiply(OFFSET_Y * k));
                shifts.Add(right.Multiply(OFFSET_X * k) + up.Multiply(-OFFSET_Y * k));
                shifts.Add(right.Multiply(-OFFSET_X * k) + up.Multiply(-OFFSET_Y * k));
            }
            // The unscaled offset (about 33.5 mm up and to the right) goes first, so a free anchor
            // gets a tag placed close to the element before any wider ring is tried.
            shifts.Insert(0, right.Multiply(OFFSET_X) + up.Multiply(OFFSET_Y));
            return shifts;
        }

        private static bool TryCreateLeaderFreeTag(
            Document doc, Autodesk.Revit.DB.View view, Reference r, XYZ head, ElementId typeId)
        {
            try
            {
                // Unlike level tags, these are created with a leader and then switched to a free
                // leader end, so the leader can reach the element from the spiral head position.
                var tag = IndependentTag.Create(doc, view.Id, r, true, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, head);
                if (tag == null) return false;
                if (!IdUtil.Eq(tag.GetTypeId(), typeId))
                    tag.ChangeTypeId(typeId);
                SetLeaderFree(tag);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Each setting sits in its own try, so a failure on one does not stop the other and
        /// nothing is thrown to the caller.
        /// </summary>
        private static void SetLeaderFree(IndependentTag tag)
        {
            try
            {
                tag.HasLeader = true;
            }
            catch { }

            try
            {
                // LeaderEndCondition is set through reflection, parsing "Free" from the property's
                // own enum type. Nothing happens if the property is missing or the value cannot be
                // parsed.
                var prop = tag.GetType().GetProperty("LeaderEndCondition");
                if (prop != null)
                {
                    var enumType = prop.PropertyType;
                    object free = Enum.Parse(enumType, "Free");
                    prop.SetValue(tag, free);
                }
            }
            catch { }
        }

        // ==== ВСПОМОГАТЕЛЬНЫЕ ====
        private static List<FamilySymbol> GetTagTypes(Document doc, BuiltInCategory bic)
        {
            // Returns every loaded tag type in the given category; an empty list disables that
            // category in the dialog.
            return new FilteredElementCollector(doc)
                .OfCategory(bic)
                .WhereElementIsElementType()
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();
        }

        /// <summary>
        /// Scans all IndependentTags in the view and matches their host element id against
        /// targetId. The cost grows with the number of tags, and it runs once per element in passes
        /// 2–4.
        /// </summary>
        private static bool HasTagOnElement(Document doc, Autodesk.Revit.DB.View view, ElementId targetId)
        {
            var tags = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(IndependentTag))
                .Cast<IndependentTag>();

            foreach (var tag in tags)
            {
                if (TryGetTaggedHostElementId(tag, out var hostId) && IdUtil.Eq(hostId, targetId))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the tagged element's id through reflection, trying TaggedLocalElementId first and
        /// then TaggedElementId.HostElementId. It returns false when neither gives a non-null id,
        /// so such tags are never counted as marking an element.
        /// </summary>
        private static bool TryGetTaggedHostElementId(IndependentTag tag, out ElementId eid)
        {
            eid = null;
            var tagType = tag.GetType();

            var localProp = tagType.GetProperty("TaggedLocalElementId");
            if (localProp != null)
            {
                try
                {
                    var localId = localProp.GetValue(tag) as ElementId;
                    if (localId != null)
                    {
                        eid = localId;
                        return true;
                    }
                }
                catch { }
            }

            // The TaggedElementId value is read as a plain object and its HostElementId is found
            // by reflection, so no compile-time type is needed for it.
            var taggedProp = tagType.GetProperty("TaggedElementId");
            if (taggedProp != null)
            {
                try
                {
                    object linkId = taggedProp.GetValue(tag);
                    if (linkId != null)
                    {
                        var hostProp = linkId.GetType().GetProperty("HostElementId");
                        var hostId = hostProp?.GetValue(linkId) as ElementId;
                        if (hostId != null)
                        {
                            eid = hostId;
                            return true;
                        }
                    }
                }
                catch { }
            }

            return false;
        }

        // группировка вертикальных труб в стояки по близости в плане (50 мм)
        private static List<Riser> BuildRisers(List<Pipe> pipes)
        {
            // Greedy one-pass clustering: each pipe joins the riser with the nearest centroid when
            // it lies within 50 mm in plan, otherwise it starts a new riser. The result depends on
            // input order, and pipes without a curve are dropped.
            var risers = new List<Riser>();
            foreach (var p in pipes)
            {
                if (!TryGetMidpointXY(p, out var mid)) continue;

                Riser nearest = null;
                double bestDist = double.MaxValue;
                foreach (var r in risers)
                {
                    double d = DistXY(r.Centroid, mid);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        nearest = r;
                    }
                }

                // 50 mm ≈ 0.164 ft. Because the centroid moves as pipes join, a later pipe is
                // compared with the updated mean rather than with the first pipe.
                if (nearest != null && bestDist <= 50.0 / MM_IN_FT)
                    nearest.Add(p, mid);
                else
                {
                    var riser = new Riser();
                    riser.Add(p, mid);
                    risers.Add(riser);
                }
            }
            return risers;
        }

        private static IEnumerable<Pipe> GetRiserNeighbors(Riser r)
        {
            // Ids already added are tracked so a pipe reached through several connectors or riser
            // pipes appears once. Risers' own vertical pipes can appear too, and callers filter
            // them out.
            var seen = new HashSet<int>();
            var result = new List<Pipe>();
            foreach (var p in r.Pipes)
            {
                foreach (var con in GetConnectors(p))
                {
                    // AllRefs holds the connectors joined to this one; only those owned by a Pipe
                    // are kept, so fittings and accessories in between are not passed through.
                    foreach (Connector other in con.AllRefs)
                    {
                        if (other.Owner is Pipe op)
                        {
                            int id = IdVal(op.Id);
                            if (!seen.Contains(id))
                            {
                                seen.Add(id);
                                result.Add(op);
                            }
                        }
                    }
                }
            }
            return result;
        }

        private static List<Connector> GetConnectors(Element e)
        {
            var list = new List<Connector>();
            // Family instances expose connectors through MEPModel and pipes through their own
            // ConnectorManager. Any other element, or a missing manager, gives an empty list.
            if (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
            {
                foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors) list.Add(c);
            }
            else if (e is Pipe pipe && pipe.ConnectorManager != null)
            {
                foreach (Connector c in pipe.ConnectorManager.Connectors) list.Add(c);
            }
            return list;
        }

        private static bool TryFindIntersectionOnRiser(Riser r, double z, out Pipe pipe, out XYZ ipt)
        {
            // Returns the first pipe, in riser order, whose Z range includes z, together with the
            // crossing point.
            foreach (var p in r.Pipes)
            {
                var pt = IntersectionOnVertical(p, z);
                if (pt != null)
                {
                    pipe = p;
                    ipt = pt;
                    return true;
                }
            }
            pipe = null;
            ipt = null;
            return false;
        }

        private static bool TryGetMidpointXY(Pipe p, out XYZ mid)
        {
            mid = null;
            if (!TryGetCurve(p, out var c)) return false;
            var a = c.GetEndPoint(0);
            var b = c.GetEndPoint(1);
            // Z is set to 0 so the midpoint can be compared directly with Riser.Centroid, which is
            // also kept at Z 0.
            mid = new XYZ((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, 0d);
            return true;
        }

        private static bool TryGetCurve(Pipe p, out Curve cv)
        {
            cv = null;
            // Pipes without a LocationCurve or with a null curve are treated as having no
            // geometry, and every geometric helper here skips them.
            var lc = p.Location as LocationCurve;
            if (lc == null || lc.Curve == null) return false;
            cv = lc.Curve;
            return true;
        }

        private static XYZ MidPoint(Pipe p)
        {
            // Assumes the pipe has a curve; callers check this first, since a null curve would
            // throw on the next step.
            TryGetCurve(p, out var c);
            return (c.GetEndPoint(0) + c.GetEndPoint(1)) * 0.5;
        }

        private static double DistXY(XYZ a, XYZ b)
        {
            // Plan distance only; Z is ignored so pipes at different heights on the same axis
            // measure as 0 apart.
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static bool IsVertical(Pipe p)
        {
            if (!TryGetCurve(p, out var c)) return false;
            // Direction runs from end 0 to end 1. The absolute value makes pipes drawn top-down
            // count as vertical too.
            var dir = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
            return Math.Abs(dir.DotProduct(XYZ.BasisZ)) >= VERT_DOT_THR;
        }

        private static XYZ IntersectionOnVertical(Pipe p, double z)
        {
            if (!TryGetCurve(p, out var c)) return null;

            var a = c.GetEndPoint(0);
            var b = c.GetEndPoint(1);
            double zLo = Math.Min(a.Z, b.Z);
            double zHi = Math.Max(a.Z, b.Z);
            // Levels outside the pipe's Z span, inclusive of both ends, give null, so that pipe
            // does not cross the level.
            if (z < zLo || z > zHi) return null;

            // Projects (a.X, a.Y, z) onto the curve and keeps the projection's XY with the exact
            // level Z, so a slightly tilted pipe still yields a point at the level height.
            var proj = c.Project(new XYZ(a.X, a.Y, z));
            if (proj != null)
            {
                var q = proj.XYZPoint;
                return new XYZ(q.X, q.Y, z);
            }

            // Fallback linear interpolation along the endpoints. Example: a=(0,0,0), b=(0.1,0,10),
            // z=5 gives k=0.5 and the point (0.05,0,5). A flat pipe (dz≈0) returns null.
            double dz = b.Z - a.Z;
            if (Math.Abs(dz) < 1e-9) return null;
            double k = (z - a.Z) / dz;
            return new XYZ(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k, z);
        }

        private static void WriteFloorParamSafe(Pipe p, int idx)
        {
            try
            {
                // Writes the 1-based level index to this parameter when it exists and is writable,
                // converting to the parameter's storage type. Other storage types and any
                // exception are ignored.
                var prm = p.LookupParameter("ADSK_Этаж");
                if (prm == null || prm.IsReadOnly) return;
                switch (prm.StorageType)
                {
                    case StorageType.Integer:
                        prm.Set(idx);
                        break;
                    case StorageType.Double:
                        prm.Set((double)idx);
                        break;
                    case StorageType.String:
                        prm.Set(idx.ToString());
                        break;
                }
            }
            catch { }
        }

        private static void SetSequentialIndex(Element el, int val)
        {
            // Names are tried in order; the value goes only to the first that is a writable
            // integer parameter, and the loop stops there.
            foreach (var name in new[] { "ADSK_Позиция", "Позиция" })
            {
                try
                {
                    var prm = el.LookupParameter(name);
                    if (prm != null && !prm.IsReadOnly && prm.StorageType == StorageType.Integer)
                    {
                        prm.Set(val);
                        break;
                    }
                }
                catch { }
            }
        }

        // системы Т3/Т4 (кириллица и латиница)
        private static bool IsSystemT3T4(Pipe p)
        {
            try
            {
                // A null pipe, system or name becomes an empty string. Trimming and upper-casing
                // make "т3 " match, and both Cyrillic and Latin spellings are compared.
                string name = (p?.MEPSystem?.Name ?? "").Trim().ToUpperInvariant();
                return name == "Т3" || name == "T3" || name == "Т4" || name == "T4";
            }
            catch { return false; }
        }
    }
}
