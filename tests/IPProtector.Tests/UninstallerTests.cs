using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace IPProtector.Tests
{
    public class UninstallerTests
    {
        const string DriverCode = "{11111111-2222-3333-4444-555555555555}";
        const string AppCode = "{AAAAAAAA-2222-3333-4444-555555555555}";

        /// <summary>
        /// No install record left over from another test.
        /// </summary>
        static void NoInstallRecord()
        {
            using (RegistryKey software = Registry.LocalMachine.CreateSubKey("Software"))
                software.DeleteSubKeyTree("dalraTra", false);
        }

        static string[] Removed(string log)
        {
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        [Fact]
        public void UninstallRemovesProductsKeysAndFolders()
        {
            string tmp = Run.TempDir(), log = Path.Combine(tmp, "msiexec.log");
            string appBase = Directory.CreateDirectory(Path.Combine(tmp, "app")).FullName;
            File.WriteAllText(Path.Combine(appBase, "IPProtector.exe"), "");
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IPProtector");
            Directory.CreateDirectory(appData);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\dalraTra\Ricco"))
            {
                key.SetValue("AppBaseDir", appBase);
                key.SetValue("driverInstallerId", DriverCode);
            }

            Run.Program("IPProtectorUninstaller.exe", "-u \"" + AppCode + "\"", "MSIEXEC_LOG", log);

            Assert.Equal(new[] { DriverCode, AppCode }, Removed(log));
            Assert.False(Directory.Exists(appData));
            Assert.False(Directory.Exists(appBase));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\dalraTra"));
        }

        [Fact]
        public void CodesThatAreNotGuidsAndShortCommandLinesRemoveNothing()
        {
            NoInstallRecord();
            string log = Path.Combine(Run.TempDir(), "msiexec.log");
            Run.Program("IPProtectorUninstaller.exe", "-u \"not-a-code\"", "MSIEXEC_LOG", log);
            Run.Program("IPProtectorUninstaller.exe", "-u", "MSIEXEC_LOG", log);
            Assert.Empty(Removed(log));
        }

        [Fact]
        public void CopyStartsTheTempCopyWithUninstall()
        {
            NoInstallRecord();
            string log = Path.Combine(Run.TempDir(), "msiexec.log");
            string copy = Path.Combine(Path.GetTempPath(), "IPProtectorUninstaller.exe");
            File.Delete(copy);

            Run.Program("IPProtectorUninstaller.exe", "-c \"" + AppCode + "\"", "MSIEXEC_LOG", log);

            Assert.True(File.Exists(copy));
            for (int i = 0; i < 100 && Removed(log).Length == 0; i++) Thread.Sleep(200);
            Assert.Equal(new[] { AppCode }, Removed(log));
        }
    }
}
