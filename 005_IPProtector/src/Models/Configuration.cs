/*
 * Keeps the application's settings in a config file under the app data directory, opened as a
 * mapped exe configuration and read through section classes in the customSections group. Instance
 * builds one shared object when first read. If any settings property then fails to read, it
 * rewrites the file from the embedded default resource and builds the object again. The
 * constructor creates the directory and file as needed and fills in missing file hashes. Setters
 * mark a section for DPAPI protection and forced saving, and SaveConfiguration writes the whole
 * group to disk.
 */
using IPProtector.Properties;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace IPProtector.Models
{
    [Obfuscation(Exclude = true)]
    class Configuration : IConfiguration
    {
        /// <summary>
        /// Opened once in the constructor, and every property reads its section from this object.
        /// Changes made through setters stay here until SaveConfiguration calls Save.
        /// </summary>
        private System.Configuration.Configuration config;

        private static Configuration instance;
        public static Configuration Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Configuration();
                    //Sprawdzam czy w konfigu nie ma null'ów
                    try 
                    {
                        // Reading each public property forces every section to load and be cast,
                        // so a missing or mistyped section, or a null value such as FilesPath,
                        // throws here. The static Instance property is enumerated too, but
                        // instance is already set, so reading it returns the same object instead
                        // of recursing.
                        foreach(PropertyInfo propertyInfo in instance.GetType().GetProperties()) {
                            object val = propertyInfo.GetValue(instance, null);
                            val.GetType().GetProperties();
                        }
                    }
                    catch 
                    {
                        // Any failure replaces the file with the default resource and builds a
                        // fresh object, which is returned without being checked again.
                        CreateConfigFile();
                        instance = new Configuration();
                    }
                }
                return instance;
            }
        }

        [Obfuscation(Exclude = true)]
        public ServersCollection Servers
        {
            get {
                ConfigurationSectionGroup configGroup = config.GetSectionGroup("customSections");
                ConfigurationSection configurationSection = configGroup.Sections.Get("ServersConfiguration");
                // The as cast yields null if the section has another type, so this line throws
                // rather than returning null. The check in Instance depends on such throws.
                return (configurationSection as ServersConfiguration).Servers;
            }
        }

        [Obfuscation(Exclude = true)]
        public FilesCollection Files
        {
            get
            {
                ConfigurationSectionGroup configGroup = config.GetSectionGroup("customSections");
                ConfigurationSection configurationSection = configGroup.Sections.Get("FilesConfiguration");
                return (configurationSection as FilesConfiguration).Files;
            }
            set
            {

                ConfigurationSectionGroup configGroup = config.GetSectionGroup("customSections");
                FilesConfiguration filesConfiguration;
                filesConfiguration = (configGroup.Sections.Get("FilesConfiguration") as FilesConfiguration);
                filesConfiguration.Files = value;
                // Assigning the collection only marks the section; nothing reaches the disk until
                // SaveConfiguration runs.
                this.SaveConfigSection(filesConfiguration);
            }
        }

        [Obfuscation(Exclude = true)]
        public string FilesPath
        {
            get
            {
                ConfigurationSectionGroup configGroup = config.GetSectionGroup("customSections");
                ConfigurationSection cs = configGroup.Sections.Get("FilesConfiguration");
                return (cs as FilesConfiguration).Path;
            }
            set
            {

                ConfigurationSectionGroup configGroup = config.GetSectionGroup("customSections");
                FilesConfiguration filesConf;
                filesConf = (configGroup.Sections.Get("FilesConfiguration") as FilesConfiguration);
                filesConf.Path = value;
                this.SaveConfigSection(filesConf);
            }
        }

        [Obfuscation(Exclude = true)]
        public FilesCollection UpdatedFiles
        {
            get
            {
                ConfigurationSectionGroup configGroup = config.GetSectionGroup("customSections");
                ConfigurationSection configurationSection = configGroup.Sections.Get("FilesConfiguration");
                return (configurationSection as FilesConfiguration).UpdatedFiles;
            }
            set
            {

                ConfigurationSectionGroup configGroup = config.GetSectionGroup("customSections");
                FilesConfiguration filesConfiguration;
                filesConfiguration = (configGroup.Sections.Get("FilesConfiguration") as FilesConfiguration);
                filesConfiguration.UpdatedFiles = value;
                this.SaveConfigSection(filesConfiguration);
            }
        }

        [Obfuscation(Exclude = true)]
        public LogConfigCollection LoggerParams
        {
            get
            {
                ConfigurationSectionGroup configGroup = config.GetSectionGroup("customSections");
                ConfigurationSection configurationSection = configGroup.Sections.Get("LogConfiguration");
                return (configurationSection as LogConfiguration).LoggerParams;
            }
        }

        [Obfuscation(Exclude = true)]
        public LicenseParamsCollection License
        {
            get
            {
                ConfigurationSectionGroup configGroup = config.GetSectionGroup("customSections");
                ConfigurationSection configurationSection = configGroup.Sections.Get("LicenseConfiguration");
                return (configurationSection as LicenseConfiguration).LicenseParams;
            }
            set
            {
                ConfigurationSectionGroup configGroup = config.GetSectionGroup("customSections");
                LicenseConfiguration licenseConfiguration;
                licenseConfiguration = (configGroup.Sections.Get("LicenseConfiguration") as LicenseConfiguration);
                licenseConfiguration.LicenseParams = value;
                this.SaveConfigSection(licenseConfiguration);
            }
        }

        /// <summary>
        /// Overwrites any existing config file with the embedded default text, so all stored
        /// settings are discarded.
        /// </summary>
        private static void CreateConfigFile()
        {
            File.WriteAllText(Utils.AppConfigFileFullName, Resources.App);
        }

        private Configuration()
        {
            // The directory has to exist before the default file can be written into it.
            if (!Directory.Exists(Utils.AppDataDir))
            {
                Directory.CreateDirectory(Utils.AppDataDir);
            }
            if (!File.Exists(Utils.AppConfigFileFullName))
            {
                CreateConfigFile();
            }
            ExeConfigurationFileMap cnfgFile = new ExeConfigurationFileMap();
            cnfgFile.ExeConfigFilename = Utils.AppConfigFileFullName;
            try
            {
                // If the file cannot be opened, it is replaced with the default and opened again;
                // a second failure escapes the constructor.
                config = ConfigurationManager.OpenMappedExeConfiguration(cnfgFile, System.Configuration.ConfigurationUserLevel.None);
            }
            catch
            {
                CreateConfigFile();
                config = ConfigurationManager.OpenMappedExeConfiguration(cnfgFile, System.Configuration.ConfigurationUserLevel.None);
                // Saving at once runs every section of the fresh default file through
                // SaveConfigSection.
                this.SaveConfiguration();
            }

            try
            {
                // Only entries whose Hash is empty get a hash, computed from the file at
                // AppBaseDir plus FileName; entries with any other value are left as they are.
                foreach (var f in Files)
                {
                    if (f.Hash == string.Empty)
                    {
                        f.Hash = Utils.GetHash(null, Utils.AppBaseDir + f.FileName);
                    }
                }
                // The save runs even when no hash changed, so every section is re-protected and
                // rewritten on each construction that gets this far.
                this.SaveConfiguration();
            }
            catch
            {
                /*nie ma pliku .exe*/
            }
        }

        /// <summary>
        /// Writes every section of customSections, the same group the property accessors read from.
        /// </summary>
        public void SaveConfiguration() {
            SaveSectionGroup("customSections");
        }

        private void SaveConfigSection(ConfigurationSection section) {
            // A read-only section makes this throw instead of being skipped. Otherwise the section
            // is marked for encryption with the DPAPIProtection provider and for forced saving,
            // but not written; config.Save in SaveSectionGroup does the writing.
            if (!section.IsReadOnly()) {
                //  Encrypt the section.
                section.SectionInformation.ProtectSection("DPAPIProtection");

                // Force a save to happen regardless of whether the section is changed. This is not required.
                section.SectionInformation.ForceSave = true;

            } else {
                throw new Exception("Nie można zapisać sekcji konfiguracji!");
            }

        }

        private void SaveSectionGroup(string sectionGroupName) {
            // A missing group throws, with a message that includes the group name.
            ConfigurationSectionGroup configGroup = config.SectionGroups[sectionGroupName];

            if (configGroup != null) {

                foreach (ConfigurationSection section in configGroup.Sections) {
                    SaveConfigSection(section);
                }
                // Only the group need to be saved now, not each section. 
                config.Save(ConfigurationSaveMode.Full);


            } else {
                throw new Exception("W konfiguracji brak sekcji o nazwie: " + sectionGroupName);
            }
        }
    }
}
