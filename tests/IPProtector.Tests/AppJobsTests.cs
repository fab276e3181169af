/*
 * Runs the real app against the server process that StandIns starts once for the whole test class.
 * StartApp builds a fresh app folder, clears the singletons and writes settings that point at the
 * server's port, then initializes Root. Each test afterwards drives the view models or the plugin
 * service and checks them against the server's fixed answers: a refused licence, a refused code,
 * the files the app lacks, and what it sees of a loopback caller. WaitFor polls for work that
 * finishes on other threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using IPProtector.Models;
using IPProtector.Properties;
using IPProtector.Scanner.Objects;
using IPProtector.Scanner.ViewModels;
using IPProtector.ViewModels;
using IPProtectorCommon;
using IPProtectorUpdateConfiguration;
using Xunit;

namespace IPProtector.Tests
{
    /// <summary>
    /// The server stand-in (product server and scan API) on a free loopback port, serving a folder
    /// that holds a newer PPVpnPlugin.dll.
    /// </summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// A port the OS reported as free, handed to the server process as its listening port.
        /// </summary>
        internal readonly int Port;
        internal readonly string NewPlugin;
        private readonly Process server;

        public StandIns()
        {
            string folder = Run.TempDir();
            NewPlugin = Path.Combine(folder, "PPVpnPlugin.dll");
            // Appending one byte to the built plugin gives it a different MD5, so the server's
            // GetFiles treats it as a file the app does not have.
            File.WriteAllBytes(NewPlugin, File.ReadAllBytes(Path.Combine(Run.BinDir, "PPVpnPlugin.dll")).Concat(new byte[] { 2 }).ToArray());
            // Binding to port 0 lets the OS choose a free port, which is read back and released so
            // the server can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // Passes no geo-IP table argument, so the server reads geoip.txt beside its own
            // executable.
            server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Run.BinDir, "ServerStandIn.exe"), Port, folder))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The server prints its one "Listening on" line only after the listener has started,
            // so reading it blocks until requests can be served.
            server.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // The server loops forever, so it is killed when the class's tests are done.
            server.Kill();
        }
    }

    public class AppJobsTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;

        public AppJobsTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        static void WaitFor(Func<bool> condition)
        {
            // Tries at most 300 times with 100 ms between tries, about 30 seconds. The final
            // assert turns a timeout into a test failure.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// A first start from an installed app folder (the app, its libraries, the plugin and the
        /// updater), with settings that point at the stand-ins, joined by Root as
        /// MainViewModel.Initialize does.
        /// </summary>
        string StartApp(bool loadPlugins = true)
        {
            // The trailing slash matters because the app and these tests join file names onto this
            // path by plain concatenation.
            string app = Run.TempDir() + "/";
            foreach (string file in new[] { "IPProtector.exe", "IPProtectorCommon.dll", "IPProtectorUpdateConfiguration.dll", "Unity.Abstractions.dll", "Unity.Container.dll", "PPVpnPlugin.dll", "PrivacyProtectorUpdater.exe" })
                File.Copy(Path.Combine(Run.BinDir, file), app + file);
            Environment.CurrentDirectory = app;
            // Like the app's own domain (and unlike the test runner's), the base directory ends in
            // a separator: the app appends file names to it.
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AppDomain.CurrentDomain);
            if (!setup.ApplicationBase.EndsWith("/"))
                setup.ApplicationBase += "/";
            // These private static fields are reset by reflection, so the next Instance access
            // builds new objects that read this folder and its settings rather than those of an
            // earlier test.
            Run.SetStatic(typeof(Utils), "AppBaseDir", app);
            Run.SetStatic(typeof(Configuration), "instance", null);
            Run.SetStatic(typeof(PluginService), "instance", null);
            Run.SetStatic(typeof(MainViewModel), "instance", null);
            // Deleting the data folder drops the settings and log left by earlier tests, so each
            // start is a first start.
            if (Directory.Exists(Utils.AppDataDir))
                Directory.Delete(Utils.AppDataDir, true);
            Directory.CreateDirectory(Utils.AppDataDir);
            File.WriteAllText(Utils.AppConfigFileFullName, Resources.App.Replace("127.0.0.1:8090", "127.0.0.1:" + standIns.Port));

            Root.Instance.Init();
            // The download test passes false, so no plugin is loaded or holding the plugin file
            // while files are fetched.
            if (loadPlugins)
            {
                Utils.Resolve<IPluginService>().LoadPlugins();
                MainViewModel.Instance.LoadPluginsControls();
            }
            return app;
        }

        [Fact]
        public void ListedPluginLoadsAndIsInitializedUntilItsBytesChange()
        {
            string app = StartApp();

            Assert.Equal(new[] { "PPVpnPlugin" }, PluginService.Instance.PluginsNamesList);
            Assert.Contains("PPVpnPlugin: initialized", File.ReadAllText(Utils.AppLogFileFullname));

            // Changing the dll's bytes makes its hash differ from the one saved at the first
            // start. A fresh PluginService then refuses the plugin and logs the checksum error.
            File.AppendAllText(app + "PPVpnPlugin.dll", "changed");
            Run.SetStatic(typeof(PluginService), "instance", null);
            PluginService.Instance.LoadPlugins();

            Assert.Empty(PluginService.Instance.PluginsNamesList);
            Assert.Contains("PPVpnPlugin.dll has invalid checksum", File.ReadAllText(Utils.AppLogFileFullname));
        }

        [Fact]
        public void ConnectDisconnectTogglesThePluginAndTheHeader()
        {
            StartApp();
            MainViewModel viewModel = MainViewModel.Instance;
            Plugin plugin = PluginService.Instance.GetPluginByName("PPVpnPlugin");

            // Each execution flips the connection, so the second call returns the plugin, header
            // and tray icon to their disconnected values.
            viewModel.ConnectDisconnectCommand.Execute(null);
            Assert.Equal(PluginState.Enabled, plugin.State);
            Assert.Equal("Disconnect", viewModel.ConnectDisconnectHeader);
            Assert.Equal("/Resources/Icons/privacyprotector.ico", viewModel.IconTrayBar);

            viewModel.ConnectDisconnectCommand.Execute(null);
            Assert.Equal(PluginState.Disabled, plugin.State);
            Assert.Equal("Connect", viewModel.ConnectDisconnectHeader);
            Assert.Equal("/Resources/Icons/privacyprotector_red.ico", viewModel.IconTrayBar);
        }

        [Fact]
        public void RefusedLicenceCheckLeavesTheAppFree()
        {
            StartApp();
            // The saved type is set to PRO first, so the assertions show the refused licence check
            // writing FREE back.
            Configuration.Instance.License["Type"].Value = "PRO";
            Configuration.Instance.SaveConfiguration();

            MainViewModel.Instance.CheckLicense();

            Assert.Equal(IPProtector.Objects.License.Types.FREE, MainViewModel.Instance.PluginLicense.Type);
            Assert.Equal("FREE", Configuration.Instance.License["Type"].Value);
            Assert.Equal("BelriTix FREE", ScannerViewModel.Instance.TB_VersionHeader);
            Assert.Contains("No licence is registered for this user.", MainViewModel.Instance.L_Status);
            Assert.Contains("PPVpnPlugin: PRO set to False", File.ReadAllText(Utils.AppLogFileFullname));
        }

        [Fact]
        public void ActivationCodeIsCheckedThenRefused()
        {
            StartApp();
            MainViewModel viewModel = MainViewModel.Instance;

            // "ab1" has three characters, so it fails the local six-character check, and the
            // progress stays at 0.
            viewModel.TB_Code = "ab1";
            viewModel.SetCodeCommand.Execute(null);
            Assert.Contains("Code value: 'ab1' is invalid! Please enter the 6 alphanumeric characters.", viewModel.L_Status);
            Assert.Equal(0, viewModel.UpgradeProgress);

            viewModel.TB_Code = "AB12cd";
            viewModel.SetCodeCommand.Execute(null);
            // "AB12cd" passes the local check and reaches the server, which refuses every SetCode.
            // The command finishes on another thread, so the test waits for both the refusal text
            // and the command becoming executable again.
            WaitFor(() => viewModel.L_Status.Contains("The activation code was not accepted.") && viewModel.SetCodeCommand.CanExecute(null));
            Assert.Contains("Code activation faild.", viewModel.L_Status);
            Assert.Equal(0, viewModel.UpgradeProgress);
        }

        [Fact]
        public void UpdateCheckDownloadsANewerPluginOnce()
        {
            StartApp(false);

            // The server answers every file in its folder whose MD5 is not among the hashes the
            // request sends. The one-byte-longer plugin is the only such file.
            CommandResponses first = PluginService.Instance.DownloadFiles();

            Assert.True((bool)first.Values["IsNewFiles"]);
            Assert.Equal(File.ReadAllBytes(standIns.NewPlugin), File.ReadAllBytes(Utils.AppDataTmpDir + "PPVpnPlugin.dll"));
            Assert.Equal(Run.Md5(standIns.NewPlugin), Configuration.Instance.UpdatedFiles.GetElementByBame("PPVpnPlugin.dll").Hash);
            UConfiguration updater = new UConfiguration(Utils.UpdaterConfigFileFullName);
            Assert.Equal(UpdaterConfiguration.State.ToUpdate, updater.Status);
            Assert.Equal("PPVpnPlugin.dll", updater.Files.OfType<IPProtectorUpdateConfiguration.FileElement>().Single().SourceName);

            // The second request carries the new plugin's hash, so the server skips that file and
            // nothing new arrives.
            Assert.False((bool)PluginService.Instance.DownloadFiles().Values["IsNewFiles"]);
        }

        [Fact]
        public void DisconnectedScanShowsWhatTheStandInsSee()
        {
            StartApp();
            // Port 5900 is on the server's list of ports it probes. Listening on it makes the
            // ports check report an open port; if the port is already taken, it counts as open
            // anyway.
            TcpListener openPort = new TcpListener(IPAddress.Loopback, 5900);
            try { openPort.Start(); } catch (SocketException) { /* already open */ }
            ScannerViewModel scanner = ScannerViewModel.Instance;

            scanner.ScanCommand.Execute(null);
            WaitFor(() => !scanner.IsScanning);
            openPort.Stop();

            // Flattens top-level rows and their children, so a title can be found at either level;
            // Single fails on a missing or repeated title.
            Func<string, ScannerObject> row = title => scanner.ScannerObjectCollection.SelectMany(o => o.Children.Concat(new[] { o })).Single(o => o.BaseTitle == title);
            // The server sees the app as a loopback caller and looks its city and ISP up in its
            // geo-IP table.
            Assert.Equal("127.0.0.1", row("Your IP address").PostTitle);
            Assert.Equal(ScannerObject.ScannState.PROBLEM, row("Your IP address").CurrentState);
            Assert.Equal("Localhost", row("Your ISP location").PostTitle);
            Assert.Equal("Loopback", row("Internet Service Provider").PostTitle);
            Assert.Equal("At risk", row("Your internet activity").PostTitle);
            Assert.Equal("Disconnected", row("BelriTix state").PostTitle);
            // Compares to six decimal places, since the progress is a floating-point sum of steps.
            Assert.Equal(100, scanner.ScanProgress, 6);
            Assert.Equal("Number of problems found: " + scanner.ScannerObjectCollection.Sum(o => o.ThreatsCount), scanner.ScanReport);
        }
    }
}
