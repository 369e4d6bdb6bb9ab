/*
 * Lays out schedule views on newly created sheets, system by system, stacking them top to bottom
 * in a fixed category order. Execute picks title block types, creates a sheet whenever a system
 * has matching schedules or the current sheet runs out of height, and sets yes/no and text marks
 * on each new sheet. Each schedule is placed by a trial insert that measures its height and is
 * then either deleted or moved into place. Every edit runs in its own small transaction inside one
 * transaction group, and NextNum keeps the shared set of taken sheet numbers so that sheets never
 * get the same number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZalnoFen
{
    /// <summary>
    /// ZalnoFen → МОД: Спецификации → Листы
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CreateSpecSheetsCmd : IExternalCommand
    {
        // ---- параметры размещения (мм) ----
        private const double H_FIRST_MM  = 191; // старт на листе 1
        /// <summary>
        /// Usable stacking heights in mm: the first sheet of a system starts with 191 mm and every
        /// following sheet with 231 mm; Execute subtracts each placed schedule's height plus the
        /// vertical gap from this budget.
        /// </summary>
        private const double H_NEXT_MM   = 231; // старт на 2-м+ листах

        /// <summary>
        /// Every sheet created by this command gets this same name; only the number differs.
        /// </summary>
        private const string SHEET_NAME = "Спецификация изделий и материалов";

        // Где ставим «Да»
        private const string SHEET_SECTION_PARAM_NAME = "Раздел проекта"; // экземплярный на листе
        /// <summary>
        /// Written to the sheet parameter, or to the title block if the sheet has no writable
        /// parameter of that name.
        /// </summary>
        private const string SHEET_SECTION_VALUE      = "ВК.С";

        private const string STAMP_PARAM_NAME = "ADSK_Штамп Раздел проекта"; // экз. на ШТАМПЕ
        private const string STAMP_PARAM_VALUE = "ВК.С";

        /// <summary>
        /// Matched as a case-insensitive substring of the family name, or of the type name plus
        /// datum text, by FindTitleBlockType.
        /// </summary>
        private const string FIRST_TB_MATCH = "TSL_DSG";          // 1-й лист: этот штамп
        private const string FIRST_TB_PARAM_OFF_NAME = "Девятиграфка";     // 1-й лист: выключить этот параметр (экз.)

        /// <summary>
        /// Title block type used for every sheet after the first in each system, including sheets
        /// opened on overflow.
        /// </summary>
        private const string NEXT_TB_MATCH = "STB_ВК_Форма_3 А3А"; // 2-й лист: этот штамп
        private const string NEXT_TB_INSTANCE_ON_NAME = "Девятиграфка_Шапка";   // 2-й лист: включить этот параметр (экз.)
        /// <summary>
        /// Set to No on the second title block type once, before any sheet is created, so every
        /// continuation sheet shares it.
        /// </summary>
        private const string NEXT_TB_TYPE_OFF_NAME = "Основной штамп";   // Opt: выключить этот ПАРАМЕТР ТИПА (если нужно)

        // Системы и категории по ПОДСТРОКАМ в названии (порядок фиксирован)
        private static readonly string[] SYSTEMS = { "B1","T3,T4","B2","B1o","T3,T4o","K1","K2","K1o" };
        // 1 Трубопроводы, 2 Арматура, 3 Фитинги, 4 Оборудование, 5 Хомуты/опоры, 6 Изоляция/расходники, 7 Траверсы
        private static readonly Dictionary<int,string[]> KEYS = new Dictionary<int, string[]>
        {
            {1,new[]{"трубопровод","труб"}},
            {2,new[]{"армат"}},
            {3,new[]{"фитинг","фасон"}},
            {4,new[]{"оборуд"}},
            {5,new[]{"креплен","хомут","опор"}},
            {6,new[]{"изоляц","клей","лента","материал","окраск"}},
            {7,new[]{"траверс"}}
        };

        /// <summary>
        /// Only indexes 2 (top), 0 (left) and 4 (gap) feed the layout; they are converted to
        /// internal units in Execute.
        /// </summary>
        private static readonly double[] MARGINS_MM = { 10, 10, 10, 10, 6 }; // L, R, T, B, betweenVert
        //КОРРЕКТИРОВКА ПОЛОЖЕНИЯ ОТ ЦЕТРА ЛИСТА. ОТРИЦ - ВЛЕВО
        private static readonly double[] SHIFT_MM = { -202.1, 121.5 };

        /// <summary>
        /// Revit stores lengths in feet internally, so every mm constant passes through here before
        /// it is compared with sheet or bounding box sizes.
        /// </summary>
        private static double Mm(double v) => UnitUtils.ConvertToInternalUnits(v, UnitTypeId.Millimeters);

        // Приводим имя к нижнему регистру и меняем кириллические «похожие» буквы на латинские
        // (В→b, К→k, Т→t, О→o, С→c). Нужно, чтобы шаблон "B2" находил "В 2" и т.п.
        private static string NormalizeSys(string s)
        {
            // Null or empty names normalize to an empty string, which any name contains.
            if (string.IsNullOrEmpty(s)) return "";
            // Latin look-alikes are mapped as well, so a name typed in either script gives the
            // same result, for example "К1о" and "K1o" both become "k1o".
            var map = new Dictionary<char, char>
            {
                {'В','b'}, {'в','b'}, {'B','b'},
                {'К','k'}, {'к','k'}, {'K','k'},
                {'Т','t'}, {'т','t'}, {'T','t'},
                {'О','o'}, {'о','o'}, {'O','o'},
                {'С','c'}, {'с','c'}, {'C','c'}
            };
            var ch = s.ToCharArray();
            for (int i = 0; i < ch.Length; i++)
                if (map.TryGetValue(ch[i], out var to)) ch[i] = to;
            // Lowercasing runs after the mapping, so letters outside the map are still compared
            // case-insensitively.
            return new string(ch).ToLowerInvariant();
        }

        /// <summary>
        /// Adds sheets for each system in SYSTEMS order; a system with no matching schedules
        /// creates no sheet.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            var doc   = uidoc.Document;

            try
            {
                // 1) Типы штампов
                var tbFirst = FindTitleBlockType(doc, FIRST_TB_MATCH);
                var tbNext  = FindTitleBlockType(doc, NEXT_TB_MATCH);
                // Both types must resolve; otherwise nothing is created and the command reports
                // Cancelled.
                if (tbFirst == null || tbNext == null)
                {
                    System.Windows.Forms.MessageBox.Show("Не найден подходящий тип штампа.\nПроверьте строки поиска.", "ZalnoFen");
                    return Result.Cancelled;
                }

                // «Основной штамп» выключим ПАРАМЕТРОМ ТИПА второго штампа
                using (var tx = new Transaction(doc,"ZalnoFen: подготовка типа штампа"))
                {
                    // This transaction runs before the group starts, so it is committed on its own
                    // and stays even if the later layout fails.
                    tx.Start();
                    SetTypeYesNo(tbNext, NEXT_TB_TYPE_OFF_NAME, false);
                    tx.Commit();
                }

                // 2) Все спецификации
                var allSchedules = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .Where(vs => !vs.IsTemplate && !vs.Definition.IsKeySchedule)
                    .ToList();

                // 3) Занятые номера листов
                var usedNumbers = new HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                                                   .Cast<ViewSheet>()
                                                   .Select(s => s.SheetNumber ?? ""));

                // Groups the many small transactions below so they are assimilated into one undo
                // step at the end.
                using (var tg = new TransactionGroup(doc, "ZalnoFen: Спецификации → Листы"))
                {
                    tg.Start();

                    foreach (var sys in SYSTEMS)
                    {
                        var byCategory = PickForSystem(allSchedules, sys);
                        // Skips systems whose seven category lists are all empty, so no empty
                        // first sheet is made.
                        if (byCategory.Values.All(lst => lst.Count == 0))
                            continue; // нет таблиц по этой системе

                        // Первый лист — первый тип штампа
                        var sheet = CreateSheet(doc, tbFirst.Id, NextNum(usedNumbers), SHEET_NAME);

                        // На первом листе выключаем «Девятиграфка» экземплярным параметром штампа
                        var tbInst = GetTitleBlockInstanceOnSheet(doc, sheet);
                        // На первом листе выставляем маркеры «Да»
                        SetSheetMarks(doc, sheet, tbInst, FIRST_TB_PARAM_OFF_NAME, false);

                        // геометрия/поля
                        var (sheetW, sheetH) = GetPaperSize(doc, sheet);
                        // Only left, top and the vertical gap are used below; right and bottom
                        // take no part in placement.
                        double l = Mm(MARGINS_MM[0]), r = Mm(MARGINS_MM[1]), t = Mm(MARGINS_MM[2]), b = Mm(MARGINS_MM[3]), betweenVert = Mm(MARGINS_MM[4]);
                        double shiftX = Mm(SHIFT_MM[0]), shiftY = Mm(SHIFT_MM[1]);

                        // Coordinates are taken relative to the sheet centre: for a 420 mm wide
                        // sheet, xLeft is -210 + 10 - 202.1 = -402.1 mm.
                        double xLeft = -sheetW / 2.0 + l + shiftX;
                        double yTopStart = sheetH / 2.0 - t + shiftY;

                        // Height budget for the current sheet; it shrinks as schedules are stacked
                        // and is reset when a new sheet opens.
                        double remain = Mm(H_FIRST_MM);
                        double yTop = yTopStart;

                        // фиксированный порядок категорий
                        for (int pos = 1; pos <= 7; pos++)
                        {
                            // Categories are visited 1 to 7, and within each category schedules
                            // follow the name order set by PickForSystem.
                            foreach (var vs in byCategory[pos])
                            {
                                // A schedule whose trial insert yields no bounding box is skipped
                                // and nothing stays on the sheet.
                                if (!TryInsert(doc, sheet, vs, xLeft, yTop, out var ssi, out var height))
                                    continue;

                                // не влезло на лист — удалить и открыть лист 2 с ДЕФОЛТНЫМИ «Да»
                                if (height > remain + Mm(0.5))
                                {
                                    using (var tx = new Transaction(doc, "ZalnoFen: удалить пробную вставку"))
                                    {
                                        tx.Start();
                                        doc.Delete(ssi.Id);
                                        tx.Commit();
                                    }

                                    // Overflow example: with 65 mm left, a 70 mm schedule exceeds
                                    // 65.5 mm, so its trial instance is deleted and it is retried
                                    // at the top of a fresh sheet.
                                    sheet = CreateSheet(doc, tbNext.Id, NextNum(usedNumbers), SHEET_NAME);
                                    tbInst = GetTitleBlockInstanceOnSheet(doc, sheet);

                                    // Задаёт значения по УМОЛЧАНИЮ для новых листов
                                    SetSheetMarks(doc, sheet, tbInst, NEXT_TB_INSTANCE_ON_NAME, true);

                                    (sheetW, sheetH) = GetPaperSize(doc, sheet);

                                    // Layout is recomputed from the new sheet's paper size, since
                                    // the next title block type may have a different format.
                                    xLeft = -sheetW / 2.0 + l + shiftX;
                                    remain = Mm(H_NEXT_MM);
                                    yTop = sheetH / 2.0 - t + shiftY;

                                    // The retry is not checked against the 231 mm budget; the
                                    // schedule is kept on the new sheet at whatever height it has.
                                    if (!TryInsert(doc, sheet, vs, xLeft, yTop, out ssi, out height))
                                        continue; // не влазит даже на пустом
                                }

                                // The trial insert used the top-left as the insertion point, but
                                // the instance's box may not start there, so it is aligned
                                // explicitly.
                                using (var tx = new Transaction(doc, "ZalnoFen: позиционирование спецификации"))
                                {
                                    tx.Start();
                                    MoveTopLeftTo(doc, ssi, sheet, xLeft, yTop);
                                    tx.Commit();
                                }

                                // Example: from 191 mm, a 120 mm schedule plus the 6 mm gap leaves
                                // 65 mm, and the next schedule starts 126 mm lower.
                                remain -= (height + betweenVert);
                                yTop   -= (height + betweenVert);

                                // When less than 1 mm remains, the next sheet is opened now, even
                                // if no schedule is left to go on it.
                                if (remain <= Mm(1))
                                {
                                    sheet = CreateSheet(doc, tbNext.Id, NextNum(usedNumbers), SHEET_NAME);
                                    tbInst = GetTitleBlockInstanceOnSheet(doc, sheet);
                                    SetSheetMarks(doc, sheet, tbInst, NEXT_TB_INSTANCE_ON_NAME, true);

                                    (sheetW, sheetH) = GetPaperSize(doc, sheet);

                                    xLeft = -sheetW / 2.0 + l + shiftX;
                                    remain = Mm(H_NEXT_MM);
                                    yTop = sheetH / 2.0 - t + shiftY;
                                }
                            }
                        }
                    }

                    // Merges all inner transactions into one entry in the undo history.
                    tg.Assimilate();
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Returning Failed with the message lets Revit show the exception text to the
                // user.
                message = ex.ToString();
                return Result.Failed;
            }
        }

        // --- Титульный блок ---
        private static ElementType FindTitleBlockType(Document doc, string match)
        {
            // A null match becomes an empty needle, which every type name contains, so the first
            // title block type found is returned.
            var needle = (match ?? "").ToLowerInvariant();

            var types = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<ElementType>()
                .ToList();

            foreach (var t in types)
            {
                // The family name is checked first; if it misses, type name and datum text are
                // joined with a space and searched together.
                var fam = t.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)?.AsString() ?? "";
                if (fam.ToLowerInvariant().Contains(needle)) return t;

                var a = t.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                var b = t.get_Parameter(BuiltInParameter.DATUM_TEXT)?.AsString() ?? "";
                if ((a + " " + b).ToLowerInvariant().Contains(needle)) return t;
            }
            // Null tells Execute that no type matched.
            return null;
        }

        /// <summary>
        /// Each sheet is created and numbered in its own committed transaction, so later
        /// transactions can find its title block instance.
        /// </summary>
        private static ViewSheet CreateSheet(Document doc, ElementId tbTypeId, string number, string name)
        {
            using (var tx = new Transaction(doc, "Создать лист"))
            {
                tx.Start();
                var sheet = ViewSheet.Create(doc, tbTypeId);
                sheet.SheetNumber = number;
                sheet.Name = name; // имя внутри листа
                tx.Commit();
                return sheet;
            }
        }

        /// <summary>
        /// Returns the first title block instance owned by the sheet's view, or null if the sheet
        /// has none.
        /// </summary>
        private static FamilyInstance GetTitleBlockInstanceOnSheet(Document doc, ViewSheet sheet)
        {
            return new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType().Cast<FamilyInstance>().FirstOrDefault();
        }

        /// <summary>
        /// Width and height come from the title block's sheet size parameters; if reading them
        /// fails, the instance's bounding box on the sheet is used instead.
        /// </summary>
        private static (double w, double h) GetPaperSize(Document doc, ViewSheet sheet)
        {
            var tb = GetTitleBlockInstanceOnSheet(doc, sheet);
            if (tb != null)
            {
                var pw = tb.get_Parameter(BuiltInParameter.SHEET_WIDTH);
                var ph = tb.get_Parameter(BuiltInParameter.SHEET_HEIGHT);
                if (pw != null && ph != null)
                {
                    try { return (pw.AsDouble(), ph.AsDouble()); } catch {}
                }

                // The bounding box span is taken with Abs, so the order of Min and Max does not
                // matter.
                var bb = tb.get_BoundingBox(sheet);
                if (bb != null)
                    return (Math.Abs(bb.Max.X - bb.Min.X), Math.Abs(bb.Max.Y - bb.Min.Y));
            }
            // Фоллбэк — А3 альбом
            return (Mm(420), Mm(297));
        }

        // --- Выбор спецификаций для системы по ПОДСТРОКЕ в имени (с нормализацией System) ---
        private static Dictionary<int, List<ViewSchedule>> PickForSystem(List<ViewSchedule> all, string sysCode)
        {
            // All seven category slots are filled beforehand, so Execute can index byCategory[pos]
            // without checking for missing keys.
            var res = new Dictionary<int, List<ViewSchedule>>();
            for (int i=1;i<=7;i++) res[i] = new List<ViewSchedule>();

            var sysNorm = NormalizeSys(sysCode);

            foreach (var v in all)
            {
                var rawName = v.Name ?? "";
                var nameNorm = NormalizeSys(rawName);
                // Names containing the system code followed by "o" are skipped, so the "B1" pass
                // leaves "В1о ..." schedules to the "B1o" pass.
                if (!nameNorm.Contains(sysNorm) || nameNorm.Contains(sysNorm + "o")) continue;

                // Category keys are matched against the raw lowercased name, not the normalized
                // one, because the normalized form would turn Cyrillic letters in keys like
                // "траверс" into Latin ones.
                var low = rawName.ToLowerInvariant();
                for (int pos=1; pos<=7; pos++)
                {
                    // The first matching position wins, so a name holding both "труб" and "изоляц"
                    // goes to category 1; names matching no key are left out.
                    if (KEYS[pos].Any(k => low.Contains(k)))
                    {
                        res[pos].Add(v);
                        break;
                    }
                }
            }

            // Names are sorted case-insensitively under the current culture to fix the order
            // within each category.
            for (int i=1;i<=7;i++)
                res[i] = res[i].OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

            return res;
        }

        // --- Вставка спецификации ---
        private static bool TryInsert(Document doc, ViewSheet sheet, ViewSchedule vs, double leftX, double topY,
                                      out ScheduleSheetInstance ssi, out double height)
        {
            // The trial instance is committed so the caller can measure and then move or delete it
            // in later transactions.
            using (var tx = new Transaction(doc, "ZalnoFen: вставка спецификации (проба)"))
            {
                tx.Start();
                ssi = ScheduleSheetInstance.Create(doc, sheet.Id, vs.Id, new XYZ(leftX, topY, 0));
                // Regeneration is needed before get_BoundingBox returns the new instance's real
                // extents.
                doc.Regenerate();

                var bb = ssi.get_BoundingBox(sheet);
                if (bb == null)
                {
                    height = 0;
                    // Deleting the instance and committing leaves the sheet without it while still
                    // ending the transaction normally.
                    doc.Delete(ssi.Id); // откатываем пробу не отменяя транзакцию
                    tx.Commit();
                    return false;
                }
                height = Math.Abs(bb.Max.Y - bb.Min.Y);

                tx.Commit(); // оставляем созданный экземпляр
            }
            return true;
        }

        /// <summary>
        /// Must be called inside an open transaction; it does nothing if the instance has no
        /// bounding box.
        /// </summary>
        private static void MoveTopLeftTo(Document doc, ScheduleSheetInstance ssi, ViewSheet sheet, double xLeft, double yTop)
        {
            var bb = ssi.get_BoundingBox(sheet);
            if (bb == null) return;
            // The target is matched against the box's leftmost X and topmost Y, whichever corner
            // holds them.
            var dx = xLeft - Math.Min(bb.Min.X, bb.Max.X);
            var dy = yTop  - Math.Max(bb.Min.Y, bb.Max.Y);
            // Moves smaller than 1e-6 feet are skipped as already aligned.
            if (Math.Abs(dx) > 1e-6 || Math.Abs(dy) > 1e-6)
                ElementTransformUtils.MoveElement(doc, ssi.Id, new XYZ(dx, dy, 0));
        }

        // ========== УТИЛИТЫ ПАРАМЕТРОВ ==========

        // Маркеры листа/штампа (Да/Нет + «Раздел проекта»): параметры меняются только в транзакции
        private static void SetSheetMarks(Document doc, ViewSheet sheet, FamilyInstance tbInst, string yesNoName, bool yesNo)
        {
            // All three marks go into one transaction per sheet, so they are applied together.
            using (var tx = new Transaction(doc, "ZalnoFen: параметры листа"))
            {
                tx.Start();
                // The first sheet passes false here and continuation sheets pass true, each with
                // its own parameter name.
                SetInstanceYesNo(tbInst, yesNoName, yesNo);
                SetTextParamOnSheetOrTB(sheet, tbInst, SHEET_SECTION_PARAM_NAME, SHEET_SECTION_VALUE);
                SetTextParamOnSheetOrTB(sheet, tbInst, STAMP_PARAM_NAME, STAMP_PARAM_VALUE);
                tx.Commit();
            }
        }

        // Только YES/NO
        private static void SetInstanceYesNo(Element elem, string name, bool val)
        {
            // A missing title block, a missing or read-only parameter, or a failing Set are all
            // ignored without any report.
            if (elem == null || string.IsNullOrEmpty(name)) return;
            var p = elem.LookupParameter(name);
            if (p != null && !p.IsReadOnly)
            { try { p.Set(val ? 1 : 0); } catch { } }
        }

        /// <summary>
        /// Same rules as SetInstanceYesNo, but applied to the type, so the value is shared by every
        /// sheet using that type.
        /// </summary>
        private static void SetTypeYesNo(ElementType sym, string name, bool val)
        {
            if (sym == null || string.IsNullOrEmpty(name)) return;
            var p = sym.LookupParameter(name);
            if (p != null && !p.IsReadOnly)
            { try { p.Set(val ? 1 : 0); } catch { } }
        }

        // Пытаемся поставить ТЕКСТ: сперва в экземпляр листа, иначе — в штамп
        private static void SetTextParamOnSheetOrTB(ViewSheet sheet, FamilyInstance tbInst, string paramName, string textValue)
        {
            // The sheet's own parameter is tried first; the title block is only used if the sheet
            // has no writable parameter of that name or setting it throws.
            if (string.IsNullOrEmpty(paramName)) return;

            // 1) Экземпляр листа
            var pSheet = sheet.LookupParameter(paramName);
            if (pSheet != null && !pSheet.IsReadOnly)
            {
                try
                {
                    // A text parameter receives the value, while an integer parameter is treated
                    // as yes/no and set to 1 instead of the text.
                    if (pSheet.StorageType == StorageType.String)      { pSheet.Set(textValue); return; }
                    if (pSheet.StorageType == StorageType.Integer)     { pSheet.Set(1); return; } // YesNo на листе
                    // на всякий
                    pSheet.Set(textValue);
                    return;
                }
                catch { /* пробуем на штампе */ }
            }

            // 2) Экземпляр штампа
            if (tbInst != null)
            {
                // The title block is tried with the same rules; a failure here is ignored and
                // nothing is set.
                var pTB = tbInst.LookupParameter(paramName);
                if (pTB != null && !pTB.IsReadOnly)
                {
                    try
                    {
                        if (pTB.StorageType == StorageType.String) { pTB.Set(textValue); return; }
                        if (pTB.StorageType == StorageType.Integer){ pTB.Set(1); return; }
                        pTB.Set(textValue);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns the smallest positive integer not yet used as a sheet number, compared as an
        /// invariant-culture string.
        /// </summary>
        private static string NextNum(HashSet<string> used)
        {
            int n = 1;
            // Example: with "1", "2" and "4" taken this returns "3", and the next call returns
            // "5".
            while (used.Contains(n.ToString(CultureInfo.InvariantCulture)))
                n++;

            string s = n.ToString(CultureInfo.InvariantCulture);
            // Recording the number at once keeps the sheets created in one run from getting
            // duplicate numbers.
            used.Add(s);
            return s;
        }
    }
}
