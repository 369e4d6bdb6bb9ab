using System;
using System.Collections.Generic;
using System.Linq;

namespace VK_Core.Wells
{
    /// <summary>Подбор колодца: тип элемента → количество, диаметр, горловина.</summary>
    public class WellResult
    {
        /// <summary>Текст ошибки; пусто, если колодец подобран.</summary>
        public string Error;
        /// <summary>Тип элемента → количество (люк — под именем, выбранным в строке).</summary>
        public Dictionary<string, int> Elems = new Dictionary<string, int>();
        /// <summary>
        /// Well diameter in mm. Once Pick succeeds it is always a key of SETS, WORK_RINGS and
        /// MAX_DN (1000, 1500 or 2000).
        /// </summary>
        public int MhDia;
        /// <summary>Горловина 1000 (только для колодцев 1500 и 2000).</summary>
        public bool Neck1000;
        /// <summary>
        /// Pipe DN exactly as passed to SolveOne. It is kept even when no well is selected.
        /// </summary>
        public int Dn;
    }

    /// <summary>Плиты колодца одного диаметра: (тип, высота мм).</summary>
    public class WellSet
    {
        /// <summary>Плита днища.</summary>
        public Tuple<string, int> PN;
        /// <summary>Плита перекрытия под горловину 700.</summary>
        public Tuple<string, int> PP;
    }

    /// <summary>
    /// Колодцы водопровода из сборных ЖБИ (ГОСТ 8020, серия 3.900.1-14): снизу вверх —
    /// плита днища ПН, рабочие кольца, плита перекрытия ПП, кольца горловины, опорное кольцо КО, люк.
    /// </summary>
    public static class WaterWellSolver
    {
        /// <summary>Высота элемента, мм.</summary>
        public static readonly Dictionary<string, int> ELEMENT_H_MM = new Dictionary<string, int>
        {
            // плиты днища
            { "ПН10", 100 }, { "ПН15", 120 }, { "ПН20", 200 },
            // кольца стеновые: рабочая часть и горловина
            { "КС10.9", 890 }, { "КС10.6", 590 }, { "КС10.3", 290 },
            { "КС15.9", 890 }, { "КС15.6", 590 },
            { "КС20.9", 890 }, { "КС20.6", 590 },
            { "КС7.9", 890 }, { "КС7.3", 290 },
            // плиты перекрытия: под горловину 700 и ("-1") под горловину 1000
            { "ПП10", 150 }, { "ПП15", 150 }, { "ПП20", 160 },
            { "ПП 15-1", 150 }, { "ПП 20-1", 160 },
            // опорная плита, закрывающая горловину 1000 (как ПП10); опорное кольцо КО-6
            { "ПО", 150 }, { "КО", 70 },
            // люки (ГОСТ 3634): Т — тяжёлый, Л — лёгкий, ПТМ — полимерный тяжёлый
            { "Люк", 120 }, { "Люк Т", 120 }, { "Люк Л", 80 }, { "Люк ПТМ", 120 }
        };

        /// <summary>
        /// Set reads ELEMENT_H_MM, so that table must stay declared above this one. Static
        /// initializers run in text order, and a table declared later would still be null here.
        /// </summary>
        public static readonly Dictionary<int, WellSet> SETS = new Dictionary<int, WellSet>
        {
            { 1000, Set("ПН10", "ПП10") },
            { 1500, Set("ПН15", "ПП15") },
            { 2000, Set("ПН20", "ПП20") }
        };

        // Рабочие кольца колодца (0.9 и 0.6) и плита "-1" под горловину 1000
        private static readonly Dictionary<int, string[]> WORK_RINGS = new Dictionary<int, string[]>
        {
            { 1000, new[] { "КС10.9", "КС10.6" } },
            { 1500, new[] { "КС15.9", "КС15.6" } },
            { 2000, new[] { "КС20.9", "КС20.6" } }
        };
        /// <summary>
        /// There is no entry for 1000, so Pick clears Neck1000 for a 1000 well.
        /// </summary>
        private static readonly Dictionary<int, string> PP_NECK1000 = new Dictionary<int, string>
        {
            { 1500, "ПП 15-1" }, { 2000, "ПП 20-1" }
        };

        // Наибольший DN трубы (наружный диаметр ПЭ), для которого годится колодец:
        // Ø1000 — до Ду150 (160), Ø1500 — до Ду300 (315), Ø2000 — до Ду500 (500)
        private static readonly Dictionary<int, int> MAX_DN = new Dictionary<int, int>
        {
            { 1000, 160 }, { 1500, 315 }, { 2000, 500 }
        };

        // Допуск подбора: сумма высот элементов может отличаться от заданной глубины не более
        // чем на половину самого низкого кольца (КС7.3/КС10.3 — 290 мм); остаток добирается
        // раствором/кладкой под опорным кольцом. С таким допуском любая глубина не меньше
        // наименьшего колодца подбирается.
        internal const int TOLERANCE_MM = 145;

        /// <summary>
        /// Failures are reported through res.Error, not through exceptions. Fill runs only if Pick
        /// chose a diameter. Water wells have no tray, so bench is 0.
        /// </summary>
        public static WellResult SolveOne(int dn, int htotal, int? mhDiaOpt, string lidName, bool neck1000)
        {
            var res = new WellResult { Dn = dn };
            if (Pick(res, dn, mhDiaOpt, neck1000, MAX_DN))
                Fill(res, htotal, 0, lidName);
            return res;
        }

        private static WellSet Set(string pn, string pp)
        {
            return new WellSet { PN = Tuple.Create(pn, ELEMENT_H_MM[pn]), PP = Tuple.Create(pp, ELEMENT_H_MM[pp]) };
        }

        /// <summary>
        /// Диаметр: заданный (DN должен в него проходить) или наименьший, в который проходит DN;
        /// горловина 1000 бывает только у колодцев 1500 и 2000 — при автоподборе диаметр не меньше 1500.
        /// </summary>
        internal static bool Pick(WellResult res, int dn, int? mhDiaOpt, bool neck1000, Dictionary<int, int> maxDn)
        {
            if (mhDiaOpt.HasValue)
            {
                res.MhDia = mhDiaOpt.Value;
                // An explicit diameter must be a key of maxDn; any other value throws
                // KeyNotFoundException here.
                if (dn > maxDn[res.MhDia])
                {
                    res.Error = string.Format("DN {0} велик для колодца Ø{1} (допустимо до DN {2}).", dn, res.MhDia, maxDn[res.MhDia]);
                    return false;
                }
            }
            else
            {
                // Ascending order makes fit[0] the smallest well that fits. DN 200 skips 1000 (max
                // 160) and gets 1500. DN 110 with neck1000 also gets 1500.
                int[] fit = maxDn.Keys.OrderBy(d => d).Where(d => dn <= maxDn[d] && (!neck1000 || d >= 1500)).ToArray();
                if (fit.Length == 0)
                {
                    res.Error = string.Format("DN {0} велик для колодцев Ø1000–2000 (допустимо до DN {1}).", dn, maxDn.Values.Max());
                    return false;
                }
                res.MhDia = fit[0];
            }
            // An explicit 1000 with neck1000 requested is accepted, but the neck is dropped
            // without an error.
            res.Neck1000 = neck1000 && PP_NECK1000.ContainsKey(res.MhDia);
            return true;
        }

        // Высота рабочей части, к которой подбираются кольца: как правило 1800 мм (СП 32.13330,
        // п. 6.3.5), при меньшей глубине — вся высота колец; остальное набирает горловина.
        private const int WORK_MM = 1800;

        /// <summary>
        /// Стопка на высоту htotal − bench (bench — лоток, у водопровода 0): ПН + рабочие кольца
        /// (хотя бы одно) + ПП + кольца горловины (КС7.9/КС7.3; у горловины 1000 — КС10.3 и
        /// опорная плита ПО) + КО + люк. Рабочие кольца — ближе всего к WORK_MM (не выше остатка
        /// с допуском; при равной высоте меньше колец), горловина — остаток: сколько войдёт КС7.9,
        /// затем ближайшее число КС7.3 (КС10.3), так что сумма отличается от глубины не больше допуска.
        /// КС10.9 в горловину 1000 не идёт: команды считают его высоту рабочей частью.
        /// </summary>
        internal static bool Fill(WellResult res, int htotal, int bench, string lidName)
        {
            Dictionary<string, int> h = ELEMENT_H_MM;
            WellSet set = SETS[res.MhDia];
            string pp = res.Neck1000 ? PP_NECK1000[res.MhDia] : set.PP.Item1;
            // PN and PP must stay first, because the final loop adds the remaining elements with
            // Skip(2).
            var fixedElems = new List<string> { set.PN.Item1, pp };
            if (res.Neck1000) fixedElems.Add("ПО");
            fixedElems.Add("КО");
            // lidName must be a key of ELEMENT_H_MM, otherwise the height lookup below throws.
            fixedElems.Add(lidName);
            // Example: Ø1000 with lid "Люк Т" gives 100 + 150 + 70 + 120 = 440. A depth of 2500
            // then leaves 2060 mm for rings.
            int rings = htotal - bench - fixedElems.Sum(n => h[n]);   // высота колец

            string w9 = WORK_RINGS[res.MhDia][0], w6 = WORK_RINGS[res.MhDia][1];
            string n9 = res.Neck1000 ? null : "КС7.9";
            string n3 = res.Neck1000 ? "КС10.3" : "КС7.3";
            // The smallest stack is one 0.6 ring less the tolerance: 590 − 145 = 445 mm of rings.
            // The message reports the fixed part plus one full ring, e.g. 440 + 590 = 1030.
            if (rings < h[w6] - TOLERANCE_MM)
            {
                res.Error = string.Format("Глубина {0} мм мала: наименьший колодец Ø{1}{2} — {3} мм.",
                    htotal, res.MhDia, bench > 0 ? " с лотком " + bench + " мм" : "",
                    htotal - rings + h[w6]);
                return false;
            }

            // After the check above, rings + TOLERANCE_MM is never below h[w6], so Closest always
            // finds at least one ring. Example: rings 2060 gives want 1800, and two КС10.9 give
            // 1780.
            int[] work = Closest(Math.Min(WORK_MM, rings), rings + TOLERANCE_MM, h[w9], h[w6]);
            int workH = work[0] * h[w9] + work[1] * h[w6];
            // горловина: сколько войдёт КС7.9, остаток — ближайшим числом низких колец
            int rest = rings - workH;
            // rest is negative (down to −145) when the work rings overshoot; no neck rings are
            // added then. Example: 2060 − 1780 = 280 gives 0 КС7.9 and round(280/290) = 1 КС7.3.
            // The total is 2070, off by 10.
            int n9Count = n9 == null || rest < 0 ? 0 : rest / h[n9];
            // Rounding to the nearest low ring keeps the error within half of 290, i.e.
            // TOLERANCE_MM. Math.Round sends halves to even, and both neighbours then differ by
            // exactly 145.
            int n3Count = Math.Max(0, (int)Math.Round((double)(rest - n9Count * (n9 == null ? 0 : h[n9])) / h[n3]));

            res.Elems[set.PN.Item1] = 1;
            Add(res.Elems, w9, work[0]);
            Add(res.Elems, w6, work[1]);
            res.Elems[pp] = 1;
            if (n9 != null) Add(res.Elems, n9, n9Count);
            Add(res.Elems, n3, n3Count);
            // Adds ПО (neck 1000 only), КО and the lid, each with count 1.
            foreach (string n in fixedElems.Skip(2)) res.Elems[n] = 1;
            return true;
        }

        // Числа колец высотой h1 и h2 (хотя бы одно), в сумме ближе всего к want и не выше limit;
        // при равном отклонении — меньше колец.
        private static int[] Closest(int want, int limit, int h1, int h2)
        {
            // Each axis is tried up to one ring past want. Sums above limit and the empty set are
            // skipped. On equal deviation fewer rings win; at equal count the first found (fewer
            // h1 rings) stays.
            int[] best = null;
            int bestDiff = 0;
            for (int a = 0; a * h1 <= want + h1; a++)
                for (int b = 0; a * h1 + b * h2 <= want + h2; b++)
                {
                    int sum = a * h1 + b * h2;
                    if (sum > limit || a + b == 0) continue;
                    int diff = Math.Abs(want - sum);
                    if (best == null || diff < bestDiff || (diff == bestDiff && a + b < best[0] + best[1]))
                    {
                        best = new[] { a, b };
                        bestDiff = diff;
                    }
                }
            return best;
        }

        private static void Add(Dictionary<string, int> elems, string name, int count)
        {
            // Zero counts are left out, so Elems lists only elements actually used. The names
            // differ per role, so an assignment never overwrites another count.
            if (count > 0) elems[name] = count;
        }
    }
}
