/*
 * At startup, reads a block list and a version description from a base address that an environment
 * variable can override, and stages updates of two DLLs for install after Revit exits.
 * RunStartupChecks compares the remote version with the running assembly's version. When the
 * remote one is newer, it downloads both files into a staging folder under AppData, checks
 * optional SHA-256 hashes, then writes a flag holding that version and a batch script.
 * TryRunPendingInstall, meant for shutdown, starts the script only when both flag and script
 * exist. The script waits until Revit.exe is gone, copies the files beside the running assembly
 * and deletes the flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace ZalnoFen
{
    internal static class UpdateManager
    {
        // RAW ссылки (базовый адрес можно заменить переменной среды ZALNOFEN_UPDATE_URL)
        private static readonly string URL_BASE =
            Environment.GetEnvironmentVariable("ZALNOFEN_UPDATE_URL") ?? "https://dist.example/latest/";
        /// <summary>
        /// These URLs are built by plain concatenation, so the base address has to end with a
        /// slash.
        /// </summary>
        private static readonly string URL_VERSION_BASE = URL_BASE + "version.json";
        private static readonly string URL_BLACKLIST_BASE = URL_BASE + "blacklist.json";
        private static readonly string URL_MOD = URL_BASE + "ZalnoFen.dll";
        private static readonly string URL_CORE = URL_BASE + "VK_Core.dll";

        /// <summary>
        /// Appends a t=&lt;ticks&gt; query parameter so each request has a distinct URL, using
        /// &amp; when the URL already has a query; for example, base/version.json becomes
        /// base/version.json?t=&lt;ticks&gt;.
        /// </summary>
        private static string UrlNoCache(string baseUrl)
            => baseUrl + (baseUrl.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks.ToString();

        private static readonly string AppDataRoot =
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        private static readonly string AppDataDir = Path.Combine(AppDataRoot, "ZalnoFen");
        private static readonly string StageDir = Path.Combine(AppDataDir, "update_staging");
        /// <summary>
        /// Holds the staged version string; its existence gates both the re-download skip in
        /// RunStartupChecks and the launch in TryRunPendingInstall.
        /// </summary>
        private static readonly string PendingFlag = Path.Combine(AppDataDir, "update_pending.flag");
        private static readonly string UpdaterCmd = Path.Combine(StageDir, "install_update.cmd");

        // ----------------- public API -----------------
        public static void RunStartupChecks()
        {
            // A failure here is only logged; the update path creates the staging folder again
            // before using it.
            try { EnsureDirs(); } catch (Exception ex) { Debug.WriteLine("[ZalnoFen] EnsureDirs: " + ex.Message); }

            // Блеклист — молчим при любых проблемах сети или битом файле
            try
            {
                // Network failures are swallowed, and any other exception is only written to debug
                // output.
                if (IsBlacklisted())
                {
                    TaskDialog.Show("VK Mods", "Доступ заблокирован по чёрному списку.");
                    throw new InvalidOperationException("Blacklisted");
                }
            }
            catch (WebException) { }
            catch (Exception ex) { Debug.WriteLine("[ZalnoFen] Blacklist: " + ex.Message); }

            // Апдейтер — тоже молчим при отсутствии файлов/сети
            try
            {
                var remote = TryGetRemoteVersion();
                // An unreachable or malformed version file ends the check; ParseVersionJson
                // returns an empty version when the key is missing.
                if (remote == null || string.IsNullOrWhiteSpace(remote.version)) return;

                var local = SafeParseVer(GetLocalVersion());
                var remoteVer = SafeParseVer(remote.version);

                string pendingVersion = ReadPendingVersion();
                // A flag already holding the remote version means these files were staged earlier,
                // so nothing is downloaded again.
                if (!string.IsNullOrEmpty(pendingVersion) && SafeParseVer(pendingVersion) == remoteVer) return;

                if (remoteVer > local)
                {
                    Directory.CreateDirectory(StageDir);
                    // Removing the old flag first means a failed download or hash check below
                    // leaves no flag, so TryRunPendingInstall then installs nothing.
                    File.Delete(PendingFlag); // прежнее скачанное заменяется новым: без проверки sha256 не ставится
                    string newMod = Path.Combine(StageDir, "ZalnoFen.dll");
                    string newCore = Path.Combine(StageDir, "VK_Core.dll");

                    DownloadFile(URL_MOD, newMod);
                    DownloadFile(URL_CORE, newCore);

                    // A hash mismatch throws, which skips the flag and script writes below.
                    TryVerifyShaOptional(remote, "ZalnoFen.dll", newMod);
                    TryVerifyShaOptional(remote, "VK_Core.dll", newCore);

                    // This is reached only after both downloads and both checks succeed.
                    File.WriteAllText(PendingFlag, remote.version);
                    CreateUpdaterCmd();

                    TaskDialog.Show("VK Mods — обновление",
                        $"Найдена новая версия: {remote.version}\nТекущая версия: {GetLocalVersion()}\n\n" +
                        "Файлы обновления скачаны в %APPDATA%\\ZalnoFen.\n" +
                        "Они будут установлены автоматически после закрытия Revit.");
                }
            }
            catch (WebException) { /* нет интернета/сервера — просто пропускаем */ }
            catch (Exception ex) { Debug.WriteLine("[ZalnoFen] Update: " + ex.Message); }
        }

        /// <summary>Запустить установку апдейта, если есть флаг (вызывать в OnShutdown).</summary>
        public static void TryRunPendingInstall()
        {
            try
            {
                if (!File.Exists(PendingFlag)) return;
                if (!File.Exists(UpdaterCmd)) return;

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = UpdaterCmd,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = StageDir,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Starts the script hidden, from the staging folder, without waiting for it; the
                // script itself waits for Revit to exit.
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[ZalnoFen] RunInstall: " + ex.Message);
            }
        }

        /// <summary>Текущая версия модуля (ProductVersion из сборки, иначе — через Assembly Version).</summary>
        public static string GetLocalVersion()
        {
            try
            {
                // Prefers ProductVersion, then FileVersion, then the assembly version, else
                // 0.0.0.0. A ProductVersion with a suffix such as 1.2.0-beta parses later as
                // 0.0.0.0.
                var asm = Assembly.GetExecutingAssembly();
                var fvi = FileVersionInfo.GetVersionInfo(asm.Location);
                if (!string.IsNullOrEmpty(fvi.ProductVersion)) return fvi.ProductVersion;
                if (!string.IsNullOrEmpty(fvi.FileVersion)) return fvi.FileVersion;
                return asm.GetName().Version?.ToString() ?? "0.0.0.0";
            }
            catch { return "0.0.0.0"; }
        }

        // ----------------- internals -----------------
        private static void EnsureDirs()
        {
            Directory.CreateDirectory(AppDataDir);
            Directory.CreateDirectory(StageDir);
        }

        private static void DownloadFile(string url, string toPath)
        {
            using (WebClient wc = new WebClient())
            {
                // WebClient.DownloadFile overwrites any file already at the target path.
                wc.DownloadFile(UrlNoCache(url), toPath);
            }
        }

        private static string DownloadStringNoCache(string url)
        {
            using (WebClient wc = new WebClient())
            {
                return wc.DownloadString(UrlNoCache(url));
            }
        }

        private static VersionJson TryGetRemoteVersion()
        {
            string txt = DownloadStringNoCache(URL_VERSION_BASE);
            return ParseVersionJson(txt);
        }

        private static bool IsBlacklisted()
        {
            string txt = DownloadStringNoCache(URL_BLACKLIST_BASE);
            var bl = ParseBlacklistJson(txt);

            // Identifiers that cannot be read become empty strings, which match no non-blank
            // pattern.
            string machine = (Environment.MachineName ?? "").Trim();
            string sid = GetMachineSid() ?? "";
            string guid = GetMachineGuid() ?? "";

            if (AnyMatch(bl.machines, machine)) return true;
            if (AnyMatch(bl.sids, sid)) return true;
            if (AnyMatch(bl.guids, guid)) return true;

            return false;
        }

        private static bool AnyMatch(List<string> patterns, string value)
        {
            if (patterns == null || patterns.Count == 0) return false;
            // Matching is case-insensitive containment, not equality: pattern pc-1 matches machine
            // name PC-12. Blank patterns are skipped.
            string v = (value ?? "").Trim().ToUpperInvariant();
            foreach (var p in patterns)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                if (v.Contains(p.Trim().ToUpperInvariant())) return true;
            }
            return false;
        }

        private static string GetMachineGuid()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // Returns null when the key or value is missing or when access throws.
                    return key?.GetValue("MachineGuid") as string;
                }
            }
            catch { return null; }
        }

        private static string GetMachineSid()
        {
            try
            {
                // Resolves the current user's account to its SID, despite the method name; any
                // failure returns null.
                var nt = new NTAccount(Environment.UserDomainName, Environment.UserName);
                var sid = (SecurityIdentifier)nt.Translate(typeof(SecurityIdentifier));
                return sid?.Value;
            }
            catch { return null; }
        }

        private static Version SafeParseVer(string s)
        {
            // System.Version needs two to four numeric parts, so inputs such as 1 or 1.2-beta fall
            // back to 0.0.0.0.
            try { return new Version(s); } catch { return new Version(0, 0, 0, 0); }
        }

        private static string ReadPendingVersion()
        {
            try
            {
                if (!File.Exists(PendingFlag)) return null;
                string v = File.ReadAllText(PendingFlag).Trim();
                // Returns the trimmed content, or null when the flag is absent, empty or
                // unreadable.
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch { return null; }
        }

        private static void TryVerifyShaOptional(VersionJson vj, string key, string filePath)
        {
            try
            {
                if (vj?.files == null) return;
                if (!vj.files.TryGetValue(key, out string expected) || string.IsNullOrWhiteSpace(expected)) return;

                // The expected value has the form sha256:<hex>. A missing entry, a value without a
                // colon or another algorithm skips the check, so verification happens only when
                // the version file asks for it.
                var parts = expected.Split(new[] { ':' }, 2);
                if (parts.Length != 2) return;

                string algo = parts[0].Trim().ToLowerInvariant();
                string wantedHex = parts[1].Trim();
                if (algo != "sha256") return;

                string actual = CalcSha256Hex(filePath);
                if (!actual.Equals(wantedHex, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"{key} sha256 mismatch");
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[ZalnoFen] SHA256 verify failed: " + ex.Message);
                // Rethrown after logging so RunStartupChecks stops before writing the flag.
                throw;
            }
        }

        private static string CalcSha256Hex(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (var fs = File.OpenRead(file))
            {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(hash.Length * 2);
                // Produces lowercase hex, two digits per byte, 64 characters for SHA-256; the
                // caller compares it case-insensitively.
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static void CreateUpdaterCmd()
        {
            // The install target is the folder of the currently loaded assembly, written into the
            // script as a literal path.
            string modDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Directory.CreateDirectory(StageDir);

            // The script polls tasklist every two seconds while Revit.exe is listed, then copies
            // both staged DLLs over the installed ones and deletes the flag; paths are inserted
            // as-is inside quotes.
            string cmd =
                "@echo off\r\n" +
                "setlocal enableextensions\r\n" +
                "title ZalnoFen Updater\r\n\r\n" +
                "REM ждём закрытия Revit\r\n" +
                ":wait\r\n" +
                "tasklist /FI \"IMAGENAME eq Revit.exe\" | find /I \"Revit.exe\" >nul\r\n" +
                "if %ERRORLEVEL%==0 (\r\n" +
                "  timeout /t 2 >nul\r\n" +
                "  goto wait\r\n" +
                ")\r\n\r\n" +
                "set \"SRC=" + StageDir + "\"\r\n" +
                "set \"DST=" + modDir + "\"\r\n\r\n" +
                "echo Installing update...\r\n" +
                "copy /Y \"%SRC%\\VK_Core.dll\" \"%DST%\\VK_Core.dll\" >nul\r\n" +
                "copy /Y \"%SRC%\\ZalnoFen.dll\"  \"%DST%\\ZalnoFen.dll\"  >nul\r\n\r\n" +
                "del /Q " + Quote(PendingFlag) + " >nul 2>&1\r\n\r\n" +
                "echo Done.\r\n";

            File.WriteAllText(UpdaterCmd, cmd, Encoding.GetEncoding(866));
        }

        /// <summary>
        /// Wraps the path in double quotes without escaping anything inside.
        /// </summary>
        private static string Quote(string p) => "\"" + p + "\"";

        // ----------------- simple JSON (без зависимостей) -----------------
        private class VersionJson
        {
            public string version;
            /// <summary>
            /// Maps a file name to its expected hash string, such as sha256:&lt;hex&gt;.
            /// </summary>
            public Dictionary<string, string> files;
        }

        private class BlacklistJson
        {
            public List<string> machines = new List<string>();
            public List<string> sids = new List<string>();
            public List<string> guids = new List<string>();
        }

        private static VersionJson ParseVersionJson(string json)
        {
            // Always returns a non-null object; blank input gives an empty version and no files.
            var vj = new VersionJson { version = "", files = new Dictionary<string, string>() };
            if (string.IsNullOrWhiteSpace(json)) return vj;

            string t = json;
            vj.version = ExtractJsonString(t, "version") ?? "";

            string filesObj = ExtractJsonObject(t, "files");
            if (!string.IsNullOrEmpty(filesObj))
            {
                // Each top-level entry is split at its first colon only, so the colon inside a
                // sha256:<hex> value stays in the value. Entries with an empty key or value are
                // dropped, and a repeated key keeps its last value.
                var entries = SplitTopLevel(filesObj);
                foreach (var e in entries)
                {
                    var kv = e.Split(new[] { ':' }, 2);
                    if (kv.Length != 2) continue;
                    string k = TrimJson(kv[0]);
                    string v = TrimJson(kv[1]);
                    if (!string.IsNullOrEmpty(k) && !string.IsNullOrEmpty(v))
                        vj.files[k] = v;
                }
            }
            return vj;
        }

        private static BlacklistJson ParseBlacklistJson(string json)
        {
            var bl = new BlacklistJson();
            if (string.IsNullOrWhiteSpace(json)) return bl;

            string t = json;
            // A missing array yields an empty list rather than null.
            bl.machines = ExtractStringArray(t, "machines");
            bl.sids = ExtractStringArray(t, "sids");
            bl.guids = ExtractStringArray(t, "guids");
            return bl;
        }

        private static List<string> ExtractStringArray(string json, string key)
        {
            var list = new List<string>();
            string arr = ExtractJsonArray(json, key);
            if (string.IsNullOrEmpty(arr)) return list;

            var items = SplitTopLevel(arr);
            foreach (var it in items)
            {
                string v = TrimJson(it);
                if (!string.IsNullOrEmpty(v)) list.Add(v);
            }
            return list;
        }

        private static string ExtractJsonString(string json, string key)
        {
            // Finds the first case-insensitive occurrence of the quoted key anywhere in the text,
            // then returns, verbatim, what lies between the next two quote characters after the
            // following colon. Example: {"version": "1.4.0"} gives 1.4.0.
            string pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            i = json.IndexOf(':', i);
            if (i < 0) return null;
            int s = json.IndexOf('"', i + 1);
            if (s < 0) return null;
            int e = json.IndexOf('"', s + 1);
            if (e < 0) return null;
            return json.Substring(s + 1, e - s - 1);
        }

        private static string ExtractJsonObject(string json, string key)
        {
            string pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            // Counts brace depth from the first { after the key and returns the text between it
            // and its matching }; an unbalanced object gives null.
            i = json.IndexOf('{', i);
            if (i < 0) return null;
            int depth = 0;
            for (int p = i; p < json.Length; p++)
            {
                if (json[p] == '{') depth++;
                else if (json[p] == '}')
                {
                    depth--;
                    if (depth == 0)
                        return json.Substring(i + 1, p - i - 1);
                }
            }
            return null;
        }

        private static string ExtractJsonArray(string json, string key)
        {
            string pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            // Uses the same depth scan as ExtractJsonObject, with square brackets.
            i = json.IndexOf('[', i);
            if (i < 0) return null;
            int depth = 0;
            for (int p = i; p < json.Length; p++)
            {
                if (json[p] == '[') depth++;
                else if (json[p] == ']')
                {
                    depth--;
                    if (depth == 0)
                        return json.Substring(i + 1, p - i - 1);
                }
            }
            return null;
        }

        private static List<string> SplitTopLevel(string s)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(s)) return list;
            // br and sb track brace and bracket depth, so commas inside nested objects or arrays
            // do not split. Example: a,{b,c},d gives a, {b,c} and d; an empty segment after a
            // final comma is not added.
            int br = 0, sb = 0;
            var cur = new StringBuilder();

            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '{') br++;
                else if (ch == '}') br--;
                else if (ch == '[') sb++;
                else if (ch == ']') sb--;

                if (ch == ',' && br == 0 && sb == 0)
                {
                    list.Add(cur.ToString());
                    cur.Clear();
                    continue;
                }
                cur.Append(ch);
            }
            if (cur.Length > 0) list.Add(cur.ToString());
            return list;
        }

        private static string TrimJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            s = s.Trim();
            // Trims whitespace, then removes at most one quote at each end, keeping whitespace
            // inside the quotes; for example, a padded "ab" gives ab.
            if (s.StartsWith("\"")) s = s.Substring(1);
            if (s.EndsWith("\"")) s = s.Substring(0, s.Length - 1);
            return s;
        }
    }
}
