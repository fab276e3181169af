/*
 * Typed collection of LogConfigElement entries for a configuration section; the configuration
 * system builds each entry through CreateNewElement and indexes entries by their Key.
 */
using System;
using System.Configuration;
using System.Reflection;

namespace IPProtector.Models
{
    [ConfigurationCollection(typeof(LogConfigElement))]
    [Obfuscation(Exclude = true)]
    internal class LogConfigCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new LogConfigElement();
        }

        protected override Object GetElementKey(ConfigurationElement element)
        {
            return ((LogConfigElement)element).Key;
        }

        public LogConfigElement this[int index]
        {
            get
            {
                return (LogConfigElement)BaseGet(index);
            }
        }

        /// <summary>
        /// Hides the base string indexer to return the typed element; BaseGet yields null when no
        /// entry has this key.
        /// </summary>
        public new LogConfigElement this[string key]
        {
            get
            {
                return (LogConfigElement)BaseGet(key);
            }
        }
    }
}
