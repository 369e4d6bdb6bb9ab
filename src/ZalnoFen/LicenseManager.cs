/*
 * Decides once per session whether the plugin may run. It finds a key=value license file and
 * parses it into a License. It then checks, in turn, that the license's machine id matches this
 * machine, that its expiry date has not passed, and that an RSA signature over a newline-joined
 * form of its fields verifies against the embedded public key. EnsureValid drives this path and
 * keeps its answer in a static nullable flag. Every rejection goes through ShowBlocked, which
 * shows the reason in a dialog.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZalnoFen
{
    /// <summary>Содержимое license.txt в виде понятных полей.</summary>
    internal class License
    {
        public string Product;
        public string Version;
        public string Customer;
        public string Expires;     // yyyy-mm-dd
        /// <summary>
        /// Compared with IdUtil.MachineId() after trimming and ignoring case; ParseLicense requires
        /// exactly 64 hex characters here.
        /// </summary>
        public string MachineId;   // 64 HEX (SHA-256)
        public string Features;    // CSV (опционально)
        /// <summary>
        /// Checked against the text built by CanonicalString, so changing field order or separators
        /// there makes existing signatures fail.
        /// </summary>
        public string Sig;         // Base64 RSA-SHA256(canonical payload)
    }

    /// <summary>Проверяет файл лицензии и даёт/запрещает доступ к плагину.</summary>
    internal static class LicenseManager
    {
        // Публичный ключ для проверки подписи лицензии.
        private const string PUBLIC_KEY_XML = @"<RSAKeyValue>
<Modulus>qvo3Ckvp6slP0y2wTiHnG50/h4So41CK9aTBiyouHBYW5Z31Z7Qx8PQXuvwGKd6Rst11RFMwVS2FRtqPgswoU8k5XHkGGNGFJRFNUpH9iAnvE3RwdzjpOhAwYp1PmCJv3+nXK92xYQ0bsaXnR3Y1BYomlEWAoLqI8ggQSaXJyPCC+jWsht95ot+C15+xXnsBmRvxhF7SQ70rjuETNAVquwYco92VwdmULrjW705MDCe2l/rGW+p3Lydnsx9yu8Pq0VNmzofYVeHKNPf+5/FX2ZmkTP8OjTCi9bkx0T1YzaT1pQcddixp9ycHkKhcJxS/lW+XP3xvVSGikwgty3JGoQ==</Modulus>
<Exponent>AQAB</Exponent>
</RSAKeyValue>";

        /// <summary>
        /// Null until the first EnsureValid call returns, then true or false for the rest of the
        /// process, so a license file added or changed later is not read again.
        /// </summary>
        private static bool? _okCached; // кэш на сессию

        /// <summary>true — лицензия валидна; false — доступ запрещён (показан диалог с причиной).</summary>
        public static bool EnsureValid()
        {
            if (_okCached.HasValue) return _okCached.Value;

            string path = FindLicensePath();
            if (path == null)
            {
                ShowBlocked("Файл license.txt не найден. Положите его в %AppData%\\ZalnoFen\\ или рядом с DLL плагина.");
                _okCached = false; return false;
            }

            string text;
            try { text = File.ReadAllText(path, Encoding.UTF8); }
            catch { ShowBlocked("Не удалось прочитать license.txt."); _okCached = false; return false; }

            License lic;
            string err;
            if (!ParseLicense(text, out lic, out err))
            { ShowBlocked("Некорректный формат license.txt: " + err); _okCached = false; return false; }

            // 1) привязка к машине
            string current = IdUtil.MachineId();
            // Nulls become empty strings before trimming, so a missing value matches only another
            // missing or blank value.
            if (!string.Equals((lic.MachineId ?? "").Trim(), (current ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                ShowBlocked("Лицензия не для этого ПК.\nУказан: " + (lic.MachineId ?? "?") + "\nТекущий: " + current);
                _okCached = false; return false;
            }

            // 2) срок действия
            DateTime exp;
            // Compares dates only, against today's UTC date: Expires=2030-01-31 still passes on
            // 2030-01-31 and fails from 2030-02-01. An unparseable date is rejected the same way
            // as an expired one.
            if (!DateTime.TryParse(lic.Expires, out exp) || exp.Date < DateTime.UtcNow.Date)
            { ShowBlocked("Срок действия лицензии истёк."); _okCached = false; return false; }

            // 3) подпись
            if (!VerifySignature(lic))
            { ShowBlocked("Подпись license.txt недействительна."); _okCached = false; return false; }

            _okCached = true;
            return true;
        }

        #region Поиск/чтение/парсинг

        private static string FindLicensePath()
        {
            try
            {
                // The AppData location is checked first, so a file here wins over one beside the
                // DLL; exceptions are swallowed so the second location is still tried.
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalnoFen");
                string first = Path.Combine(root, "license.txt");
                if (File.Exists(first)) return first;
            }
            catch { }

            try
            {
                // Folder of this assembly's file; Location can be empty when an assembly is loaded
                // from bytes, hence the check below.
                string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(dllDir))
                {
                    string second = Path.Combine(dllDir, "license.txt");
                    if (File.Exists(second)) return second;
                }
            }
            catch { }

            return null;
        }

        private static bool ParseLicense(string text, out License lic, out string error)
        {
            lic = new License(); error = null;
            try
            {
                // Dropping every carriage return makes CRLF and LF files split into the same
                // lines.
                var lines = text.Replace("\r", "").Split('\n');
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // Splits at the first '=', so values may contain '=' (such as Base64 padding
                    // in Sig); a line with no key before '=' is skipped.
                    int i = line.IndexOf('='); if (i <= 0) continue;
                    var k = line.Substring(0, i).Trim(); var v = line.Substring(i + 1).Trim();
                    // Unknown keys are ignored, and a repeated key keeps its last value.
                    switch (k)
                    {
                        case "Product": lic.Product = v; break;
                        case "Version": lic.Version = v; break;
                        case "Customer": lic.Customer = v; break;
                        case "Expires": lic.Expires = v; break;
                        case "MachineId": lic.MachineId = v; break;
                        case "Features": lic.Features = v; break;
                        case "Sig": lic.Sig = v; break;
                    }
                }

                // Customer and Features are optional; when absent they stay null and add empty
                // text to the canonical string.
                if (string.IsNullOrEmpty(lic.Product) || string.IsNullOrEmpty(lic.Version) ||
                    string.IsNullOrEmpty(lic.Expires) || string.IsNullOrEmpty(lic.MachineId) ||
                    string.IsNullOrEmpty(lic.Sig))
                { error = "Отсутствуют обязательные поля."; return false; }

                if (lic.MachineId.Length != 64 || !lic.MachineId.All(IsHex))
                { error = "MachineId должен быть 64-символьным HEX (SHA-256)."; return false; }

                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        private static string CanonicalString(License lic)
        {
            // Trimmed values are joined by single newlines in fixed order, with no trailing
            // newline. For example, Product=A, Version=1, no Customer, Expires=2030-01-31,
            // MachineId=H and no Features give "A\n1\n\n2030-01-31\nH\n".
            return lic.Product + "\n" +
                   lic.Version + "\n" +
                   lic.Customer + "\n" +
                   lic.Expires + "\n" +
                   lic.MachineId + "\n" +
                   lic.Features;
        }

        private static bool VerifySignature(License lic)
        {
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(CanonicalString(lic));
                // Malformed Base64 throws FormatException, which the catch below turns into a
                // failed check.
                byte[] sig = Convert.FromBase64String(lic.Sig ?? "");

                using (var rsa = new RSACryptoServiceProvider()) // PKCS#1
                {
                    rsa.FromXmlString(PUBLIC_KEY_XML);
                    using (var sha = SHA256.Create())
                    {
                        // The deformatter takes the SHA-256 digest rather than the raw data and
                        // checks a PKCS#1 v1.5 signature.
                        var hash = sha.ComputeHash(data);
                        var deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                        deformatter.SetHashAlgorithm("SHA256");
                        return deformatter.VerifySignature(hash, sig);
                    }
                }
            }
            catch { return false; }
        }

        private static bool IsHex(char c)
        {
            // Accepts both letter cases, in line with the case-insensitive machine id comparison.
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        #endregion

        #region UI-заглушка

        private static void ShowBlocked(string reason)
        {
            try
            {
                // If the Revit dialog throws, the same text is shown in a WinForms message box
                // instead.
                TaskDialog.Show("VK Mods - Лицензия", "Плагин заблокирован.\n\n" + reason);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Плагин заблокирован.\n\n" + reason, "VK Mods - Лицензия");
            }
        }

        #endregion
    }
}
