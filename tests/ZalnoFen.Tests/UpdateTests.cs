using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)] sealed class ModuleInitializerAttribute : Attribute { }
}

namespace ZalnoFen.Tests
{
    // UpdateManager берёт адреса и папку %AppData% один раз на процесс (хост вызывает OnShutdown → UpdateManager
    // в любом тесте), поэтому сервер обновлений и AppData тестов задаются при загрузке сборки тестов.
    static class UpdateEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "zf-upd-" + Process.GetCurrentProcess().Id);
        public static int Port;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
            Port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "cfg")); // = %AppData% под Mono
            Environment.SetEnvironmentVariable("ZALNOFEN_UPDATE_URL", $"http://127.0.0.1:{Port}/latest/");
        }
    }

    // Задача 3: обновления и чёрный список против статического сервера на 127.0.0.1 (папка www/latest).
    public class UpdateTests : IDisposable
    {
        static readonly string Www = Path.Combine(UpdateEnv.Root, "www");
        static readonly string AppDir = Path.Combine(UpdateEnv.Root, "cfg", "ZalnoFen");
        static readonly string Stage = Path.Combine(AppDir, "update_staging");
        static readonly string Flag = Path.Combine(AppDir, "update_pending.flag");
        static readonly string Cmd = Path.Combine(Stage, "install_update.cmd");
        static readonly string Newer = new Version(new Version(UpdateManager.GetLocalVersion()).Major + 1, 0, 0).ToString();

        readonly HttpListener _srv = new HttpListener();
        readonly StringBuilder _hits = new StringBuilder();   // запрошенные у сервера пути
        readonly StringWriter _log = new StringWriter();   // Debug.WriteLine кода
        readonly TraceListener _trace;

        public UpdateTests()
        {
            Directory.CreateDirectory(Path.Combine(Www, "latest"));
            _srv.Prefixes.Add($"http://127.0.0.1:{UpdateEnv.Port}/");
            _srv.Start();
            new Thread(ServeFiles) { IsBackground = true }.Start();
            Trace.Listeners.Add(_trace = new TextWriterTraceListener(_log));
        }

        public void Dispose()
        {
            _srv.Stop(); _srv.Close();
            Trace.Listeners.Remove(_trace);
            Directory.Delete(UpdateEnv.Root, true);
        }

        void ServeFiles()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _srv.GetContext(); } catch { return; }
                _hits.AppendLine(c.Request.Url.AbsolutePath);
                string f = Path.Combine(Www, c.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(f)) { var b = File.ReadAllBytes(f); c.Response.OutputStream.Write(b, 0, b.Length); }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }

        static void Put(string name, string text) => File.WriteAllText(Path.Combine(Www, "latest", name), text);

        static string Sha(string text)
        {
            using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        static void Publish(string version, string modSha)
        {
            Put("ZalnoFen.dll", "mod"); Put("VK_Core.dll", "core");
            Put("version.json", $"{{\"version\": \"{version}\", \"files\": {{\"ZalnoFen.dll\": \"sha256:{modSha}\", \"VK_Core.dll\": \"sha256:{Sha("core")}\"}}}}");
        }

        static string Checks()
        {
            var old = Console.Out; var o = new StringWriter();
            Console.SetOut(o);
            try { UpdateManager.RunStartupChecks(); } finally { Console.SetOut(old); }
            return o.ToString();
        }

        [Fact]
        public void NewerVersion_StagedWithFlagAndCmd_Once()
        {
            Publish(Newer, Sha("mod"));
            Assert.Contains("Найдена новая версия: " + Newer, Checks());
            Assert.Equal("mod", File.ReadAllText(Path.Combine(Stage, "ZalnoFen.dll")));
            Assert.Equal("core", File.ReadAllText(Path.Combine(Stage, "VK_Core.dll")));
            Assert.Equal(Newer, File.ReadAllText(Flag));
            Assert.Contains("copy /Y \"%SRC%\\ZalnoFen.dll\"", File.ReadAllText(Cmd));
            Assert.Equal("", Checks()); // уже скачанная версия не качается повторно
        }

        [Fact]
        public void SameVersion_NothingHappens()
        {
            Publish(UpdateManager.GetLocalVersion(), Sha("mod"));
            Assert.Equal("", Checks());
            Assert.Contains("/latest/version.json", _hits.ToString());
            Assert.Empty(Directory.GetFiles(Stage));
            Assert.False(File.Exists(Flag));
        }

        [Fact]
        public void WrongSha_NoFlag()
        {
            Publish(Newer, Sha("other"));
            Assert.Equal("", Checks());
            Assert.False(File.Exists(Flag));
            Assert.False(File.Exists(Cmd));
            Assert.Contains("ZalnoFen.dll sha256 mismatch", _log.ToString());

            File.WriteAllText(Flag, "0.1"); File.WriteAllText(Cmd, "@echo off");   // от прежнего обновления
            Assert.Equal("", Checks());
            Assert.False(File.Exists(Flag));   // непроверенные файлы не ставятся при закрытии
        }

        [Fact]
        public void Blacklisted_DialogShown_ChecksGoOn()
        {
            Put("blacklist.json", $"{{\"machines\": [\"{Environment.MachineName}\"]}}");
            Publish(Newer, Sha("mod"));
            string o = Checks();
            int bl = o.IndexOf("Доступ заблокирован по чёрному списку.");
            Assert.True(bl >= 0, o);
            Assert.True(o.IndexOf("Найдена новая версия") > bl, o);
        }

        [Fact]
        public void PendingInstall_StartedOnlyWithFlagAndCmd()
        {
            Directory.CreateDirectory(Stage);
            File.WriteAllText(Cmd, "@echo off");
            UpdateManager.TryRunPendingInstall();     // нет флага — ничего
            Assert.Equal("", _log.ToString());
            File.WriteAllText(Flag, Newer);
            UpdateManager.TryRunPendingInstall();     // .cmd здесь не запускается: ошибка только в журнал
            Assert.Contains("[ZalnoFen] RunInstall:", _log.ToString());
        }
    }
}
