/*
 * Defines the updater's file list as a custom configuration section and wraps the file that holds
 * it. The application adds FileElements (a source and a destination, each a folder plus a name) to
 * Files and calls SaveFiles; the updater opens the same file through UConfiguration, copies each
 * entry and writes the outcome into Status. UConfiguration keeps the opened Configuration object,
 * and all reads and writes pass through the section it holds, so changes stay in memory until
 * SaveFiles.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace IPProtectorUpdateConfiguration
{
    /// <summary>
    /// One file for the updater to copy from SourcePath+SourceName to DestinationPath+DestinationName.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class FileElement : ConfigurationElement
    {
        [ConfigurationProperty("sourcePath", IsRequired = true)]
        public String SourcePath
        {
            get { return (String)this["sourcePath"]; }
            set { this["sourcePath"] = value; }
        }

        [ConfigurationProperty("sourceName", IsRequired = true)]
        public String SourceName
        {
            get { return (String)this["sourceName"]; }
            set { this["sourceName"] = value; }
        }

        [ConfigurationProperty("destinationPath", IsRequired = true)]
        public String DestinationPath
        {
            get { return (String)this["destinationPath"]; }
            set { this["destinationPath"] = value; }
        }

        [ConfigurationProperty("destinationName", IsRequired = true)]
        public String DestinationName
        {
            get { return (String)this["destinationName"]; }
            set { this["destinationName"] = value; }
        }

        /// <summary>
        /// Optional; it holds the same file kind number as DictionaryLogicType.
        /// </summary>
        [ConfigurationProperty("logicType", IsRequired = false)]
        public int LogicType
        {
            get { return (int)this["logicType"]; }
            set { this["logicType"] = value; }
        }
    }

    /// <summary>
    /// Files are keyed by their destination, so one destination is written once.
    /// </summary>
    [Obfuscation(Exclude = true)]
    [ConfigurationCollection(typeof(FileElement))]
    public class FilesCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new FileElement();
        }

        protected override Object GetElementKey(ConfigurationElement element)
        {
            // Path and name are joined with no separator, so DestinationPath must end with one;
            // "C:\app\" with "x.dll" gives "C:\app\x.dll", and "C:\app\x" with ".dll" gives the
            // same key.
            return ((FileElement)element).DestinationPath + ((FileElement)element).DestinationName;
        }

        public void AddElement(ConfigurationElement element)
        {
            // A second element with an existing destination key throws rather than replacing the
            // first.
            BaseAdd(element);
        }
    }

    [Obfuscation(Exclude = true)]
    public class UpdaterConfiguration : ConfigurationSection
    {
        /// <summary>
        /// The updater sets Updated when every copy succeeds and UpdateFail when any copy fails.
        /// </summary>
        public enum State { Unknown, Updated, UpdateFail, ToUpdate }

        /// <summary>
        /// A file without the status attribute reads as Unknown.
        /// </summary>
        [ConfigurationProperty("status", DefaultValue = State.Unknown)]
        public State Status
        {
            get { return (State)this["status"]; }
            set { this["status"] = value; }
        }

        [ConfigurationProperty("Files")]
        public FilesCollection Files
        {
            get { return (FilesCollection)base["Files"]; }
            set { this["Files"] = value; }
        }
    }

    /// <summary>
    /// The list of downloaded files that the application writes and the updater applies, kept in
    /// the section "UpdaterConfiguration" of the file given at construction.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class UConfiguration
    {
        private const string SectionName = "UpdaterConfiguration";
        /// <summary>
        /// The opened file; every section read and the final save go through this one object.
        /// </summary>
        private System.Configuration.Configuration config;

        /// <summary>
        /// A missing file is created with an empty list and status Unknown.
        /// </summary>
        public UConfiguration(string configFileFullName)
        {
            if (!File.Exists(configFileFullName))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(configFileFullName));
                // A bare configuration root is enough for the mapped file to open; the section
                // itself is added below.
                File.WriteAllText(configFileFullName, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n</configuration>\n");
            }
            ExeConfigurationFileMap cnfgFile = new ExeConfigurationFileMap();
            cnfgFile.ExeConfigFilename = configFileFullName;
            config = ConfigurationManager.OpenMappedExeConfiguration(cnfgFile, ConfigurationUserLevel.None);
            // The added section exists only in memory until SaveFiles writes it.
            if (config.GetSection(SectionName) == null)
            {
                config.Sections.Add(SectionName, new UpdaterConfiguration());
            }
        }

        private UpdaterConfiguration Section
        {
            // Fetched from config on each use, so it is the loaded section or the one added in the
            // constructor.
            get { return (UpdaterConfiguration)config.GetSection(SectionName); }
        }

        public FilesCollection Files
        {
            get { return Section.Files; }
            set { Section.Files = value; }
        }

        public UpdaterConfiguration.State Status
        {
            get { return Section.Status; }
            set { Section.Status = value; }
        }

        /// <summary>
        /// Writes the list and the status to the file.
        /// </summary>
        public void SaveFiles()
        {
            // ForceSave writes the section even when nothing in it changed, and Full mode writes
            // its properties too, defaults such as status Unknown included.
            Section.SectionInformation.ForceSave = true;
            config.Save(ConfigurationSaveMode.Full);
        }
    }
}
