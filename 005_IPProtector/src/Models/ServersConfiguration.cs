/*
 * Maps a configuration section whose Servers collection holds name/address elements. When the
 * section is read, System.Configuration builds each element through CreateNewElement and files it
 * under the key that GetElementKey returns. The string indexer looks an element up by that same
 * key.
 */
using System;
using System.Configuration;
using System.Reflection;

namespace IPProtector.Models
{
    [Obfuscation(Exclude = true)]
    internal class ServerElement : ConfigurationElement
    {
        /// <summary>
        /// Name is the element's key, so lookups by name through the collection's indexer match
        /// against this value.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public String Name
        {
            get { return (String)this["name"]; }
            set { this["name"] = value; }
        }
        [ConfigurationProperty("address", IsRequired = true, IsKey = false)]
        public String Address
        {
            get { return (String)this["address"]; }
            set { this["address"] = value; }
        }
    }

    /// <summary>
    /// Servers in the order they are tried; the string indexer gives null for an unknown name.
    /// </summary>
    [Obfuscation(Exclude = true)]
    [ConfigurationCollection(typeof(ServerElement))]
    internal class ServersCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ServerElement();
        }

        /// <summary>
        /// The key returned here is what BaseGet compares against in the string indexer, so a
        /// server is found only by its exact name.
        /// </summary>
        protected override Object GetElementKey(ConfigurationElement element)
        {
            return ((ServerElement)element).Name;
        }

        public new ServerElement this[string name]
        {
            get
            {
                return (ServerElement)BaseGet(name);
            }
        }
    }

    [Obfuscation(Exclude = true)]
    internal class ServersConfiguration : ConfigurationSection
    {
        /// <summary>
        /// The section's child element must be spelled "Servers" in the .config for the collection
        /// to be filled.
        /// </summary>
        [ConfigurationProperty("Servers")]
        [Obfuscation(Exclude = true)]
        public ServersCollection Servers
        {
            get { return (ServersCollection)base["Servers"]; }
        }
    }
}
