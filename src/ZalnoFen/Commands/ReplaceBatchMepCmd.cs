/*
 * A Revit command for bulk replacement: the user picks a source and a target pipe type in a modal
 * form. In one transaction every pipe of the source type is switched to the target type. Pipe
 * fittings connected to these pipes are collected on the way, and each elbow, tee, cross or union
 * among them is then switched to the first fitting type of the same part type whose name shows the
 * target material. Materials are recognised only from text: type name, segment material name, or
 * family name. For steel to PP, each pipe's diameter moves to the next larger nominal size of the
 * target type's segment. Any exception returns Failed with its message; a transaction left
 * uncommitted is rolled back when disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace ZalnoFen
{
    /// <summary>
    /// Массовая замена: трубы одного типа → другой тип; присоединённые отводы, тройники, крестовины и муфты →
    /// типы фитингов того же вида для нового материала. Сталь→ПП: труба на типоразмер больше.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ReplaceBatchMepCmd : IExternalCommand
    {
        /// <summary>
        /// Values returned by MaterialFromText and compared by equality.
        /// </summary>
        private const string Steel = "сталь";
        private const string PP = "ПП";

        // Виды фитингов, которые меняем: отвод, тройник, крестовина, муфта («Тип детали» Union)
        private static readonly PartType[] Kinds = { PartType.Elbow, PartType.Tee, PartType.Cross, PartType.Union };

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uiDoc = data.Application.ActiveUIDocument;
            var doc = uiDoc.Document;

            try
            {
                var pipeTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(PipeType))
                    .Cast<PipeType>()
                    .ToList();

                // Modal picker; Cancel or closing it ends the command with Cancelled.
                using (var pick = new PipeTypePickForm(pipeTypes))
                {
                    if (pick.ShowDialog() != DialogResult.OK) return Result.Cancelled;

                    var fromType = pick.FromType;
                    var toType = pick.ToType;
                    // Null when the document has no pipe types, since both lists are then empty.
                    if (fromType == null || toType == null) return Result.Cancelled;

                    var fromMat = MaterialOf(doc, fromType);
                    var toMat = MaterialOf(doc, toType);
                    // Only exactly steel to PP steps the size up; an unrecognised material on
                    // either side disables it.
                    bool stepUp = fromMat == Steel && toMat == PP;

                    // Типоразмеры нового типа берём из его сегмента (первое правило «Сегменты» в настройках
                    // трассировки) — это те диаметры, которые Revit даёт выбрать для этого типа трубы.
                    var sizes = stepUp ? SegmentSizes(doc, toType) : new List<double>();

                    // Collected before the transaction, so the list stays fixed while types
                    // change.
                    var pipes = new FilteredElementCollector(doc)
                        .OfClass(typeof(Pipe))
                        .Cast<Pipe>()
                        .Where(p => IdUtil.Eq(p.GetTypeId(), fromType.Id))
                        .ToList();

                    // Candidate fitting types in collector order; the first suitable one wins.
                    var fittingTypes = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_PipeFitting)
                        .OfClass(typeof(FamilySymbol))
                        .Cast<FamilySymbol>()
                        .ToList();

                    int pipesChanged = 0, fittingsChanged = 0, skipped = 0;
                    var fittings = new List<FamilyInstance>();
                    // Ids of fittings already added, so a fitting shared by several pipes, such as
                    // a tee, is handled once.
                    var seen = new HashSet<int>();

                    using (var t = new Transaction(doc, "Массовая замена"))
                    {
                        t.Start();

                        foreach (var p in pipes)
                        {
                            double newD = 0;
                            if (stepUp)
                            {
                                // E.g. current 25 mm and segment sizes 20, 25, 32, 40: larger
                                // gives 32 and 40, newD is 32. The 1e-9 tolerance keeps a size
                                // equal to the current one from counting as larger; both values
                                // are in internal units.
                                var d = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
                                var larger = sizes.Where(s => s > d + 1e-9).ToList();
                                // Such a pipe keeps its type, and its fittings are not collected.
                                if (larger.Count == 0) { skipped++; continue; }
                                newD = larger.Min();
                            }

                            // Фитинги, присоединённые к трубе
                            foreach (Connector c in p.ConnectorManager.Connectors)
                                foreach (Connector other in c.AllRefs)
                                    if (other.Owner is FamilyInstance fi
                                        && IdUtil.Bic(fi) == BuiltInCategory.OST_PipeFitting
                                        && seen.Add(IdUtil.Val(fi.Id)))
                                        fittings.Add(fi);

                            // The type changes only after the pipe's connected fittings were
                            // gathered through each connector's AllRefs.
                            p.ChangeTypeId(toType.Id);
                            // Set after the type change so that the new type's segment sizes
                            // apply.
                            if (stepUp) p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(newD);
                            pipesChanged++;
                        }

                        // Fittings are handled after all pipes, once each.
                        foreach (var fi in fittings)
                        {
                            var kind = KindOf(fi.Symbol);
                            // Other fittings are left as they are and not counted as skipped.
                            if (kind == null) continue; // не отвод/тройник/крестовина/муфта — не трогаем

                            // If the target material is unknown, no fitting is replaced and each
                            // counts as skipped.
                            var target = toMat == null ? null
                                : fittingTypes.FirstOrDefault(s => KindOf(s) == kind && FittingMaterial(s) == toMat);
                            if (target == null) { skipped++; continue; }

                            // Inactive symbols are activated inside the open transaction before
                            // use.
                            if (!target.IsActive) target.Activate();
                            fi.ChangeTypeId(target.Id);
                            fittingsChanged++;
                        }

                        t.Commit();
                    }

                    // The skipped count mixes pipes without a larger size and fittings without a
                    // matching type.
                    TaskDialog.Show(
                        "Массовая замена",
                        $"Заменено труб: {pipesChanged}\n" +
                        $"Заменено фитингов: {fittingsChanged}\n" +
                        $"Пропущено (нет типа фитинга / нет большего типоразмера): {skipped}"
                    );

                    return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Материал по тексту: «сталь», «ПП» или null.</summary>
        private static string MaterialFromText(string s)
        {
            // Null or empty text gives null.
            if (string.IsNullOrEmpty(s)) return null;
            var low = s.ToLowerInvariant();
            // «ПП»/«PP» — только заглавными, чтобы не ловить «группа» и т.п.
            if (s.Contains("ПП") || s.Contains("PP") || low.Contains("полипроп") || low.Contains("polyprop")) return PP;
            // PP is tested first, so text mentioning both materials counts as PP.
            if (low.Contains("сталь") || low.Contains("steel")) return Steel;
            return null;
        }

        /// <summary>Материал типа трубы: по имени типа, иначе по материалу его сегмента.</summary>
        private static string MaterialOf(Document doc, PipeType type)
        {
            // The type name wins; e.g. "Труба ПП 20" gives PP without looking at the segment.
            var m = MaterialFromText(type.Name);
            if (m != null) return m;
            var seg = SegmentOf(doc, type);
            // Null when there is no segment or its material name has no recognised word.
            return seg == null ? null : MaterialFromText(doc.GetElement(seg.MaterialId)?.Name);
        }

        /// <summary>
        /// The symbol name is tried first, then the family name.
        /// </summary>
        private static string FittingMaterial(FamilySymbol s) =>
            MaterialFromText(s.Name) ?? MaterialFromText(s.FamilyName);

        /// <summary>
        /// Uses the first rule of the Segments group; null without a routing preference manager,
        /// with no rules, or when that part is not a PipeSegment.
        /// </summary>
        private static PipeSegment SegmentOf(Document doc, PipeType type)
        {
            var rpm = type.RoutingPreferenceManager;
            if (rpm == null || rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments) == 0) return null;
            var rule = rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, 0);
            return doc.GetElement(rule.MEPPartId) as PipeSegment;
        }

        /// <summary>
        /// An empty list makes every pipe in a step-up replacement skipped.
        /// </summary>
        private static List<double> SegmentSizes(Document doc, PipeType type)
        {
            var seg = SegmentOf(doc, type);
            if (seg == null) return new List<double>();
            // Nominal diameters in internal units, comparable with the pipe's diameter parameter.
            return seg.GetSizes().Select(z => z.NominalDiameter).ToList();
        }

        /// <summary>Вид фитинга по «Типу детали» семейства; null — не из тех, что меняем.</summary>
        private static PartType? KindOf(FamilySymbol s)
        {
            // Reads the family's part type as an integer and casts it to PartType.
            var p = s?.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
            if (p == null) return null;
            var pt = (PartType)p.AsInteger();
            return Kinds.Contains(pt) ? pt : (PartType?)null;
        }

        // ---------- UI ----------
        private class PipeTypePickForm : System.Windows.Forms.Form
        {
            /// <summary>
            /// Combo item i is the name of _types[i], since both lists are filled in one loop;
            /// FromType and ToType map SelectedIndex back to the type.
            /// </summary>
            private readonly List<PipeType> _types;
            /// <summary>
            /// DropDownList allows only listed entries, so SelectedIndex is either -1 or a valid
            /// index into _types.
            /// </summary>
            private readonly System.Windows.Forms.ComboBox _cbFrom = new System.Windows.Forms.ComboBox
            {
                Left = 12, Top = 32, Width = 430,
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList
            };
            private readonly System.Windows.Forms.ComboBox _cbTo = new System.Windows.Forms.ComboBox
            {
                Left = 12, Top = 82, Width = 430,
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList
            };

            public PipeType FromType => _cbFrom.SelectedIndex >= 0 ? _types[_cbFrom.SelectedIndex] : null;
            public PipeType ToType => _cbTo.SelectedIndex >= 0 ? _types[_cbTo.SelectedIndex] : null;

            public PipeTypePickForm(List<PipeType> types)
            {
                // A null list is treated as empty.
                _types = types ?? new List<PipeType>();

                Text = "Массовая замена — типы труб";
                Width = 470;
                Height = 200;
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

                var lblFrom = new System.Windows.Forms.Label { Text = "Заменить тип:", Left = 12, Top = 12, Width = 300 };
                var lblTo = new System.Windows.Forms.Label { Text = "На тип:", Left = 12, Top = 62, Width = 300 };

                foreach (var t in _types)
                {
                    _cbFrom.Items.Add(t.Name);
                    _cbTo.Items.Add(t.Name);
                }

                // Both lists preselect the first type; with no types nothing is selected and both
                // properties return null.
                if (_types.Count > 0) { _cbFrom.SelectedIndex = 0; _cbTo.SelectedIndex = 0; }

                // Buttons with a DialogResult close the modal form with that result; AcceptButton
                // and CancelButton below bind them to Enter and Escape.
                var ok = new System.Windows.Forms.Button { Text = "ОК", Left = 265, Top = 120, Width = 80, DialogResult = System.Windows.Forms.DialogResult.OK };
                var cancel = new System.Windows.Forms.Button { Text = "Отмена", Left = 355, Top = 120, Width = 80, DialogResult = System.Windows.Forms.DialogResult.Cancel };

                Controls.Add(lblFrom);
                Controls.Add(_cbFrom);
                Controls.Add(lblTo);
                Controls.Add(_cbTo);
                Controls.Add(ok);
                Controls.Add(cancel);

                AcceptButton = ok;
                CancelButton = cancel;
            }
        }
    }
}
