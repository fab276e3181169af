/*
 * Defines two configuration sections read through System.Configuration: LogConfiguration exposes a
 * LoggerParams collection, and LicenseConfiguration exposes a LicenseParams collection of
 * key/value elements. LicenseParamsCollection adds helpers to look up, add, replace and remove
 * entries by key, so license values can be changed in code as well as read.
 */
using System;
using System.Configuration;
using System.Reflection;

namespace IPProtector.Models
{
    [Obfuscation(Exclude = true)]
    internal class LogConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("LoggerParams")]
        [Obfuscation(Exclude = true)]
        public LogConfigCollection LoggerParams
        {
            get { return (LogConfigCollection)base["LoggerParams"]; }
        }
    }

    [Obfuscation(Exclude = true)]
    internal class LicenseConfigElement : ConfigurationElement
    {
        /// <summary>
        /// Required and used as the collection key, so each entry must carry a distinct key; Value
        /// may be omitted.
        /// </summary>
        [ConfigurationProperty("key", IsRequired = true, IsKey = true)]
        public String Key
        {
            get { return (String)this["key"]; }
            set { this["key"] = value; }
        }
        [ConfigurationProperty("value", IsRequired = false, IsKey = false)]
        public String Value
        {
            get { return (String)this["value"]; }
            set { this["value"] = value; }
        }
    }

    [Obfuscation(Exclude = true)]
    [ConfigurationCollection(typeof(LicenseConfigElement))]
    internal class LicenseParamsCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new LicenseConfigElement();
        }

        protected override Object GetElementKey(ConfigurationElement element)
        {
            return ((LicenseConfigElement)element).Key;
        }

        /// <summary>
        /// Same lookup as the string indexer, returning null when the key is absent.
        /// </summary>
        public LicenseConfigElement GetElementByBame(String key)
        {
            return (LicenseConfigElement)BaseGet(key);
        }

        public void AddElement(ConfigurationElement element)
        {
            BaseAdd(element);
        }

        public void SetElement(ConfigurationElement element)
        {
            // Passing false for throwIfExists lets an element whose key already exists replace the
            // stored entry, whereas AddElement uses the collection's default duplicate handling.
            BaseAdd(element, false);
        }

        public void RemoveElement(ConfigurationElement element)
        {
            // Removes by the element's key, so any stored entry with that key goes, even if it is
            // a different instance.
            BaseRemove(GetElementKey(element));
        }

        public LicenseConfigElement this[int index]
        {
            get
            {
                return (LicenseConfigElement)BaseGet(index);
            }
        }

        public new LicenseConfigElement this[string key]
        {
            get
            {
                return (LicenseConfigElement)BaseGet(key);
            }
        }
    }

    [Obfuscation(Exclude = true)]
    internal class LicenseConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("LicenseParams")]
        [Obfuscation(Exclude = true)]
        public LicenseParamsCollection LicenseParams
        {
            get { return (LicenseParamsCollection)base["LicenseParams"]; }
            // Replaces the whole collection on the section rather than merging entries.
            set { this["LicenseParams"] = value; }
        }
    }
}
