/*
 * Tests Installer's install, uninstall and relaunch check inside a private temp root. Each test
 * points XDG_DATA_HOME and XDG_CONFIG_HOME at the temp root and asserts that both Installer
 * folders landed there. Dispose restores the variables and removes the registry entry and the
 * root. These variables and the registry key are shared by the whole process, which is why the
 * assembly attribute runs tests one at a time.
 */
using System;
using System.IO;
using Microsoft.Win32;
using QuasaVik.Prestarter;
using QuasaVik.Setup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuasaVik.Tests
{
    /// <summary>
    /// Установка и удаление через Installer, как их вызывает MainWindow установщика.
    /// LocalAppData и AppData под Mono берутся из XDG_DATA_HOME и XDG_CONFIG_HOME:
    /// на время теста они ведут во временную папку.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private const string EntryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuasaVik";

        private readonly string root = Path.Combine(Path.GetTempPath(), "quasavik-setup-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the values from before
        /// this test redirected them.
        /// </summary>
        private readonly string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SetupTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
            // Fails before anything is written if the redirect did not reach Installer's paths.
            Assert.StartsWith(root, Installer.InstallDir);
            Assert.StartsWith(root, Installer.GameDataDir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            // Does not throw when the key is missing, so Dispose also works for tests that never
            // created the entry.
            Registry.CurrentUser.DeleteSubKeyTree(EntryPath, throwOnMissingSubKey: false);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        [Fact]
        public void InstallWritesPrestarterUninstallerAndEntry()
        {
            Installer.Install(false, false);

            // The installed prestarter must be a byte-for-byte copy of the built assembly.
            string builtPrestarter = typeof(PrestarterLogic).Assembly.Location;
            Assert.Equal(File.ReadAllBytes(builtPrestarter), File.ReadAllBytes(Path.Combine(Installer.InstallDir, "QuasaVik_Prestarter.exe")));
            Assert.True(File.Exists(Path.Combine(Installer.InstallDir, "unins000.exe")));
            Assert.True(Installer.IsInstalled);

            using (var key = Registry.CurrentUser.OpenSubKey(EntryPath))
            {
                Assert.NotNull(key);
                Assert.Equal("1.1.0", key.GetValue("DisplayVersion"));
                // The uninstaller path is quoted so that spaces in it survive, and it is followed
                // by --uninstall.
                Assert.Equal("\"" + Path.Combine(Installer.InstallDir, "unins000.exe") + "\" --uninstall", key.GetValue("UninstallString"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UninstallRemovesFolderAndEntryAndGameDataOnlyWithPurge(bool purge)
        {
            Installer.Install(false, false);
            Directory.CreateDirectory(Installer.GameDataDir);
            // A file in the game data folder, which only a purge may remove.
            File.WriteAllText(Path.Combine(Installer.GameDataDir, "prestarter_region.txt"), "ru");

            Installer.Uninstall(Installer.InstallDir, purge);

            Assert.False(Directory.Exists(Installer.InstallDir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(EntryPath));
            // The game data folder remains exactly when purge is false.
            Assert.Equal(!purge, Directory.Exists(Installer.GameDataDir));
        }

        [Fact]
        public void RelaunchFromTempIsNotNeededOutsideTheInstallFolder()
        {
            Installer.Install(false, false);

            // The test host is not running from the install folder, so no relaunch happens and the
            // installation is left in place.
            Assert.False(Installer.RelaunchFromTemp(Installer.InstallDir, false));
            Assert.True(Installer.IsInstalled);
        }
    }
}
