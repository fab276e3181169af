using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace IPProtector.Tests
{
    public class InstallerTests
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// .NET's Installer.Install and Uninstall end in OnAfterInstall and OnAfterUninstall;
        /// Mono's call neither, so this runs them as .NET does.
        /// </summary>
        class MsiRun : IPProtectorInstaller
        {
            internal void InstallAsMsi(IDictionary state)
            {
                Install(state);
                OnAfterInstall(state);
            }

            internal void UninstallAsMsi(IDictionary state)
            {
                Uninstall(state);
                OnAfterUninstall(state);
            }
        }

        static object AutoStart()
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                return run == null ? null : run.GetValue("BelriTix");
        }

        [Fact]
        public void CommitSetsAutostartAndUninstallRemovesItWithTheAppData()
        {
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IPProtector");
            Directory.CreateDirectory(appData);
            MsiRun installer = new MsiRun();
            // As the MSI hands it over (Mono's InstallContext parses "name=value" to "true").
            installer.Context = new InstallContext();
            installer.Context.Parameters["setautostart"] = "1";
            Hashtable state = new Hashtable();

            // OnAfterInstall clears the app data, then opens the thank-you page; Mono 6.8 cannot
            // open an address (its shell-execute fallback to xdg-open never runs).
            Exception browser = Record.Exception(() => installer.InstallAsMsi(state));
            Assert.True(browser == null || browser is Win32Exception);
            Assert.False(Directory.Exists(appData));
            installer.Commit(state);

            Assert.Equal(typeof(IPProtectorInstaller).Assembly.Location + " -autorun", AutoStart());

            Directory.CreateDirectory(appData);
            installer.UninstallAsMsi(state);

            Assert.Null(AutoStart());
            Assert.False(Directory.Exists(appData));
        }

        [Fact]
        public void AutostartWithoutAPathNamesTheExeAsItsFolderIsNamed()
        {
            string dir = Path.Combine(Run.TempDir(), "Program Files");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "IPProtector.exe");
            File.Copy(typeof(IPProtectorInstaller).Assembly.Location, exe);

            // Mono keeps a process's registry in memory, so the Run entry is read in the same run.
            string entry = Run.Command("csharp", "-r:System.Configuration.Install.dll \"-r:" + exe + "\" -e 'IPProtector.IPProtectorInstaller.SetAutoStart();"
                + " print(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@\"" + RunKey + "\").GetValue(\"BelriTix\")); IPProtector.IPProtectorInstaller.UnSetAutoStart();'", null);

            Assert.Equal(exe + " -autorun", entry.Trim());
        }
    }
}
