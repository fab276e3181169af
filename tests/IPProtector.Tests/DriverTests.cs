/*
 * Runs the driver tool and the install launcher under mono with an environment that sends every
 * record the fake system components write into this test's own state and event-log folders. Each
 * test then reads those records (the netcfg component file and the regsvr32 list) and the
 * event-log files to see what was installed or removed. Uninstall tests install first, since
 * removal is checked against what installation left.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace IPProtector.Tests
{
    /// <summary>
    /// The driver tool (001) and the install launcher (002) over the stand-ins: NetCfgLib.dll with
    /// the PPFlt device, regsvr32 and the driver package, each run with a state folder of its own.
    /// </summary>
    public class DriverTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets empty state and
        /// event-log folders.
        /// </summary>
        readonly string state = Run.TempDir();
        /// <summary>
        /// MONO_EVENTLOG_TYPE set to local and this folder makes Mono's EventLog write entries as
        /// files here, which the install test reads back.
        /// </summary>
        readonly string eventLog = Run.TempDir();

        /// <summary>
        /// Returns flat name/value pairs; extra pairs passed in are appended after the shared
        /// three.
        /// </summary>
        string[] Env(params string[] more)
        {
            return new[] {
                "MONO_CONFIG", Path.Combine(Run.StubsDir, "mono-config"),
                "MONO_EVENTLOG_TYPE", "local:" + eventLog,
                "STANDIN_STATE", state,
            }.Concat(more).ToArray();
        }

        /// <summary>
        /// A copy of the folder where the build puts DriverInstalator.exe with the package.
        /// </summary>
        static string Package()
        {
            // The tool's build folder sits beside the stubs folder, under
            // 001_DriverInstalator/bin, then the name of BinDir's parent folder, then net48. For
            // example, a BinDir of .../bin/Debug/net48 selects the Debug build.
            string built = Path.Combine(Path.GetDirectoryName(Run.StubsDir), "001_DriverInstalator", "bin", new DirectoryInfo(Run.BinDir).Parent.Name, "net48");
            string package = Run.TempDir();
            foreach (string file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(package, Path.GetFileName(file)));
            return package;
        }

        string Record(string name)
        {
            string file = Path.Combine(state, name);
            // A missing record reads as an empty string, so "never written" and "emptied" compare
            // the same.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        string Tool(string package, string option)
        {
            // The working folder is a fresh temporary folder rather than the package, so the tool
            // is run away from its own files.
            return Run.Command("mono", "\"" + Path.Combine(package, "DriverInstalator.exe") + "\" " + option, Run.TempDir(), Env());
        }

        [Fact]
        public void InstallRecordsTheComponentOpensTheDeviceAndRegistersWodVpn()
        {
            string package = Package();

            Assert.Equal("OK", Tool(package, "-i").Trim());

            // The component record lists the driver inf and then the miniport inf, each followed
            // by a newline.
            Assert.Equal("driver " + package + "/netsf.inf\ninf " + package + "/netsf_m.inf\n", Record("netcfg/pp_ppflt"));
            // The install writes the wodVPN files at the file-system root, which is checked here
            // and again after uninstalling.
            Assert.True(File.Exists("/wodVPN.ocx") && File.Exists("/wodVPN.dll"));
            Assert.Equal("/wodVPN.ocx\n/wodVPN.dll\n", Record("regsvr32.registered"));
            string log = string.Join("\n", Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
            // Each step is checked only for presence somewhere in the combined event-log text, not
            // for its order.
            foreach (string step in new[] { "COM initialize: OK.", "Driver install: OK.", "Miniport install: OK.", "Checking driver. PASSED", "COM unitialize: OK." })
                Assert.Contains(step, log);
        }

        [Fact]
        public void InstallWithoutTheDriverInfFailsAndLeavesNothingInstalled()
        {
            string package = Package();
            // Removing the driver inf makes "-i" print FAILED, and no component record may remain.
            File.Delete(Path.Combine(package, "netsf.inf"));

            Assert.Equal("FAILED", Tool(package, "-i").Trim());
            Assert.False(File.Exists(Path.Combine(state, "netcfg", "pp_ppflt")));
        }

        [Fact]
        public void UninstallRemovesTheComponentRegistrationsAndFiles()
        {
            string package = Package();
            // Installs first so that uninstalling has a component, registrations and files to
            // remove.
            Assert.Equal("OK", Tool(package, "-i").Trim());

            Assert.Equal("OK", Tool(package, "-u").Trim());

            Assert.False(File.Exists(Path.Combine(state, "netcfg", "pp_ppflt")));
            Assert.Equal("", Record("regsvr32.registered"));
            Assert.False(File.Exists("/wodVPN.ocx") || File.Exists("/wodVPN.dll"));
        }

        /// <summary>
        /// The launcher in a setup folder of its own, with the environment its runs need there.
        /// </summary>
        string[] Launcher(out string setup)
        {
            setup = Run.TempDir();
            File.Copy(Path.Combine(Run.BinDir, "DriverIntallLaucher.dll"), Path.Combine(setup, "DriverIntallLaucher.dll"));
            // Adds the Driver folder that the launcher unpacks into to the native library search
            // path for its runs.
            return Env("LD_LIBRARY_PATH", Path.Combine(setup, "Driver"));
        }

        static string Installutil(string setup, string[] env)
        {
            // Runs Mono's installutil from a fixed path, inside the setup folder where the
            // launcher dll was copied.
            return Run.Command("mono", "/usr/lib/mono/4.5/installutil.exe DriverIntallLaucher.dll", setup, env);
        }

        [Fact]
        public void LauncherUnpacksAndInstallsThroughInstallutilAndUninstalls()
        {
            string setup;
            string[] env = Launcher(out setup);

            string output = Installutil(setup, env);

            Assert.DoesNotContain("Can not create installer", output);
            foreach (string file in new[] { "DriverInstalator.exe", "NetCfgLib.dll", "netsf.inf", "netsf_m.inf", "netsf.cat", "netsf_m.cat", "PPFlt.sys", "wodVPN.dll", "wodVPN.ocx", "msvcr100d.dll" })
                Assert.True(File.Exists(Path.Combine(setup, "Driver", file)), file);
            // StartsWith is used because the miniport inf line follows the driver line in the
            // record.
            Assert.StartsWith("driver " + setup + "/Driver/netsf.inf", Record("netcfg/pp_ppflt"));

            // Mono's installutil /u runs Install, so Uninstall is called as Windows' installutil does.
            Run.Command("csharp", "-r:System.Configuration.Install.dll -r:./DriverIntallLaucher.dll -e 'new DriverIntallLaucher.DriverIntallLaucherInstaller().Uninstall(new System.Collections.Hashtable());'", setup, env);
            Assert.False(File.Exists(Path.Combine(state, "netcfg", "pp_ppflt")));
        }

        [Fact]
        public void AFailedToolFailsTheLauncherInstall()
        {
            string setup;
            string[] env = Launcher(out setup);
            // Another live program holds the network configuration's write lock.
            File.WriteAllText(Path.Combine(state, "netcfg.lock"), System.Diagnostics.Process.GetCurrentProcess().Id + " other program\n");

            string output = Installutil(setup, env);

            Assert.Contains("Can not create installer", output);
            // The failed install is rolled back, and no component is recorded.
            Assert.Contains("OnAfterRollback", output);
            Assert.Equal("", Record("netcfg/pp_ppflt"));
        }

        [Fact]
        public void AFileThatCannotBeUnpackedFailsTheLauncherInstallBeforeTheToolRuns()
        {
            string setup;
            string[] env = Launcher(out setup);
            // A folder stands where the driver file is to be written.
            Directory.CreateDirectory(Path.Combine(setup, "Driver", "PPFlt.sys"));

            Assert.Contains("Can not create installer", Installutil(setup, env));
            Assert.Equal("", Record("netcfg/pp_ppflt"));
            // No wodVPN.ocx may be left in the setup folder after the failed install.
            Assert.False(File.Exists(Path.Combine(setup, "wodVPN.ocx")));
        }
    }
}
