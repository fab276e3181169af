/*
 * Checks how the Configuration singleton builds, saves and rebuilds the app's settings. Each test
 * points Utils at a fresh temporary app folder and clears the cached instance by reflection, so
 * the next Instance access reads from disk again.
 */
using System;
using System.IO;
using IPProtector.Models;
using IPProtectorCommon;
using Xunit;

namespace IPProtector.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// An app folder with the two listed files, and no Configuration loaded yet.
        /// </summary>
        static string AppFolder()
        {
            string app = Run.TempDir() + "/";
            // The file contents only need to be fixed, so that their MD5 can be computed here and
            // compared with the hash the configuration stores.
            File.WriteAllText(app + "PPVpnPlugin.dll", "plugin");
            File.WriteAllText(app + "PrivacyProtectorUpdater.exe", "updater");
            Run.SetStatic(typeof(Utils), "AppBaseDir", app);
            Run.SetStatic(typeof(Configuration), "instance", null);
            return app;
        }

        [Fact]
        public void FirstStartWritesTheTemplateReadsItAndHashesListedFiles()
        {
            string app = AppFolder();
            // With no settings file on disk, Instance has to write the template before reading it.
            if (File.Exists(Utils.AppConfigFileFullName))
                File.Delete(Utils.AppConfigFileFullName);
            string md5 = Run.Md5(app + "PPVpnPlugin.dll");

            Configuration configuration = Configuration.Instance;

            Assert.Equal("http://127.0.0.1:8090/", configuration.Servers["Main"].Address);
            Assert.Equal(md5, configuration.Files.GetElementByBame("PPVpnPlugin.dll").Hash);
            Assert.Equal((int)DictionaryLogicType.Starter, configuration.Files.GetElementByBame("PrivacyProtectorUpdater.exe").LogicType);
            Assert.Equal("FREE", configuration.License["Type"].Value);
            Assert.NotNull(configuration.License["ExpirationDate"]);
            string saved = File.ReadAllText(Utils.AppConfigFileFullName);
            // The saved file must name the protection provider and must not show the listed file
            // names, meaning the files section is written encrypted rather than in plain text.
            Assert.Contains("configProtectionProvider=\"DPAPIProtection\"", saved);
            Assert.DoesNotContain("PPVpnPlugin", saved);

            // Clearing the instance forces a second load from the encrypted file, which must
            // decrypt to the same hash.
            Run.SetStatic(typeof(Configuration), "instance", null);
            Assert.Equal(md5, Configuration.Instance.Files.GetElementByBame("PPVpnPlugin.dll").Hash);
        }

        [Fact]
        public void ADamagedFileIsRebuiltFromTheTemplate()
        {
            AppFolder();
            Directory.CreateDirectory(Utils.AppDataDir);
            // Covers both XML that cannot be parsed and a well-formed file that has no sections.
            // Each must fall back to the template's ScanApi address.
            foreach (string damaged in new[] { "<configuration><customSections>", "<configuration />" })
            {
                File.WriteAllText(Utils.AppConfigFileFullName, damaged);
                Run.SetStatic(typeof(Configuration), "instance", null);

                Assert.Equal("http://127.0.0.1:8090/scan/", Configuration.Instance.Servers["ScanApi"].Address);
            }
        }
    }
}
