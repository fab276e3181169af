using System.Diagnostics;
using System.IO;
using IPProtectorUpdateConfiguration;
using Xunit;

namespace IPProtector.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Runs the updater as the app does: a copy in a data folder of its own, a process id that
        /// has ended, the app exe beside the libraries.
        /// </summary>
        static UpdaterConfiguration.State Update(string dir, params string[] sourceNames)
        {
            string source = Directory.CreateDirectory(Path.Combine(dir, "Tmp")).FullName + "/";
            string destination = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName + "/";
            string config = Path.Combine(dir, "IPProtectorUpdate.config");
            UConfiguration updaterConfig = new UConfiguration(config);
            FilesCollection files = new FilesCollection();
            foreach (string name in sourceNames)
            {
                FileElement file = new FileElement();
                file.SourcePath = source;
                file.SourceName = name;
                file.DestinationPath = destination;
                file.DestinationName = name;
                file.LogicType = 1;
                files.AddElement(file);
            }
            updaterConfig.Files = files;
            updaterConfig.Status = UpdaterConfiguration.State.ToUpdate;
            updaterConfig.SaveFiles();

            string updater = Path.Combine(dir, "PrivacyProtectorUpdater.exe");
            File.Copy(Path.Combine(Run.BinDir, "PrivacyProtectorUpdater.exe"), updater);
            Process ended = Process.Start("true");
            ended.WaitForExit();
            string app = Path.Combine(Run.BinDir, "PrivacyProtectorUpdater.exe");
            Run.Program(updater, string.Format("{0} \"{1}\" \"{2}\" \"{3}\"", ended.Id, config, app, Path.Combine(dir, "updater.log")));

            return new UConfiguration(config).Status;
        }

        [Fact]
        public void ListedFilesAreCopiedAndUpdatedRecorded()
        {
            string dir = Run.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "Tmp"));
            File.WriteAllText(Path.Combine(dir, "Tmp", "PPVpnPlugin.dll"), "plugin v2");
            File.WriteAllText(Path.Combine(dir, "Tmp", "IPProtectorCommon.dll"), "common v2");

            Assert.Equal(UpdaterConfiguration.State.Updated, Update(dir, "PPVpnPlugin.dll", "IPProtectorCommon.dll"));
            Assert.Equal("plugin v2", File.ReadAllText(Path.Combine(dir, "app", "PPVpnPlugin.dll")));
            Assert.Equal("common v2", File.ReadAllText(Path.Combine(dir, "app", "IPProtectorCommon.dll")));
            Assert.Contains("copied", File.ReadAllText(Path.Combine(dir, "updater.log")));
        }

        [Fact]
        public void AMissingSourceRecordsUpdateFail()
        {
            string dir = Run.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "Tmp"));
            File.WriteAllText(Path.Combine(dir, "Tmp", "PPVpnPlugin.dll"), "plugin v2");

            Assert.Equal(UpdaterConfiguration.State.UpdateFail, Update(dir, "PPVpnPlugin.dll", "Missing.dll"));
        }
    }
}
