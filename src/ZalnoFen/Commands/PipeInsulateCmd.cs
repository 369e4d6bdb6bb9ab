/*
 * Adds pipe insulation to the pipes of one chosen system group inside Revit. The command runs as a
 * sequence of dialogs: the system form picks abbreviations and the replace flag, and the pipes
 * found for them are filtered to drop inlet pipes over 100 mm. The remaining pipes are selected in
 * the view before the user picks an insulation type from those in the project. That type's
 * thickness, falling back to 10 mm, goes to `InsulationService.Apply`, whose created, deleted and
 * skipped counts are shown in a summary. Cancelling either dialog returns `Cancelled`, and an
 * exception becomes `Failed` with its text in `message`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using VK_Core.Pipes;

namespace ZalnoFen
{
    /// <summary>
    /// In manual mode Revit opens no transaction around `Execute`, so the command does not get one
    /// from Revit for its model changes.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PipeInsulateCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uiDoc = data.Application.ActiveUIDocument;
            var doc = uiDoc.Document;

            try
            {
                using (var pick = new SystemPickForm())
                {
                    if (pick.ShowDialog() != DialogResult.OK) return Result.Cancelled;

                    var selectedAbbr = pick.TargetAbbreviations;
                    var replaceExisting = pick.ReplaceExisting;

                    // A null result from the query is treated as an empty list, so it reaches the
                    // "not found" message instead of a null dereference.
                    var pipesElements = PipeQuery.CollectBySystemAbbr(doc, selectedAbbr) ?? new List<Element>();
                    var pipes = pipesElements.OfType<Pipe>().ToList();

                    if (pipes.Count == 0)
                    {
                        TaskDialog.Show("Изоляция", "Трубы выбранной системы не найдены.");
                        return Result.Succeeded;
                    }

                    // Исключаем вводы с диаметром > 100 мм
                    var pipesForInsulate = pipes
                        .Where(p => !IsVvodPipe(p, doc) || GetPipeDiameterMm(p) <= 100.0 + 1e-6)
                        .ToList();

                    // Reached when every found pipe is an inlet over 100 mm.
                    if (pipesForInsulate.Count == 0)
                    {
                        TaskDialog.Show("Изоляция", "Подходящих труб для изоляции не найдено (вводы >100 мм исключены).");
                        return Result.Succeeded;
                    }

                    // Выделить те же трубы, что изолируем (чтобы юзер видел консистентность и мог перепроверить)
                    uiDoc.Selection.SetElementIds(pipesForInsulate.Select(p => p.Id).ToList());

                    // типы изоляции
                    var types = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_PipeInsulations)
                        .WhereElementIsElementType()
                        .ToElements()
                        .ToList();

                    if (types.Count == 0)
                    {
                        TaskDialog.Show("Изоляция", "В проекте нет типов категории «Изоляция труб».");
                        return Result.Succeeded;
                    }

                    using (var pickType = new InsulationPickForm(types))
                    {
                        if (pickType.ShowDialog() != DialogResult.OK)
                            return Result.Cancelled;

                        var selectedType = pickType.SelectedType;
                        if (selectedType == null)
                            return Result.Cancelled;

                        var thickness = InsulationService.GetTypeThickness(selectedType);
                        // A zero or negative type thickness is replaced by 10 mm converted to
                        // internal feet, about 0.0328.
                        if (thickness <= 0) thickness = UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Millimeters);

                        // The filtered pipes are passed as a plain `Element` list. The summary's
                        // "before filter" line uses the unfiltered `pipes` count, so the two
                        // numbers differ by the excluded inlets.
                        var pipeElements = pipesForInsulate.Cast<Element>().ToList();
                        var rep = InsulationService.Apply(doc, pipeElements, selectedType.Id, thickness, replaceExisting);

                        TaskDialog.Show(
                            "Изоляция",
                            $"Труб найдено (до фильтра): {pipes.Count}\n" +
                            $"К изоляции: {pipeElements.Count}\n" +
                            $"Создано изоляций: {rep.Created}\n" +
                            $"Удалено старых: {rep.Deleted}\n" +
                            $"Пропущено: {rep.Skipped}"
                        );

                        return Result.Succeeded;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception text reaches Revit; the stack trace is dropped.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Диаметр трубы в мм из внутреннего параметра.</summary>
        private static double GetPipeDiameterMm(Pipe p)
        {
            // Revit keeps the diameter in internal feet, so a value of 0.5 converts to 152.4 mm
            // here.
            var dParam = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            // A pipe without a diameter parameter counts as 0 mm, so it always passes the 100 mm
            // inlet filter.
            if (dParam == null) return 0.0;
            return UnitUtils.ConvertFromInternalUnits(dParam.AsDouble(), UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Ввод — по имени системы/типа/комментарию.
        /// </summary>
        private static bool IsVvodPipe(Pipe p, Document doc)
        {
            // Each source is read in its own try block, so a failure in one lookup still leaves
            // the other texts for the match.
            string sys = null, typeName = null, elemTypeName = null, comment = null;
            try { sys = p.MEPSystem?.Name; } catch { }
            try { typeName = p.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString(); } catch { }
            try
            {
                var eType = doc.GetElement(p.GetTypeId()) as ElementType;
                elemTypeName = eType?.Name;
            }
            catch { }
            // `??` only skips nulls, so an empty string from an earlier parameter stops the chain
            // and later parameters are not read.
            try { comment = p.LookupParameter("Комментарии")?.AsString() ?? p.LookupParameter("Комментарий")?.AsString() ?? p.LookupParameter("ADSK_Наименование")?.AsString() ?? p.LookupParameter("ADSK_Примечание")?.AsString(); } catch { }

            // Blank parts are dropped and the rest joined and lowercased. A system named "Ввод В1"
            // becomes "ввод в1" and matches, whatever the case of the original text.
            var combined = string.Join("|", new[] { sys, typeName, elemTypeName, comment }
                .Where(s => !string.IsNullOrWhiteSpace(s))).ToLowerInvariant();

            // Ввод определяется как наличие «ввод» в системе/типе/комментарии
            return combined.Contains("ввод");
        }

        // ---------- UI ----------
        private class SystemPickForm : System.Windows.Forms.Form
        {
            public bool ReplaceExisting => _cbReplace.Checked;

            public List<string> TargetAbbreviations
            {
                get
                {
                    // Any state other than В1 checked means Т3/Т4. The two radio buttons sit in
                    // the same form, so WinForms keeps exactly one of them checked.
                    if (!_rbB1.Checked) return new List<string> { "Т3", "Т4" };
                    return new List<string> { "В1" };
                }
            }

            /// <summary>
            /// Checked by default, so pressing OK straight away targets В1.
            /// </summary>
            private readonly System.Windows.Forms.RadioButton _rbB1 = new System.Windows.Forms.RadioButton { Text = "В1", Left = 15, Top = 35, Width = 80, Checked = true };
            private readonly System.Windows.Forms.RadioButton _rbT3T4 = new System.Windows.Forms.RadioButton { Text = "Т3 / Т4", Left = 100, Top = 35, Width = 120 };
            /// <summary>
            /// Unchecked by default. Its state is read through `ReplaceExisting` after the dialog
            /// closes and passed to `Apply` as its replace flag.
            /// </summary>
            private readonly System.Windows.Forms.CheckBox _cbReplace = new System.Windows.Forms.CheckBox { Text = "Заменять существующую изоляцию", Left = 15, Top = 65, Width = 300 };

            public SystemPickForm()
            {
                Text = "Изоляция труб — выбор системы";
                Width = 360;
                Height = 160;
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

                var lbl = new System.Windows.Forms.Label { Text = "Система:", Left = 12, Top = 12, Width = 300 };
                var ok = new System.Windows.Forms.Button { Text = "ОК", Left = 170, Top = 95, Width = 75, DialogResult = System.Windows.Forms.DialogResult.OK };
                var cancel = new System.Windows.Forms.Button { Text = "Отмена", Left = 255, Top = 95, Width = 75, DialogResult = System.Windows.Forms.DialogResult.Cancel };

                Controls.Add(lbl);
                Controls.Add(_rbB1);
                Controls.Add(_rbT3T4);
                Controls.Add(_cbReplace);
                Controls.Add(ok);
                Controls.Add(cancel);

                // Enter and Esc close the dialog with the OK and Cancel results that `Execute`
                // checks.
                AcceptButton = ok;
                CancelButton = cancel;
            }
        }

        private class InsulationPickForm : System.Windows.Forms.Form
        {
            private readonly List<Element> _types;
            private readonly System.Windows.Forms.ComboBox _cb = new System.Windows.Forms.ComboBox
            {
                Left = 12,
                Top = 32,
                Width = 430,
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList
            };

            /// <summary>
            /// Items are added to the combo in the same order as `_types`, so the selected index
            /// maps directly to the type element. The getter returns null when there are no types
            /// or nothing is selected.
            /// </summary>
            public Element SelectedType => _types.Count > 0 && _cb.SelectedIndex >= 0 ? _types[_cb.SelectedIndex] : null;

            public InsulationPickForm(List<Element> types)
            {
                _types = types ?? new List<Element>();

                Text = "Выбор типа изоляции для труб";
                Width = 470;
                Height = 150;
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

                var lbl = new System.Windows.Forms.Label { Text = "Тип изоляции:", Left = 12, Top = 12, Width = 300 };

                foreach (var t in _types)
                {
                    // The display text is the family-and-type name, falling back to the element
                    // name when that parameter is missing or empty.
                    var pTypeName = t.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM)?.AsString();
                    _cb.Items.Add(string.IsNullOrEmpty(pTypeName) ? t.Name : pTypeName);
                }

                // The first type is preselected, so OK without a choice still returns a type.
                if (_cb.Items.Count > 0) _cb.SelectedIndex = 0;

                var ok = new System.Windows.Forms.Button { Text = "ОК", Left = 265, Top = 70, Width = 80, DialogResult = System.Windows.Forms.DialogResult.OK };
                var cancel = new System.Windows.Forms.Button { Text = "Отмена", Left = 355, Top = 70, Width = 80, DialogResult = System.Windows.Forms.DialogResult.Cancel };

                Controls.Add(lbl);
                Controls.Add(_cb);
                Controls.Add(ok);
                Controls.Add(cancel);

                AcceptButton = ok;
                CancelButton = cancel;
            }
        }
    }
}
