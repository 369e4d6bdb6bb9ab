/*
 * Starts the host with no command and no model, so only add-in startup runs. Without a licence
 * file, startup must fail and show the reason in a task dialog.
 */
using Xunit;

namespace ZalnoFen.Tests
{
    // Задача 1: запуск надстройки. Без license.txt App.OnStartup отказывает и называет причину.
    public class AppStartupTests
    {
        [Fact]
        public void StartWithoutLicenceIsRefusedWithReason()
        {
            var (output, _) = Harness.Run(null, null, "");

            Assert.Contains("[TaskDialog] VK Mods - Лицензия: Плагин заблокирован.", output);
            Assert.Contains("Файл license.txt не найден", output);
            Assert.Contains("OnStartup: Failed", output);
        }
    }
}
