/*
 * Rebuilds a drafting-view table of precast concrete well data from rows gathered by
 * WellSpecService.Collect. WellSpecRefresher.Refresh opens one transaction, gets or creates the
 * named drafting view, gives it a sketch plane and deletes what is on it, then builds the column
 * list, draws the grid and header texts, and writes one text per cell. Every drawing helper reads
 * the view's sketch plane, so it must exist before any line or text is placed. SetupWellSpecCmd
 * holds helpers for creating shared-parameter definitions, binding them to categories and
 * detecting well-like categories, and WellSpecRefreshCmd runs the refresh from a command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using VK_Core.Wells;

namespace ZalnoFen
{
    // ---------- Ведомость "ЖБИ колодцы" : Drafting ----------
    public static class WellSpecRefresher
    {
        #region Константы размеров таблицы (мм)
        /// <summary>
        /// Widths pair by index with First9Headers, nine each; BuildColumns clamps the index, so
        /// extra headers would reuse the last width.
        /// </summary>
        static readonly int[] First9WidthsMM =
        {
            10, 15, 15, 15, 15, // Num, MarkByCond, MarkFinal, Htotal, D
            15, 15,             // Htray, Hwork
            15,                 // Hneck
            15                  // Concrete
        };

        // Заголовки для первых 9 колонок.
        static readonly string[] First9Headers = new string[]
        {
            "№ Колодца по плану","Марка колодца по результатам условий","Марка колодца",
            "Полная глубина колодца по профилю, мм","Диаметр колодца, мм",
            "Глубина лотка, мм","Высота рабочей части, Hr, мм","Высота горловины, Hg, мм",
            "Объём бетона на колодец, м³"
        };

        // Ширины с 10-й колонки (первая = 12 мм).
        static readonly int[] JbiWidthsMM =
        {
            12,12,15,15,15,15,15,15,15,15,
            12,
            12,
            24,
            8,8,8,8,8,8,8,8,8,8
        };

        /// <summary>
        /// Header band height; body rows sit below it.
        /// </summary>
        static readonly int HeaderHeightMM = 55;
        /// <summary>
        /// Each body row is 8 mm tall; FillValues centres text 4 mm below a row's top.
        /// </summary>
        static readonly int RowHeightMM = 8;
        /// <summary>
        /// At least 20 rows are drawn, so 3 data rows still give a 20-row grid with 17 empty rows.
        /// </summary>
        static readonly int RowsMin = 20;
        /// <summary>
        /// The table's top-left corner is (10 mm, -10 mm) and the table grows toward negative Y.
        /// </summary>
        static readonly int LeftMarginMM = 10;
        static readonly int TopMarginMM = 10;
        #endregion

        #region Публичный метод
        /// <summary>
        /// Rows are collected before the transaction; all view changes happen in one transaction,
        /// so an exception in any step leaves the model unchanged. The sketch plane must be set
        /// before DrawGrid and FillValues, which read its Z.
        /// </summary>
        public static void Refresh(UIDocument uidoc)
        {
            if (uidoc == null) throw new ArgumentNullException(nameof(uidoc));
            Document doc = uidoc.Document;

            var rows = WellSpecService.Collect(doc);

            using (Transaction t = new Transaction(doc, "VK: Пересобрать ведомость ЖБИ колодцев"))
            {
                t.Start();

                var dview = GetOrCreateDraftingView(doc, "Ведомость ЖБИ колодцев");
                EnsureSketchPlane(doc, dview);
                // Clearing the view first keeps repeated refreshes from stacking duplicate lines
                // and texts.
                DeleteAllOnView(doc, dview);

                var columns = BuildColumns();
                // Grid rows are max(RowsMin, data rows), so data beyond 20 rows extends the table.
                var bbox = DrawGrid(doc, dview, columns, Math.Max(RowsMin, rows.Count));
                FillValues(doc, dview, bbox, columns, rows);

                t.Commit();
            }
        }
        #endregion

        #region DraftingView helpers
        /// <summary>
        /// Matches only a non-template drafting view whose name is exactly equal; otherwise creates
        /// one from the first Drafting view family type and throws if there is none. Template
        /// detachment and scale 1 are applied to found views too; a failing scale assignment is
        /// ignored.
        /// </summary>
        private static ViewDrafting GetOrCreateDraftingView(Document doc, string name)
        {
            var vdraft = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewDrafting))
                .Cast<ViewDrafting>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == name);

            if (vdraft == null)
            {
                ViewFamilyType vft = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting)
                    ?? throw new InvalidOperationException("Не найден тип вида Drafting.");

                vdraft = ViewDrafting.Create(doc, vft.Id);
                vdraft.Name = name;
            }

            // Отвязать шаблон (иначе назначения игнорируются)
            vdraft.ViewTemplateId = ElementId.InvalidElementId;
            try { vdraft.Scale = 1; } catch { /* ок */ }

            return vdraft;
        }

        /// <summary>
        /// Creates a horizontal plane through the origin only when the view has no valid sketch
        /// plane.
        /// </summary>
        private static void EnsureSketchPlane(Document doc, View view)
        {
            if (view.SketchPlane != null && view.SketchPlane.IsValidObject) return;
            var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero);
            var sp = SketchPlane.Create(doc, plane);
            view.SketchPlane = sp;
        }

        private static void DeleteAllOnView(Document doc, View view)
        {
            var ids = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType().ToElementIds();
            if (ids.Count > 0) doc.Delete(ids);
        }
        #endregion

        #region Сетка/тексты
        /// <summary>
        /// Produces nine fixed columns followed by one per WellSpecService.Columns entry.
        /// JbiWidthsMM has 23 widths, so a 24th or later column gets the last width, 8 mm.
        /// </summary>
        private static List<(string Header, int WidthMM)> BuildColumns()
        {
            var cols = new List<(string, int)>();

            for (int i = 0; i < First9Headers.Length; i++)
                cols.Add((First9Headers[i], First9WidthsMM[Math.Min(i, First9WidthsMM.Length - 1)]));

            var headersAll = WellSpecService.Columns;
            for (int i = 0; i < headersAll.Length; i++)
                cols.Add((headersAll[i], JbiWidthsMM[Math.Min(i, JbiWidthsMM.Length - 1)]));

            return cols;
        }

        /// <summary>
        /// Coordinates are in internal units from Mm. The header band lies between p00 and h2L;
        /// body rows stack below h2L. Returns a box whose Min is the body's top-left corner and Max
        /// its bottom-right, so Min.Y is the larger Y; FillValues reads Min as the top-left.
        /// </summary>
        private static BoundingBoxXYZ DrawGrid(Document doc, View view,
            List<(string Header, int WidthMM)> columns, int rowsCount)
        {
            double z = view.SketchPlane.GetPlane().Origin.Z;

            double rowH = Mm(RowHeightMM);
            double hdrH = Mm(HeaderHeightMM);

            // Y is negative so the table lies below the origin.
            XYZ p00 = new XYZ(Mm(LeftMarginMM), -Mm(TopMarginMM), z);
            double totalW = columns.Sum(c => Mm(c.WidthMM));

            XYZ h1L = p00, h1R = p00 + new XYZ(totalW, 0, 0);
            XYZ h2L = p00 + new XYZ(0, -hdrH, 0), h2R = h2L + new XYZ(totalW, 0, 0);
            DrawLine(doc, view, h1L, h1R);
            DrawLine(doc, view, h2L, h2R);

            // Вертикали
            double cumulative = 0.0;
            for (int i = 0; i < columns.Count; i++)
            {
                XYZ top = p00 + new XYZ(cumulative, 0, 0);
                XYZ bot = h2L + new XYZ(cumulative, 0, 0);
                DrawLine(doc, view, top, bot);

                double w = Mm(columns[i].WidthMM);
                // Header text is centred horizontally in the column and vertically in the header
                // band.
                XYZ center = p00 + new XYZ(cumulative + w / 2.0, -hdrH / 2.0, 0);
                CreateHeaderText(doc, view, columns[i].Header,
                    new XYZ(center.X, center.Y, z));

                cumulative += w;
            }
            // Closes the header on the right after the last column.
            DrawLine(doc, view, p00 + new XYZ(cumulative, 0, 0), h2L + new XYZ(cumulative, 0, 0));

            // Горизонтали строк
            for (int r = 0; r <= rowsCount; r++)
            {
                // r runs 0..rowsCount, giving rowsCount+1 lines: 21 for 20 rows, from the body top
                // to its bottom.
                XYZ left = h2L + new XYZ(0, -rowH * r, 0);
                XYZ right = left + new XYZ(totalW, 0, 0);
                DrawLine(doc, view, left, right);
            }

            cumulative = 0.0;
            for (int i = 0; i < columns.Count; i++)
            {
                double w = Mm(columns[i].WidthMM);
                XYZ top = h2L + new XYZ(cumulative, 0, 0);
                XYZ bot = top + new XYZ(0, -rowH * rowsCount, 0);
                DrawLine(doc, view, top, bot);
                cumulative += w;
            }
            // Right border of the body, after the last column separator.
            DrawLine(doc, view, h2L + new XYZ(cumulative, 0, 0), h2L + new XYZ(cumulative, -rowH * rowsCount, 0));

            return new BoundingBoxXYZ { Min = h2L, Max = h2R + new XYZ(0, -rowH * rowsCount, 0) };
        }

        /// <summary>
        /// Texts are placed at cell centres, walking left to right with widths in the same order as
        /// BuildColumns. Row r's centre is rowH*r + rowH/2 below the body top: row 2 sits 20 mm
        /// down. Nulls become empty strings, which CreateHeaderText skips.
        /// </summary>
        private static void FillValues(Document doc, View view, BoundingBoxXYZ bbox,
            List<(string Header, int WidthMM)> columns, List<WellSpecService.Row> rows)
        {
            double z = view.SketchPlane.GetPlane().Origin.Z;
            double rowH = Mm(RowHeightMM);

            double yStart = bbox.Min.Y;
            double xStart = bbox.Min.X;

            var widthsFt = columns.Select(c => Mm(c.WidthMM)).ToArray();
            for (int r = 0; r < rows.Count; r++)
            {
                var rr = rows[r];
                var cv = new string[]
                {
                rr.WellNo, rr.WellMarkByCond, rr.WellMark,
                IntOrDash(rr.HtotalMM), IntOrDash(rr.Dmm), IntOrDash(rr.HtrayMM), IntOrDash(rr.HworkMM), IntOrDash(rr.HneckMM),
                rr.VconcreteM3 == null ? "—" : rr.VconcreteM3.Value.ToString("0.##", CultureInfo.InvariantCulture)
                };
                double xCursor = xStart;
                double y = yStart - rowH * r - rowH / 2.0;

                // --- 9 основных колонок ---
                for (int c = 0; c < First9Headers.Length; c++)
                {
                    double w = widthsFt[c];
                    double x = xCursor + w / 2.0;   // центр колонки

                    CreateBodyText(doc, view, cv[c] ?? "", new XYZ(x, y, z));
                    xCursor += w;
                }

                // --- справочные колонки (значение по заголовку) ---
                int offset = First9Headers.Length;
                // Values for these columns are chosen by header text, matched case-insensitively:
                // three special headers, and every other header is treated as a count.
                // widthsFt[offset + c] lines up because BuildColumns appended these headers in the
                // same order.
                for (int c = 0; c < WellSpecService.Columns.Length; c++)
                {
                    string header = WellSpecService.Columns[c];
                    string value;
                    if (string.Equals(header, "Тип люка", StringComparison.OrdinalIgnoreCase))
                        value = rr.ManholeType ?? "";
                    else if (string.Equals(header, "Стремянка", StringComparison.OrdinalIgnoreCase))
                        value = string.IsNullOrWhiteSpace(rr.LadderMark) ? "" : "+";
                    else if (string.Equals(header, "Гидроизоляция", StringComparison.OrdinalIgnoreCase))
                        value = string.IsNullOrWhiteSpace(rr.Waterproofing) ? "" : "+";
                    else
                        value = CountOrZero(rr, header);

                    double w = widthsFt[offset + c];
                    double x = xCursor + w / 2.0;

                    CreateBodyText(doc, view, value ?? "", new XYZ(x, y, z));
                    xCursor += w;
                }
            }
        }

        /// <summary>
        /// Both endpoints are flattened onto the sketch plane's Z before the detail line is created
        /// in the view.
        /// </summary>
        private static void DrawLine(Document doc, View view, XYZ a, XYZ b)
        {
            double z = view.SketchPlane.GetPlane().Origin.Z;
            var line = Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z));
            doc.Create.NewDetailCurve(view, line);
        }

        /// <summary>
        /// Looks up the first text type on every call and throws if the document has none. Centre
        /// and middle alignment make the point the visual centre of the cell. Returns null without
        /// creating anything for empty text.
        /// </summary>
        private static TextNote CreateHeaderText(Document doc, View view, string text, XYZ center)
        {
            if (string.IsNullOrEmpty(text)) return null; // пустая ячейка: TextNote.Create не принимает пустой текст
            var type = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault()
                      ?? throw new InvalidOperationException("Нет типов текста (TextNoteType).");
            var opts = new TextNoteOptions(type.Id)
            {
                HorizontalAlignment = HorizontalTextAlignment.Center,
                VerticalAlignment = VerticalTextAlignment.Middle
            };
            return TextNote.Create(doc, view.Id, center, text, opts);
        }

        /// <summary>
        /// Body cells use the same text type and alignment as headers.
        /// </summary>
        private static TextNote CreateBodyText(Document doc, View view, string text, XYZ center) =>
            CreateHeaderText(doc, view, text, center);

        private static string IntOrDash(int? v) => v.HasValue ? v.Value.ToString() : "—";

        /// <summary>
        /// Sums every count whose normalized key equals the normalized header, so several keys can
        /// add into one cell. For example, header "A 1.5" and key "a1_5" both normalize to "A1-5".
        /// No match gives "0".
        /// </summary>
        private static string CountOrZero(WellSpecService.Row r, string header)
        {
            string key = Normalize(header);
            int sum = 0;
            foreach (var kv in r.Counts)
                if (Normalize(kv.Key).Equals(key, StringComparison.OrdinalIgnoreCase))
                    sum += kv.Value;
            return sum == 0 ? "0" : sum.ToString();
        }

        /// <summary>
        /// Null becomes empty; a dot between two digits, an em dash and underscores become hyphens;
        /// spaces are removed and the result is upper-cased invariantly.
        /// </summary>
        private static string Normalize(string s) =>
            Regex
                .Replace(s ?? "", @"(?<=\d)\.(?=\d)", "-")
                .Replace("—", "-").Replace("_", "-").Replace(" ", "").ToUpperInvariant();

        /// <summary>
        /// Converts millimetres to internal length units, which are feet: 10 mm is about 0.0328.
        /// </summary>
        private static double Mm(int mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        #endregion
    }
    #region ===== Добавление параметров проекта (без вкладок/панелей) =====
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class SetupWellSpecCmd : IExternalCommand
    {
        /// <summary>
        /// Parameter names grouped by kind: text values, lengths, and one volume.
        /// </summary>
        static readonly string[] TextParams = { "VK_WellNo", "VK_WellMark", "VK_WellMarkByCond", "VK_JBI_Code" };
        static readonly string[] LengthParams = { "VK_Htotal", "VK_D", "VK_Htray", "VK_Hwork", "VK_Hneck" };
        const string VolumeParam = "VK_Vconcrete";

        #region Execute — создание/привязка ProjectParameters
        /// <summary>
        /// Reports Succeeded whenever Run returns; an exception from Run propagates out of Execute.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Run(data.Application.ActiveUIDocument);
            return Result.Succeeded;
        }

        // Только модельные категории, допускающие привязку параметров
        static bool IsBindableCategory(Category cat)
        {
            if (cat == null) return false;
            if (cat.CategoryType != CategoryType.Model) return false;
            if (!cat.AllowsBoundParameters) return false;

            // Id.Value is a long; the cast lets it be compared with the four excluded categories,
            // and any id matching none of them passes.
            var bic = (BuiltInCategory)cat.Id.Value;
            if (bic == BuiltInCategory.OST_ScheduleGraphics
                || bic == BuiltInCategory.OST_ProjectInformation
                || bic == BuiltInCategory.OST_Views
                || bic == BuiltInCategory.OST_Sheets)
                return false;

            return true;
        }

        // Вспомогательные
        static ExternalDefinition Ext(string name, ForgeTypeId spec, ref BindingCtx c)
        {
            // Reuses a definition of that name already in the group; otherwise creates a visible
            // one with the given spec. Only the group from the context is used.
            var found = c.group.Definitions[name] as ExternalDefinition;
            if (found != null) return found;

            var opts = new ExternalDefinitionCreationOptions(name, spec) { Visible = true };
            return c.group.Definitions.Create(opts) as ExternalDefinition;
        }

        // Привязка к категориям (Instance). Возвращает true при вставке/повторной вставке.
        static bool Bind(Definition def, ForgeTypeId groupId, ref AppCtx a, ref BindingCtx c)
        {
            // A new instance binding over c.catSet is built each call; if the definition is
            // already mapped, ReInsert replaces its categories rather than adding to them.
            var binding = a.app.Create.NewInstanceBinding(c.catSet);
            return c.map.Contains(def)
                ? c.map.ReInsert(def, binding, groupId)
                : c.map.Insert(def, binding, groupId);
        }

        // авто-детект категорий колодцев по ключевым признакам
        static HashSet<BuiltInCategory> DetectWellCategories(Document doc)
        {
            // Scans every non-type element. An element's category is collected if its name, or for
            // family instances its symbol name or family name, matches mark prefixes followed by
            // digits or certain word stems, or if it already carries VK_WellNo or VK_JBI_Code.
            var set = new HashSet<BuiltInCategory>();
            var rx = new Regex(@"(КС[-\.\s]?\d+|\bПН[-\s]?\d+|\bПП[-\s]?\d+|КО[-\s]?\d+|КОЛОД|ЛЮК|СТРЕМЯН|ЛЕСТНИЦ)",
                               RegexOptions.IgnoreCase);

            foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                var inst = e as FamilyInstance;
                var text = e.Name ?? "";
                var fam = inst != null ? inst.Symbol.Name : "";
                var type = inst != null ? inst.Symbol.FamilyName : "";

                bool looks = rx.IsMatch(text) || rx.IsMatch(fam) || rx.IsMatch(type);

                // элементы, где уже есть наши параметры (VK_WellNo ИЛИ VK_JBI_Code)
                bool hasOurParams = e.LookupParameter("VK_WellNo") != null
                                 || e.LookupParameter("VK_JBI_Code") != null;

                if (looks || hasOurParams)
                {
                    var cat = e.Category;
                    if (cat == null) continue;
                    // The value is cast to int because Enum.IsDefined throws when the value's type
                    // differs from the enum's underlying type; ids outside the enum are skipped.
                    var bic = cat.Id.Value;                 // OST_* как long
                    if (Enum.IsDefined(typeof(BuiltInCategory), (int)bic))
                        set.Add((BuiltInCategory)bic);
                }
            }
            return set;
        }

        /// <summary>
        /// Same lookup, creation, template detachment and scale setting as GetOrCreateDraftingView,
        /// plus a sketch plane, without clearing the view's contents.
        /// </summary>
        static void EnsureDraftingView(Document doc, string name)
        {
            ViewDrafting dr = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == name);

            if (dr == null)
            {
                ViewFamilyType vft = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting)
                    ?? throw new InvalidOperationException("Не найден тип вида Drafting.");

                dr = ViewDrafting.Create(doc, vft.Id);
                dr.Name = name;
            }

            // ОТВЯЗАТЬ шаблон, иначе назначения скрытия игнорируются
            dr.ViewTemplateId = ElementId.InvalidElementId;
            try { dr.Scale = 1; } catch { /* ок */ }

            if (dr.SketchPlane == null || !dr.SketchPlane.IsValidObject)
            {
                var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero);
                var sp = SketchPlane.Create(doc, plane);
                dr.SketchPlane = sp;
            }
        }
        #endregion

        #region Контексты вспомогательных методов

        /// <summary>
        /// Carries the application by ref into Bind, which uses it to create instance bindings.
        /// </summary>
        struct AppCtx
        {
            public Autodesk.Revit.ApplicationServices.Application app;
        }

        /// <summary>
        /// Ext reads group; Bind reads catSet and map.
        /// </summary>
        struct BindingCtx
        {
            public DefinitionGroup group;
            public CategorySet catSet;
            public BindingMap map;

        }
        #endregion
    }
    #endregion
    #region ===== Команда пересборки =====
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class WellSpecRefreshCmd : IExternalCommand
    {
        /// <summary>
        /// Refresh throws ArgumentNullException when there is no active document, and that
        /// exception propagates out of Execute.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            WellSpecRefresher.Refresh(data.Application.ActiveUIDocument);
            return Result.Succeeded;
        }
    }
    #endregion
}
