/*
 * Defines the application's own file list as a configuration section. FilesConfiguration holds two
 * FilesCollections of FileElements, each keyed by the file's name, and a required Path.
 * FilesCollection adds typed lookup, add, replace and remove on top of
 * ConfigurationElementCollection, and a typed enumerator so callers get FileElement items
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;

namespace IPProtector.Models
{
    /// <summary>
    /// A listed file of the application; LogicType holds a DictionaryLogicType value.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal class FileElement : ConfigurationElement
    {
        /// <summary>
        /// The name is the key of its collection, so two files cannot share it.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public String Name
        {
            get { return (String)this["name"]; }
            set { this["name"] = value; }
        }
        [ConfigurationProperty("fileName", IsRequired = true)]
        public String FileName
        {
            get { return (String)this["fileName"]; }
            set { this["fileName"] = value; }
        }
        [ConfigurationProperty("hash", IsRequired = false)]
        public String Hash
        {
            get { return (String)this["hash"]; }
            set { this["hash"] = value; }
        }
        [ConfigurationProperty("versionNr", IsRequired = false)]
        public String VersionNr
        {
            get { return (String)this["versionNr"]; }
            set { this["versionNr"] = value; }
        }
        /// <summary>
        /// Absent from the file for files without a kind; 1 means Assembly and 2 Starter.
        /// </summary>
        [ConfigurationProperty("logicType", IsRequired = false)]
        public int LogicType
        {
            get { return (int)this["logicType"]; }
            set { this["logicType"] = value; }
        }
    }

    [Obfuscation(Exclude = true)]
    [ConfigurationCollection(typeof(FileElement))]
    internal class FilesCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new FileElement();
        }

        protected override Object GetElementKey(ConfigurationElement element)
        {
            // Keyed by name, where the updater's collection is keyed by destination.
            return ((FileElement)element).Name;
        }

        /// <summary>
        /// Returns null when no file has that name.
        /// </summary>
        public FileElement GetElementByBame(String name)
        {
            return (FileElement)BaseGet(name);
        }

        public void AddElement(ConfigurationElement element)
        {
            // Throws when an element with the same name is already in the collection; SetElement
            // replaces instead.
            BaseAdd(element);
        }

        /// <summary>
        /// An existing file of the same name is replaced.
        /// </summary>
        public void SetElement(ConfigurationElement element)
        {
            // Passing false lets BaseAdd replace an element of that name instead of throwing.
            BaseAdd(element, false);
        }

        public void RemoveElement(ConfigurationElement element)
        {
            // Removes by the element's name, so any element carrying that name removes the stored
            // one.
            BaseRemove(GetElementKey(element));
        }

        /// <summary>
        /// Typed, so that foreach with var gives FileElement.
        /// </summary>
        public new IEnumerator<FileElement> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                // Items are read by index one at a time as the caller asks for them.
                yield return (FileElement)BaseGet(i);
            }
        }
    }

    /// <summary>
    /// Files: the application's listed files; UpdatedFiles: downloaded files waiting for the
    /// updater; Path: the folder both are read from.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal class FilesConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("Files")]
        [Obfuscation(Exclude = true)]
        public FilesCollection Files
        {
            get { return (FilesCollection)base["Files"]; }
            set { this["Files"] = value; }
        }

        /// <summary>
        /// The same element type as Files, keyed by name, so each file waits at most once.
        /// </summary>
        [ConfigurationProperty("UpdatedFiles")]
        [Obfuscation(Exclude = true)]
        public FilesCollection UpdatedFiles
        {
            get { return (FilesCollection)base["UpdatedFiles"]; }
            set { this["UpdatedFiles"] = value; }
        }

        /// <summary>
        /// Required, so a section without this attribute fails when it is read.
        /// </summary>
        [ConfigurationProperty("Path", IsRequired = true)]
        [Obfuscation(Exclude = true)]
        public String Path
        {
            get { return (String)this["Path"]; }
            set { this["Path"] = value; }
        }
    }
}
