/*
 * Builds a machine fingerprint and reads ElementId numbers through reflection, so the same code
 * runs whichever of the `Value` or `IntegerValue` properties the loaded Revit API exposes. The two
 * `PropertyInfo` fields are resolved once, when the class is first used, and `Val` tries them in
 * that order. `Eq` and `Bic` both go through `Val`, so they share its -1 result for null or
 * unreadable ids.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;

namespace ZalnoFen
{
    /// <summary>Кросс-версионные хелперы для ElementId/категорий (без компайл-зависимости на Value/IntegerValue).</summary>
    internal static class IdUtil
    {
        public static string MachineId()
        {
            try
            {
                // The fingerprint combines machine name, OS version string and processor count, so
                // changing any one of them gives a different id.
                string baseRaw = Environment.MachineName + "|" +
                                 Environment.OSVersion.VersionString + "|" +
                                 Environment.ProcessorCount.ToString();
                using (var sha = SHA256.Create())
                {
                    var bytes = Encoding.UTF8.GetBytes(baseRaw);
                    var hash = sha.ComputeHash(bytes);
                    var sb = new StringBuilder(hash.Length * 2);
                    // Each byte becomes two uppercase hex digits, so a SHA-256 hash always gives a
                    // 64-character string.
                    foreach (var b in hash) sb.Append(b.ToString("X2"));
                    return sb.ToString();
                }
            }
            catch { return "UNKNOWN"; }
        }
        public static string GetMachineId() => MachineId();

        /// <summary>
        /// Null when the running API has no public instance `Value` property; `Val` then falls
        /// through to `IntegerValue`.
        /// </summary>
        private static readonly PropertyInfo _propValue =
            typeof(ElementId).GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
        private static readonly PropertyInfo _propIntegerValue =
            typeof(ElementId).GetProperty("IntegerValue", BindingFlags.Public | BindingFlags.Instance);

        /// <summary>Универсальное получение числового идентификатора (Value → IntegerValue) без компиляции гонок на версиях Revit.</summary>
        public static int Val(ElementId id)
        {
            if (id == null) return -1;
            if (_propValue != null)
            {
                var o = _propValue.GetValue(id);
                if (o is int i) return i;
                // A `long` id is truncated without an overflow check, so values above
                // `int.MaxValue` wrap to other numbers.
                if (o is long l) return unchecked((int)l);
            }
            if (_propIntegerValue != null)
            {
                var o = _propIntegerValue.GetValue(id);
                if (o is int i) return i;
                if (o is long l) return unchecked((int)l);
            }
            return -1;
        }

        /// <summary>
        /// Compares by number only, so two null ids are equal here because both map to -1.
        /// </summary>
        public static bool Eq(ElementId a, ElementId b) => Val(a) == Val(b);

        public static BuiltInCategory Bic(Element e)
        {
            // An element with no category, or a category with no id, gives category -1.
            if (e?.Category?.Id == null) return (BuiltInCategory)(-1);
            return (BuiltInCategory)Val(e.Category.Id);
        }
    }
}
