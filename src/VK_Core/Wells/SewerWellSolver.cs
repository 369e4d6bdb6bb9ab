using System.Collections.Generic;

namespace VK_Core.Wells
{
    /// <summary>Подбор канализационного колодца: то же, что у водопровода, и высота лотка.</summary>
    public class SewerWellResult : WellResult
    {
        /// <summary>Высота лотка, мм: DN + 100 (как «Глубина лотка» в команде); элементы набирают глубину без неё.</summary>
        public int HBench;
    }

    /// <summary>
    /// Колодцы канализации: те же ЖБИ, что у водопровода (WaterWellSolver.SETS/ELEMENT_H_MM);
    /// стопка элементов набирает глубину за вычетом лотка.
    /// </summary>
    public static class SewerWellSolver
    {
        // Наибольший DN трубы для диаметра колодца (СП 32.13330: до Ду600 — 1000, Ду800–1000 — 1500,
        // Ду1200 — 2000); DN в диалоге — наружный диаметр трубы
        private static readonly Dictionary<int, int> MAX_DN = new Dictionary<int, int>
        {
            { 1000, 630 }, { 1500, 1000 }, { 2000, 1200 }
        };

        public static SewerWellResult SolveOne(int dn, int htotal, int? mhDiaOpt, string lidName, bool neck1000)
        {
            var res = new SewerWellResult { Dn = dn, HBench = dn + 100 };
            if (WaterWellSolver.Pick(res, dn, mhDiaOpt, neck1000, MAX_DN))
                WaterWellSolver.Fill(res, htotal, res.HBench, lidName);
            return res;
        }
    }
}
