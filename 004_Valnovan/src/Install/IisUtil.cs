using System;
using System.Linq;
using Microsoft.Web.Administration;

namespace Valnovan.Install
{
    /// <summary>
    /// Edits of IIS configuration made by the installer.
    /// </summary>
    static class IisUtil
    {
        const string DefaultSiteName = "Default Web Site";

        /// <summary>
        /// The configuration of an application of the default web site, such as "/rdweb".
        /// </summary>
        public static Configuration GetDefaultSiteApplicationConfiguration(ServerManager manager, string applicationPath)
        {
            return manager.GetWebConfiguration(DefaultSiteName, applicationPath);
        }

        private static ConfigurationElement FindByName(ConfigurationElementCollection collection, string name)
        {
            return collection.FirstOrDefault(x => StringExtensions.StaticEqualsNoCase(x["name"].ToString(), name));
        }

        /// <summary>
        /// Sets the value of the named switch of system.diagnostics, adding it when missing; a
        /// null value removes the switch.
        /// </summary>
        public static void SetTraceSwitch(ConfigurationSection systemDiagnosticsSection, string switchName, string value)
        {
            ConfigurationElementCollection switches = systemDiagnosticsSection.GetCollection("switches");
            ConfigurationElement traceSwitch = FindByName(switches, switchName);
            if (value == null)
            {
                if (traceSwitch != null)
                {
                    switches.Remove(traceSwitch);
                }
                return;
            }
            if (traceSwitch == null)
            {
                traceSwitch = switches.CreateElement();
                traceSwitch["name"] = switchName;
                switches.Add(traceSwitch);
            }
            traceSwitch["value"] = value;
        }

        /// <summary>
        /// Makes the named trace source of system.diagnostics write to the named shared listener,
        /// adding the source when missing; configureSource, if given, sets more of its attributes.
        /// </summary>
        public static void SetTraceSource(ConfigurationSection systemDiagnosticsSection, string sourceName, string listenerName, Action<ConfigurationElement> configureSource)
        {
            ConfigurationElementCollection sources = systemDiagnosticsSection.GetCollection("sources");
            ConfigurationElement source = FindByName(sources, sourceName);
            if (source == null)
            {
                source = sources.CreateElement("source");
                source["name"] = sourceName;
                sources.Add(source);
            }
            ConfigurationElementCollection listeners = source.GetCollection("listeners");
            if (FindByName(listeners, listenerName) == null)
            {
                ConfigurationElement listener = listeners.CreateElement();
                listener["name"] = listenerName;
                listeners.Add(listener);
            }
            if (configureSource != null)
            {
                configureSource(source);
            }
        }
    }
}
