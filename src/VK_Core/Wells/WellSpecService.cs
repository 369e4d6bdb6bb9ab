/*
 * Builds the precast schedule of wells from point-placed family instances. Each instance is named
 * by VK_JBI_Code or its type name and kept only if it is a known precast element, a lid or a
 * ladder. Parts are grouped into stacks around the nearest bottom slab (ПН) in plan, then each
 * stack's parameters are read into one Row. Every value is taken from the first element in the
 * stack that has it filled, with VK_* names preferred over the older names. Names are compared
 * through SymbolSearch.Key, so spelling variants and Latin look-alike letters match. Nothing is
 * written to the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace VK_Core.Wells
{
    /// <summary>Данные ведомости ЖБИ колодцев: одна строка на колодец документа.</summary>
    public static class WellSpecService
    {
        // Типы элементов колодца в порядке стопки — как их называют команды колодцев (люки любого типа — «Люк»)
        private static readonly string[] ElementTypes =
        {
            "ПН10", "ПН15", "ПН20",
            "КС20.9", "КС20.6", "КС15.9", "КС15.6", "КС10.9", "КС10.6",
            "ПП10", "ПП15", "ПП20", "ПП 15-1", "ПП 20-1",
            "КС10.3", "КС7.9", "КС7.3", "ПО", "КО", "Люк"
        };

        /// <summary>Заголовки колонок ЖБИ после первых девяти: типы элементов (и «Люк»), затем «Тип люка», «Стремянка», «Гидроизоляция».</summary>
        public static readonly string[] Columns =
            ElementTypes.Concat(new[] { "Тип люка", "Стремянка", "Гидроизоляция" }).ToArray();

        /// <summary>Строка ведомости (высоты — в мм, объём — в м³).</summary>
        public class Row
        {
            public string WellNo { get; set; }
            public string WellMarkByCond { get; set; }
            /// <summary>
            /// Filled from VK_WellMark, else copied from WellMarkByCond.
            /// </summary>
            public string WellMark { get; set; }
            public int? HtotalMM { get; set; }
            public int? Dmm { get; set; }
            public int? HtrayMM { get; set; }
            public int? HworkMM { get; set; }
            public int? HneckMM { get; set; }
            /// <summary>
            /// Converted from internal units to cubic metres.
            /// </summary>
            public double? VconcreteM3 { get; set; }
            public string ManholeType { get; set; }
            public string LadderMark { get; set; }
            public string Waterproofing { get; set; }
            /// <summary>Тип элемента → количество в колодце.</summary>
            public Dictionary<string, int> Counts { get; } = new Dictionary<string, int>();
        }

        /// <summary>
        /// One recognised instance: its element, the canonical or lid/ladder name, and its
        /// insertion point in internal units.
        /// </summary>
        private class Part
        {
            public Element Elem;
            public string Name;   // тип ЖБИ (как в ElementTypes), люка или стремянки
            public XYZ Pt;
        }

        /// <summary>
        /// Колодцы документа: каждая ПН со стопкой элементов над ней (горловина может быть смещена
        /// от оси — элемент относится к ближайшей ПН в плане). Значения VK_*, где заданы, иначе —
        /// то, что записали команды колодцев на ПН; диаметр — по типу ПН, счёт — по типам элементов.
        /// </summary>
        public static List<Row> Collect(Document doc)
        {
            var parts = new List<Part>();
            foreach (FamilyInstance fi in new FilteredElementCollector(doc)
                         .OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType().Cast<FamilyInstance>())
            {
                if (!(fi.Location is LocationPoint lp)) continue;
                // E.g. a Latin-lettered type "KC 10-9" without a code gives the key "КС 10 9",
                // which matches "КС10.9", so the part is stored under that canonical name.
                string name = Text(new Element[] { fi }, "VK_JBI_Code") ?? fi.Symbol?.Name ?? "";
                // Lids are not matched against the list so they keep their full name, from which
                // the lid type is read later.
                string known = IsLid(name) ? null : ElementTypes.FirstOrDefault(t => SymbolSearch.Key(t) == SymbolSearch.Key(name));
                if (known == null && !IsLid(name) && !IsLadder(name)) continue;
                parts.Add(new Part { Elem = fi, Name = known ?? name.Trim(), Pt = lp.Point });
            }

            // Stacks, and therefore rows and fallback well numbers, follow plan order: by X, then
            // by Y.
            var bottoms = parts.Where(p => p.Name.StartsWith("ПН"))
                .OrderBy(p => p.Pt.X).ThenBy(p => p.Pt.Y).ToList();
            // The bottom slab is always at index 0 of its stack, which DiaOf(stack[0].Name) below
            // relies on.
            var stacks = bottoms.Select(b => new List<Part> { b }).ToList();
            foreach (var p in parts.Where(p => !p.Name.StartsWith("ПН")))
            {
                // With no bottom slabs best stays -1 and the part is dropped.
                int best = -1;
                double bestDist = double.MaxValue;
                for (int i = 0; i < bottoms.Count; i++)
                {
                    // Plan distance only; height is ignored, so elements at any level above the
                    // slab can join its stack.
                    double d = Math.Sqrt(Math.Pow(p.Pt.X - bottoms[i].Pt.X, 2) + Math.Pow(p.Pt.Y - bottoms[i].Pt.Y, 2));
                    // Strict less-than keeps the earlier slab in plan order on ties. Parts farther
                    // than the slab's diameter (2000 mm when its type is not in SETS) join no
                    // stack.
                    if (d < bestDist) { bestDist = d; best = i; }
                }
                // не дальше диаметра колодца от оси ПН
                if (best >= 0 && bestDist <= FromMm(DiaOf(bottoms[best].Name) ?? 2000)) stacks[best].Add(p);
            }

            var rows = new List<Row>();
            foreach (var stack in stacks)
            {
                var els = stack.Select(p => p.Elem).ToList();
                // WellNo falls back to the 1-based position among rows, e.g. "3" for the third
                // stack.
                var row = new Row
                {
                    WellNo = Text(els, "VK_WellNo") ?? Text(els, "ADSK_Позиция_Комплект") ?? (rows.Count + 1).ToString(),
                    WellMarkByCond = Text(els, "VK_WellMarkByCond") ?? Text(els, "Марка колодца"),
                    HtotalMM = Mm(els, "VK_Htotal") ?? Mm(els, "Полная глубина колодца по профилю"),
                    Dmm = Mm(els, "VK_D") ?? DiaOf(stack[0].Name),
                    HtrayMM = Mm(els, "VK_Htray") ?? Mm(els, "Глубина лотка"),
                    // рабочая часть и горловина записаны командами числом мм
                    HworkMM = Mm(els, "VK_Hwork") ?? Raw(els, "Высота_рабочей_части"),
                    HneckMM = Mm(els, "VK_Hneck") ?? Raw(els, "Горловина"),
                    LadderMark = stack.FirstOrDefault(p => IsLadder(p.Name))?.Name,
                    Waterproofing = Text(els, "Гидроизоляция"),
                };
                // Set after the initializer because it falls back to WellMarkByCond.
                row.WellMark = Text(els, "VK_WellMark") ?? row.WellMarkByCond;
                // The raw value is read in internal units (cubic feet) and converted; an integer
                // value is converted the same way.
                double? vol = Num(els, "VK_Vconcrete");
                if (vol.HasValue) row.VconcreteM3 = UnitUtils.ConvertFromInternalUnits(vol.Value, UnitTypeId.CubicMeters);

                // «Люк Т» → «Т»
                string lid = stack.FirstOrDefault(p => IsLid(p.Name))?.Name;
                if (lid != null)
                {
                    // Drops the first three characters, "Люк": "Люк Т" gives "Т"; a bare "Люк"
                    // leaves nothing and the full name is kept.
                    string kind = lid.Trim().Substring(3).Trim();
                    row.ManholeType = kind.Length > 0 ? kind : lid.Trim();
                }

                // Ladders are not counted; lids of any type count under "Люк", matching the last
                // type column. E.g. ПН15, КС15.9, КС15.9, Люк Т gives ПН15 = 1, КС15.9 = 2, Люк =
                // 1.
                foreach (var p in stack.Where(p => !IsLadder(p.Name)))
                {
                    string key = IsLid(p.Name) ? "Люк" : p.Name;
                    row.Counts[key] = row.Counts.TryGetValue(key, out int n) ? n + 1 : 1;
                }

                rows.Add(row);
            }
            return rows;
        }

        #region Помощники
        /// <summary>
        /// Comparing keys accepts any case and Latin look-alikes, e.g. "люк т".
        /// </summary>
        private static bool IsLid(string name) => SymbolSearch.Key(name).StartsWith("ЛЮК");

        /// <summary>
        /// Case-insensitive substring match, so "Стремянка С-1" counts as a ladder.
        /// </summary>
        private static bool IsLadder(string name) =>
            Regex.IsMatch(name ?? "", "СТРЕМЯН|ЛЕСТНИЦ", RegexOptions.IgnoreCase);

        // Диаметр колодца по типу плиты днища (ПН15 → 1500)
        private static int? DiaOf(string pnName)
        {
            // Returns the SETS key whose bottom slab type matches pnName; null if none matches.
            foreach (var kv in WaterWellSolver.SETS)
                if (SymbolSearch.Key(kv.Value.PN.Item1) == SymbolSearch.Key(pnName)) return kv.Key;
            return null;
        }

        private static double FromMm(int mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

        // Первый заданный параметр среди элементов колодца
        private static Parameter Find(IEnumerable<Element> els, string name) =>
            els.Select(e => e.LookupParameter(name)).FirstOrDefault(p => p != null && p.HasValue
                && (p.StorageType != StorageType.String || !string.IsNullOrWhiteSpace(p.AsString())));

        /// <summary>
        /// Strings are trimmed, integers printed as is, doubles printed raw with at most two
        /// decimals ("2" for 2.0, "1.5" for 1.5) without unit conversion; other storage types give
        /// null.
        /// </summary>
        private static string Text(IEnumerable<Element> els, string name)
        {
            var p = Find(els, name);
            if (p == null) return null;
            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString().Trim();
                case StorageType.Integer: return p.AsInteger().ToString();
                case StorageType.Double: return p.AsDouble().ToString("0.##", CultureInfo.InvariantCulture);
                default: return null;
            }
        }

        /// <summary>
        /// Raw number with no unit conversion; null for non-numeric parameters.
        /// </summary>
        private static double? Num(IEnumerable<Element> els, string name)
        {
            var p = Find(els, name);
            if (p == null) return null;
            if (p.StorageType == StorageType.Double) return p.AsDouble();
            if (p.StorageType == StorageType.Integer) return p.AsInteger();
            return null;
        }

        // Длина: число с плавающей точкой — во внутренних единицах (футы), целое — уже мм
        private static int? Mm(IEnumerable<Element> els, string name)
        {
            // E.g. a double of 4.921 ft becomes 1500 mm; an integer is taken as millimetres
            // already.
            var p = Find(els, name);
            if (p == null) return null;
            if (p.StorageType == StorageType.Double)
                return (int)Math.Round(UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters));
            if (p.StorageType == StorageType.Integer) return p.AsInteger();
            return null;
        }

        // Число как записано (мм)
        private static int? Raw(IEnumerable<Element> els, string name)
        {
            // The double is taken as millimetres already and rounded, e.g. 850.4 gives 850.
            double? v = Num(els, name);
            return v.HasValue ? (int)Math.Round(v.Value) : (int?)null;
        }
        #endregion
    }
}
