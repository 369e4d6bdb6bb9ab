/*
 * Checks each licence refusal in its own host process, started under mono with no arguments, so
 * only startup runs. Each case builds a temporary home folder, writes license.txt there from the
 * template plus one extra line, and asserts the refusal reason the host prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace ZalnoFen.Tests
{
    // Задача 2: отказы лицензии. EnsureValid помнит ответ на процесс, поэтому каждый случай — свой процесс
    // хоста с HOME во временной папке, где лежит (или нет) %AppData%\ZalnoFen\license.txt. Ключ не создаётся.
    public class LicenceTests
    {
        /// <summary>
        /// The template has an {id} slot for this machine's id. With no extra line, the expected
        /// refusal is at the signature check.
        /// </summary>
        const string Lic = "Product=ZalnoFen\nVersion=1.0\nCustomer=Тест\nExpires=2999-01-01\nMachineId={id}\nSig=AAAA\n";

        /// <summary>
        /// The extra line goes after the template, so MachineId or Expires appears twice. The
        /// expected reasons show that the later value is the one checked.
        /// </summary>
        [Theory]
        [InlineData("MachineId=XYZ", "Некорректный формат license.txt: MachineId должен быть 64-символьным HEX")]
        [InlineData("MachineId=0000000000000000000000000000000000000000000000000000000000000000", "Лицензия не для этого ПК.")]
        [InlineData("Expires=2000-01-01", "Срок действия лицензии истёк.")]
        [InlineData("", "Подпись license.txt недействительна.")]
        public void Refused(string extra, string reason)
        {
            string home = Path.Combine(Path.GetTempPath(), "zf-lic-" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(home, ".config", "ZalnoFen");
            Directory.CreateDirectory(dir);
            if (extra != null)
                File.WriteAllText(Path.Combine(dir, "license.txt"), Lic.Replace("{id}", IdUtil.MachineId()) + extra);

            // Runs the built host from the test output folder. The path is quoted so spaces in it
            // survive.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalnoFenHost.exe") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Both variables point into the temporary folder, so under Mono the application-data
            // folder resolves to home/.config.
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            string output;
            using (var p = Process.Start(psi))
            {
                // Closing stdin first means any prompt reads end-of-input instead of waiting.
                p.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot stall
                // the child process.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            Directory.Delete(home, true);

            Assert.Contains("Плагин заблокирован.", output);
            Assert.Contains(reason, output);
            Assert.Contains("OnStartup: Failed", output);
        }
    }
}
