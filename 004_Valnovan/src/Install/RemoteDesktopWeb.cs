/*
 * Runs the RD Web installer actions. ProcessCommandLine matches an action name against five action
 * constants, ignoring case, and hands the arguments to one handler, which returns an exit code.
 * Three handlers check, stop or start the tsgateway Windows service, and only IsTsgRunning writes
 * to the output properties. The two logging handlers check their single optional argument and call
 * SetLogging. SetLogging first saves edits to the rdweb web.config, then edits the application's
 * system.diagnostics section through one ServerManager and commits it once, and when enabling it
 * finally makes sure a folder exists under the system profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Configuration;

using Microsoft.Win32;
using Microsoft.Web.Administration;

namespace Valnovan.Install
{
    /// <summary>
    /// Holds no instance state, since every member is a constant or static, so each action call
    /// stands alone and reads the current service and IIS configuration again.
    /// </summary>
    static class RemoteDesktopWeb
    {
        #region Constants

        /// <summary>
        /// Action names compared case-insensitively by ProcessCommandLine; a name that matches none
        /// of these leaves the exit code as the caller passed it in.
        /// </summary>
        public const string Action_IsTsgRunning = "rdwistsgrunning";
        public const string Action_StopTsg = "rdwstoptsg";
        public const string Action_RestartTsg = "rdwrestarttsg";
        public const string Action_EnableLogging = "rdwenablelog";
        public const string Action_DisableLogging = "rdwdisablelog";

        /// <summary>
        /// Key that IsTsgRunning sets to "1" in the caller's output dictionary when the gateway is
        /// running; when it is not running, the key is neither added nor cleared, so any earlier
        /// value stays.
        /// </summary>
        public const string Property_StopTsgAndDetectRunning_Result = "Rdw_StopTsgAndDetectRunning_TsgWasRunning";

        /// <summary>
        /// Gets a leading slash to form the "/rdweb" virtual path that SetLogging uses both for the
        /// web.config and for the IIS application configuration.
        /// </summary>
        const string WebApplicationName = "rdweb";

        /// <summary>
        /// Trace logging switch name for the RDWeb application.
        /// </summary>
        const string Trace_Switch_Name_RDWeb = "TraceTSWA";

        /// <summary>
        /// Name of the trace listener used to capture network traffic.
        /// </summary>
        const string NetworkLoggerName = "ValnovanSharedListener";

        /// <summary>
        /// Name of the trace listener used for Valnovan RDWeb logging.
        /// </summary>
        const string TraceLoggerName = "ValnovanTracer";

        /// <summary>
        /// Trace source and switch names that SetLogging adds when network logging is turned on and
        /// removes when both kinds of logging are turned off; only "System.Net" gets extra source
        /// attributes.
        /// </summary>
        static readonly string[] networkLoggingSwitches = { "System.Net", "System.Cache", "System.Http", "System.Sockets", "System.WebSockets" };

        /// <summary>
        /// Service name used by the status check, the stop call and the start call alike.
        /// </summary>
        const string ServiceName_RemoteDesktopGateway = "tsgateway";

        #endregion  // Constants

        #region Methods

        /// <summary>
        /// Perform the action specified, using the arguments provided.  Update results parameter with any values
        /// that need to be record at the higher level.
        /// </summary>
        public static bool ProcessCommandLine(string actionName,
                                              string[] actionArguments,
                                              ref InstallUtilIIS.PropertyDictionary outputProperties,
                                              ref InstallUtilIIS.ExitCode resultExitCode)
        {
            // Stays false when the name matches no RD Web action, which tells the caller to try
            // other action groups while resultExitCode is left untouched.
            bool actionProcessed = false;

            // RD Web actions
            if (actionName.EqualsNoCase(RemoteDesktopWeb.Action_IsTsgRunning))
            {
                actionProcessed = true;
                resultExitCode = RemoteDesktopWeb.IsTsgRunning(actionArguments, ref outputProperties);
            }
            else if (actionName.EqualsNoCase(RemoteDesktopWeb.Action_StopTsg))
            {
                actionProcessed = true;
                resultExitCode = RemoteDesktopWeb.StopTsg(actionArguments);
            }
            else if (actionName.EqualsNoCase(RemoteDesktopWeb.Action_RestartTsg))
            {
                actionProcessed = true;
                resultExitCode = RemoteDesktopWeb.RestartTsg(actionArguments);
            }
            else if (actionName.EqualsNoCase(RemoteDesktopWeb.Action_EnableLogging))
            {
                actionProcessed = true;
                resultExitCode = RemoteDesktopWeb.EnableLogging(actionArguments);
            }
            else if (actionName.EqualsNoCase(RemoteDesktopWeb.Action_DisableLogging))
            {
                actionProcessed = true;
                resultExitCode = RemoteDesktopWeb.DisableLogging(actionArguments);
            }

            return actionProcessed;
        }

        /// <summary>
        /// Takes no arguments: a null or empty array passes, and any argument returns
        /// InvalidActionCommandLine before the service is queried.
        /// </summary>
        static InstallUtilIIS.ExitCode IsTsgRunning(string[] actionArguments, ref InstallUtilIIS.PropertyDictionary propertyResults)
        {
            if ((actionArguments != null) && (actionArguments.Length > 0))
            {
                return InstallUtilIIS.ExitCode.InvalidActionCommandLine;
            }

            if (Util.WindowsService.IsServiceRunning(ServiceName_RemoteDesktopGateway))
            {
                propertyResults[Property_StopTsgAndDetectRunning_Result] = "1";
            }

            return InstallUtilIIS.ExitCode.Success;
        }   // IsTsgRunning

        static InstallUtilIIS.ExitCode StopTsg(string[] actionArguments)
        {
            if ((actionArguments != null) && (actionArguments.Length > 0))
            {
                return InstallUtilIIS.ExitCode.InvalidActionCommandLine;
            }

            // Stops the gateway with the 600 value; the ServiceControl call's result is not
            // examined, so Success is returned whenever the argument check passes.
            Util.WindowsService.ServiceControl(new string[] { ServiceName_RemoteDesktopGateway }, Util.WindowsService.ServiceControlAction.Stop, 600);

            return InstallUtilIIS.ExitCode.Success;
        }   // StopTsg

        static InstallUtilIIS.ExitCode RestartTsg(string[] actionArguments)
        {
            if ((actionArguments != null) && (actionArguments.Length > 0))
            {
                return InstallUtilIIS.ExitCode.InvalidActionCommandLine;
            }

            // Sends Start rather than a stop followed by a start, so this brings the gateway back
            // up after StopTsg; it passes the same 600 value.
            Util.WindowsService.ServiceControl(new string[] { ServiceName_RemoteDesktopGateway }, Util.WindowsService.ServiceControlAction.Start, 600);

            return InstallUtilIIS.ExitCode.Success;
        }   // RestartTsg

        static InstallUtilIIS.ExitCode EnableLogging(string[] actionArguments)
        {
            // Zero or one argument is allowed, and the only value accepted is "net" in any case,
            // for example "rdwenablelog net" calls SetLogging(true, true) while "rdwenablelog"
            // calls SetLogging(true, false).
            bool enableNetworkSslLogging = false;

            if ((actionArguments != null) && (actionArguments.Length > 1))
            {
                return InstallUtilIIS.ExitCode.InvalidActionCommandLine;
            }
            else if ((actionArguments != null) && (actionArguments.Length == 1))
            {
                if (actionArguments[0].EqualsNoCase("net"))
                {
                    enableNetworkSslLogging = true;
                }
                else
                {
                    // An unknown argument is reported on the console and returns before
                    // SetLogging, so no configuration is changed.
                    Console.WriteLine("Unrecognized argument {0}", actionArguments[0]);

                    return InstallUtilIIS.ExitCode.InvalidActionCommandLine;
                }
            }
            
            // Set logging (regular always on, network based choice)
            RemoteDesktopWeb.SetLogging(true, enableNetworkSslLogging);

            return InstallUtilIIS.ExitCode.Success;
        }   // EnableLogging

        static InstallUtilIIS.ExitCode DisableLogging(string[] actionArguments)
        {
            // Parsed just as in EnableLogging, but the flag is inverted on the way to SetLogging:
            // "rdwdisablelog net" gives SetLogging(false, false), which removes network tracing,
            // while "rdwdisablelog" gives SetLogging(false, true), which matches neither network
            // branch and leaves network tracing in place.
            bool enableNetworkSslLogging = false;

            if ((actionArguments != null) && (actionArguments.Length > 1))
            {
                return InstallUtilIIS.ExitCode.InvalidActionCommandLine;
            }
            else if ((actionArguments != null) && (actionArguments.Length == 1))
            {
                if (actionArguments[0].EqualsNoCase("net"))
                {
                    enableNetworkSslLogging = true;
                }
                else
                {
                    Console.WriteLine("Unrecognized argument {0}", actionArguments[0]);

                    return InstallUtilIIS.ExitCode.InvalidActionCommandLine;
                }
            }

            // Set logging (regular never on, network based inverted choice since net arg means *disable* network logging)
            RemoteDesktopWeb.SetLogging(false, !enableNetworkSslLogging);

            return InstallUtilIIS.ExitCode.Success;
        }   // DisableLogging

        /// <summary>
        /// Setup logging within the IIS application and system States for RDWeb.
        /// </summary>
        static void SetLogging(bool enableStandardLogging, bool enableNetworkSslLogging)
        {
            // The web.config edits below (debug compilation on, custom errors off) are saved on
            // every call, whatever the flags are, and before the IIS changes, so they persist even
            // if a later step throws.
            string rdWeb = String.Format("/{0}", WebApplicationName);

            // Ensure that RD Web's compliation debug element is *true* and that its customErrors *off* to ensure that
            // we get useful information from the web.config.
            System.Configuration.Configuration webConfig = WebConfigurationManager.OpenWebConfiguration(rdWeb);

            // We need to modify the RDWeb's web.config to modify the compilation and custom error markup.
            var systemWebSection = (SystemWebSectionGroup)webConfig.GetSectionGroup("system.web");

            // Setup RD Web logging via the compilation setting
            systemWebSection.Compilation.Debug = true;

            // Setup RD Web logging by setting custom errors to off
            systemWebSection.CustomErrors.Mode = System.Web.Configuration.CustomErrorsMode.Off;

            // Save the config
            webConfig.Save();

            // Now, get the RD Web application and its configuration
            using (ServerManager manager = new ServerManager())
            {
                // Every element edit made through appConfig stays pending in this manager until
                // CommitChanges at the end of the using block.
                Configuration appConfig = IisUtil.GetDefaultSiteApplicationConfiguration(manager, rdWeb);
                ConfigurationSection systemDiagnosticsSection = appConfig.GetSection("system.diagnostics");
                ConfigurationElementCollection switches = systemDiagnosticsSection.GetCollection("switches");
                ConfigurationElementCollection sources = systemDiagnosticsSection.GetCollection("sources");
                ConfigurationElement trace = systemDiagnosticsSection.GetChildElement("trace");
                ConfigurationElementCollection sharedListeners = systemDiagnosticsSection.GetCollection("sharedListeners");

                // Set the Standard trace switch. This is probably redundant given the listener settings at the end of this
                // method but it may still have use so we'll leave it alone for now.
                if (enableStandardLogging)
                {
                    IisUtil.SetTraceSwitch(systemDiagnosticsSection, Trace_Switch_Name_RDWeb, "4");
                }
                else
                {
                    IisUtil.SetTraceSwitch(systemDiagnosticsSection, Trace_Switch_Name_RDWeb, null);
                }
                // autoflush follows the standard flag, so it is written as false when logging is
                // disabled instead of being removed.
                trace["autoflush"] = enableStandardLogging;

                // Establish the file based TraceListener
                ConfigurationElementCollection traceListeners = trace.GetCollection("listeners");
                // The listener is looked up by name, ignoring case, so repeated enable calls reuse
                // one that exists instead of adding a duplicate.
                ConfigurationElement rdwTrace =
                    traceListeners
                    .FirstOrDefault((ConfigurationElement x) => StringExtensions.StaticEqualsNoCase(x["name"].ToString(), TraceLoggerName));

                ConfigurationElement newRdwTrace;
                if (enableStandardLogging)
                {
                    // Created only when missing, so an existing listener keeps its current
                    // attributes even when they differ from the values set below.
                    if (rdwTrace == null)
                    {
                        newRdwTrace = traceListeners.CreateElement();
                        newRdwTrace["name"] = TraceLoggerName;
                        newRdwTrace["type"] = "Microsoft.VisualBasic.Logging.FileLogTraceListener, Microsoft.VisualBasic, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a, processorArchitecture=MSIL";
                        newRdwTrace["initializeData"] = "FileLogWriter";
                        newRdwTrace["BaseFileName"] = "RDWeb";
                        newRdwTrace["Location"] = "Custom";
                        newRdwTrace["LogFileCreationSchedule"] = "Daily";
                        // Attribute values are written as strings, in the form they take in the
                        // config file.
                        newRdwTrace["MaxFileSize"] = "50000000";
                        newRdwTrace["CustomLocation"] = @"\Windows\Web\RDWeb\App_Data";
                        traceListeners.Add(newRdwTrace);
                    }
                }
                else
                {
                    // Removed only when present, so disabling when the listener is already gone
                    // changes nothing here.
                    if (rdwTrace != null)
                    {
                        traceListeners.Remove(rdwTrace);
                    }
                }

                // Setup network logging
                if (enableStandardLogging && enableNetworkSslLogging)
                {
                    // Runs only when both flags are true; each name gets a trace source that
                    // points at the shared listener and a switch set to "Verbose".
                    foreach (string currSwitch in networkLoggingSwitches)
                    {
                        if (!currSwitch.EqualsNoCase("System.Net"))
                        {
                            IisUtil.SetTraceSource(systemDiagnosticsSection, currSwitch, NetworkLoggerName, null);
                        }
                        else
                        {
                            // System.Net is the one name that passes a callback, which sets
                            // tracemode and maxdatasize; the other names pass null.
                            IisUtil.SetTraceSource(systemDiagnosticsSection,
                                currSwitch,
                                NetworkLoggerName,
                                (ConfigurationElement x) =>
                                {
                                    x["tracemode"] = "includehex";
                                    x["maxdatasize"] = 1024;
                                });
                        }

                        IisUtil.SetTraceSwitch(systemDiagnosticsSection, currSwitch, "Verbose");
                    }

                    // Establish the shared listener
                    ConfigurationElement sharedRdwTrace =
                        sharedListeners
                        .FirstOrDefault((ConfigurationElement x) => StringExtensions.StaticEqualsNoCase(x["name"].ToString(), NetworkLoggerName));
                    // The shared listener is added once, and later enable calls find it by name
                    // and leave its file path as it was.
                    if (sharedRdwTrace == null)
                    {
                        sharedRdwTrace = sharedListeners.CreateElement();
                        sharedRdwTrace["name"] = NetworkLoggerName;
                        sharedRdwTrace["type"] = "System.Diagnostics.TextWriterTraceListener";
                        // For example, with the Windows folder at C:\Windows this gives
                        // C:\Windows\Web\RDWeb\App_Data\network.log.
                        string pathAndFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Web\RDWeb\App_Data\network.log");
                        sharedRdwTrace["initializeData"] = pathAndFile;
                        sharedListeners.Add(sharedRdwTrace);
                    }
                }
                else if (!enableStandardLogging && !enableNetworkSslLogging)
                {
                    // Remove switches and sources
                    foreach (string currSwitch in networkLoggingSwitches)
                    {
                        // Switches and sources are matched by name, ignoring case, and missing
                        // entries are skipped, so calling disable twice removes nothing the second
                        // time.
                        ConfigurationElement networkSwitch =
                            switches.FirstOrDefault((ConfigurationElement x) => StringExtensions.StaticEqualsNoCase(x["name"].ToString(), currSwitch));

                        // Remove trace switch
                        if (networkSwitch != null)
                        {
                            switches.Remove(networkSwitch);
                        }

                        // Remove trace source, which names the shared listener removed below
                        ConfigurationElement networkSource =
                            sources.FirstOrDefault((ConfigurationElement x) => StringExtensions.StaticEqualsNoCase(x["name"].ToString(), currSwitch));
                        if (networkSource != null)
                        {
                            sources.Remove(networkSource);
                        }
                    }

                    // Remove shared listener
                    ConfigurationElement sharedRdwTrace =
                        sharedListeners
                        .FirstOrDefault((ConfigurationElement x) => StringExtensions.StaticEqualsNoCase(x["name"].ToString(), NetworkLoggerName));
                    // Removed after the sources that name it, so the committed configuration keeps
                    // no source that points at a missing listener.
                    if (sharedRdwTrace != null)
                    {
                        sharedListeners.Remove(sharedRdwTrace);
                    }
                }

                // This single commit writes every system.diagnostics edit made above; if anything
                // earlier in the block throws, none of them are saved, although the web.config
                // saved before has already been written.
                manager.CommitChanges();
            }

            // Runs after the commit and only when enabling; disabling never removes this folder.
            if (enableStandardLogging)
            {
                // To avoid a WPP Error
                FileVersionInfo iisInetsrvW3Wp = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\w3wp.exe"));
                string systemProfileRoamingPath = @"C:\Windows\System32\config\systemprofile\AppData\Roaming";
                // The folder name carries the ProductVersion of w3wp.exe from the system
                // directory's inetsrv folder, giving a path such as ...\Roaming\Microsoft
                // Corporation\Internet Information Services\<version>.
                string currRelativePath = String.Format(@"Microsoft Corporation\Internet Information Services\{0}", iisInetsrvW3Wp.ProductVersion);
                string wppErrorPath = Path.Combine(systemProfileRoamingPath, currRelativePath);

                if (!Directory.Exists(currRelativePath))
                {
                    // Directory.CreateDirectory also creates any missing parent folders and does
                    // nothing when the full path already exists.
                    Directory.CreateDirectory(wppErrorPath);
                }
            }
        }   // SetLogging

        #endregion  // Methods
    }   // RemoteDesktopWeb
}   // Valnovan.Install
