using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace VK_Core.Wells
{
    /// <summary>Поиск типов ЖБИ в документе по имени с учётом разных написаний.</summary>
    public static class SymbolSearch
    {
        /// <summary>
        /// Типы семейств документа по именам: "КС10.9", "КС 10-9", "КС-10.9", "KC10.9" (латиница) — одно и то же.
        /// Найденные неактивные типы активируются. missing — не найденные имена, suggestions — для каждого
        /// из них похожие имена типов документа (если есть): сначала с тем же буквенным началом ("КО" → "КО-6"),
        /// затем отличающиеся не больше чем на два знака; не больше пяти.
        /// </summary>
        public static Dictionary<string, FamilySymbol> EnsureSymbols(Document doc, IEnumerable<string> names,
            out List<string> missing, out Dictionary<string, List<string>> suggestions)
        {
            List<FamilySymbol> all = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>().ToList();
            var result = new Dictionary<string, FamilySymbol>();
            missing = new List<string>();
            suggestions = new Dictionary<string, List<string>>();

            foreach (string name in names.Distinct())
            {
                string key = Key(name);
                FamilySymbol fs = all.FirstOrDefault(s => s.Name == name) ?? all.FirstOrDefault(s => Key(s.Name) == key);
                if (fs != null) { result[name] = fs; continue; }

                missing.Add(name);
                string head = key.Split(' ')[0];
                List<string> similar = all.Select(s => s.Name).Distinct()
                    .Select(n => new { n, k = Key(n) })
                    .Where(x => x.k.Split(' ')[0] == head || Distance(x.k, key) <= 2)
                    .OrderBy(x => x.k.Split(' ')[0] == head ? 0 : 1).ThenBy(x => Distance(x.k, key)).ThenBy(x => x.n)
                    .Select(x => x.n).Take(5).ToList();
                if (similar.Count > 0) suggestions[name] = similar;
            }

            List<FamilySymbol> inactive = result.Values.Where(s => !s.IsActive).Distinct().ToList();
            if (inactive.Count > 0)
            {
                if (doc.IsModifiable)
                    inactive.ForEach(s => s.Activate());
                else
                    using (var t = new Transaction(doc, "Активация типов ЖБИ"))
                    {
                        t.Start();
                        inactive.ForEach(s => s.Activate());
                        t.Commit();
                    }
            }
            return result;
        }

        // Ключ имени: заглавные, латиница → кириллица, буквы и числа через пробел ("КС 10 9")
        internal static string Key(string name)
        {
            string up = LookAlike.ToCyrillicUpper(name);
            return string.Join(" ", Regex.Matches(up, @"\p{L}+|\d+").Cast<Match>().Select(m => m.Value));
        }

        // Расстояние Левенштейна
        private static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return d[a.Length, b.Length];
        }
    }
}
