// Stand-in for IIS's Microsoft.Web.Administration, which no package registry serves and which
// needs IIS. It holds only the members the 004 installer uses. ServerManager reads the IIS-style
// configuration file that the environment variable VALNOVAN_IIS_CONFIG names (by default IIS's
// own applicationHost.config); GetWebConfiguration looks up the application's folder there and
// edits its web.config, and CommitChanges writes the edits back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly XDocument applicationHost;
        private readonly List<Configuration> opened = new List<Configuration>();

        public ServerManager()
        {
            string path = Environment.GetEnvironmentVariable("VALNOVAN_IIS_CONFIG") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\applicationHost.config");
            applicationHost = XDocument.Load(path);
        }

        /// <summary>
        /// The web.config of the site's application at the path, found through the physical path
        /// of its root virtual directory.
        /// </summary>
        public Configuration GetWebConfiguration(string siteName, string path)
        {
            XElement site = applicationHost.Descendants("site").First(x => (string)x.Attribute("name") == siteName);
            XElement application = site.Elements("application").First(x => string.Equals((string)x.Attribute("path"), path, StringComparison.OrdinalIgnoreCase));
            XElement root = application.Elements("virtualDirectory").First(x => (string)x.Attribute("path") == "/");
            string folder = Environment.ExpandEnvironmentVariables((string)root.Attribute("physicalPath"));
            Configuration configuration = new Configuration(Path.Combine(folder, "web.config"));
            opened.Add(configuration);
            return configuration;
        }

        public void CommitChanges()
        {
            foreach (Configuration configuration in opened)
            {
                configuration.Save();
            }
        }

        public void Dispose()
        {
        }
    }

    public class Configuration
    {
        private readonly string path;
        private readonly XDocument document;

        internal Configuration(string path)
        {
            this.path = path;
            document = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("configuration"));
        }

        /// <summary>
        /// The section at a path such as "system.diagnostics" or "system.web/compilation", made
        /// when missing.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            XElement element = document.Root;
            foreach (string name in sectionPath.Split('/'))
            {
                element = ConfigurationElement.GetOrAddChild(element, name);
            }
            return new ConfigurationSection(element);
        }

        internal void Save()
        {
            document.Save(path);
        }
    }

    public class ConfigurationElement
    {
        internal readonly XElement element;

        internal ConfigurationElement(XElement element)
        {
            this.element = element;
        }

        internal static XElement GetOrAddChild(XElement parent, string name)
        {
            XElement child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }

        /// <summary>
        /// An attribute's value, or null when it is missing; setting null removes it.
        /// </summary>
        public object this[string attributeName]
        {
            get { return (string)element.Attribute(attributeName); }
            set { element.SetAttributeValue(attributeName, value is bool ? value.ToString().ToLowerInvariant() : value); }
        }

        public ConfigurationElement GetChildElement(string elementName)
        {
            return new ConfigurationElement(GetOrAddChild(element, elementName));
        }

        public ConfigurationElementCollection GetCollection(string collectionName)
        {
            return new ConfigurationElementCollection(GetOrAddChild(element, collectionName));
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element)
            : base(element)
        {
        }
    }

    /// <summary>
    /// The "add" (or other) children of a collection element.
    /// </summary>
    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element)
            : base(element)
        {
        }

        public ConfigurationElement CreateElement(string elementTagName = "add")
        {
            return new ConfigurationElement(new XElement(elementTagName));
        }

        public void Add(ConfigurationElement item)
        {
            element.Add(item.element);
        }

        public void Remove(ConfigurationElement item)
        {
            item.element.Remove();
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return element.Elements().Where(x => x.Name != "clear" && x.Name != "remove").Select(x => new ConfigurationElement(x)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
