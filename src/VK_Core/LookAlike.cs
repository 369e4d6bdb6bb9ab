using System.Linq;

namespace VK_Core
{
    /// <summary>Латинские буквы, похожие на кириллические (B, T, K, C…), в именах моделей → кириллица.</summary>
    internal static class LookAlike
    {
        private const string LATIN = "ABCEHKMOPTXY";
        private const string CYRILLIC = "АВСЕНКМОРТХУ";

        /// <summary>Строка в верхнем регистре, латинские двойники заменены кириллицей.</summary>
        public static string ToCyrillicUpper(string s) =>
            new string((s ?? "").ToUpperInvariant().Select(c => LATIN.IndexOf(c) >= 0 ? CYRILLIC[LATIN.IndexOf(c)] : c).ToArray());
    }
}
