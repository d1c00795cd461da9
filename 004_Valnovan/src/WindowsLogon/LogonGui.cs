using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using static Valnovan.Authentication;
using Valnovan.Gui;
using static Valnovan.Util;
using static Valnovan.Util.Logger;
using static Valnovan.Util.Serialization;

namespace Valnovan.WindowsLogon
{
    /// <summary>
    /// COM entry point for the logon check. Callers bind by this GUID and ProgId, so changing
    /// either breaks existing registrations.
    /// </summary>
    [ComVisible(true)]
    [Guid("57E48AE6-7298-4A5C-AB62-D9E8D536887A")]
    [ProgId("Valnovan.WindowsLogonAuthenticationGui")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IWindowsLogonAuthenticationGui))]
    class LogonGui : IWindowsLogonAuthenticationGui
    {
        #region Constructor and destructor.

        public LogonGui()
        {
            globalLogger.WriteLine("Creating LogonGui {0}...", this.GetHashCode());
        }

        /// <summary>
        /// Only logs, to pair with the creation message when COM lifetime is traced.
        /// </summary>
        ~LogonGui()
        {
            globalLogger.WriteLine("Destroying LogonGui {0}...", this.GetHashCode());
        }
        #endregion

        #region IWindowsLogonAuthenticationGui methods.

        // Configuration key values.
        private const String Key_SoftwareConfig = @"HKLM64\SOFTWARE\Valnovan Security\ValnovanCredProv";
        private const String Key_GroupPolicyConfig = @"HKLM64\SOFTWARE\Policies\Valnovan Security\ValnovanCredProv";

        // ShowAuthenticationWizard method.
        public int ShowAuthenticationWizard(IntPtr         parentWindowHandle,
                                            String         username,
                                            String         domainName,
                                            out Boolean    permitAccess)
        {
            // Automatic unless an RDP session supplies a client address or rules one out below.
            ClientIpSource clientIpSource = ClientIpSource.Automatic;

            // Set before the try so that any exception leaves access denied.
            permitAccess = false;

            try
            {
                // Attempt to configure the global logger by reading the logging configuration from the registry.
                Util.Logger.Configuration loggerConfiguration = new Util.Logger.Configuration();
                loggerConfiguration.targetDirectoryType                = TargetDirectoryType.CommonAppDataSubdirectory;
                loggerConfiguration.targetDirectoryAppDataSubdirectory = "Valnovan Security";
                loggerConfiguration.targetFileNodeName                 = "Valnovan.log";
                loggerConfiguration.encoding                           = CharacterEncoding.Mbcs;
                loggerConfiguration.onOpenEnsureEndsInNewline          = true;

                // The process info is logged only when Initialize returns null, which this code
                // treats as success.
                if (globalLogger.Initialize(loggerConfiguration) == null)
                    globalLogger.LogProcessInfo();

                // Required for basic VALNOVAN functionality.
                Configuration configuration;
                // The software key is read first. The policy key is deserialized on top of it, so
                // values there override and absent ones keep the software settings.
                Registry.DeserializeObjectNoThrow<Configuration>(Key_SoftwareConfig, out configuration, loggerErrorHandler:Registry.loggerErrorHandler);
                Registry.DeserializeObjectNoThrow<Configuration>(Key_GroupPolicyConfig, out configuration, configuration, Registry.loggerErrorHandler);
                // These overrides come after both reads so the registry cannot turn on
                // remember-me, help or enrollment at logon.
                configuration.agentString             = ClientBaseConfiguration.CreateAgentStringProductVersion("ValnovanCredProv");
                configuration.permitRememberAuthentication = false;
                configuration.showNeedHelp            = false;
                configuration.permitEnrollment        = false;

                // Enable debug logging, if configured to do so.
                if (configuration.enableDebugLogging)
                    globalLogger.enableLogging = true;

                // If network trace logging has been configured, start it now to target the same directory as the Valnovan.log file.
                if (configuration.enableNetworkLogging)
                {
                    // Path to ValnovanNet.log file.
                    String networkLogFilename = Path.Combine(Path.GetDirectoryName(globalLogger.resolvedLogFilePathname), "ValnovanNet.log");
                
                    // The network log sits beside Valnovan.log, so the logger must already be
                    // initialized for resolvedLogFilePathname.
                    Net.EnableSystemNetLogging(networkLogFilename);
                    globalLogger.WriteLine("Enabled network trace logging to {0}", networkLogFilename);
                }

                // Logging is forced on to record the problem, but the wizard is still shown.
                if (!configuration.IsValid())
                {
                    configuration.enableDebugLogging = true;
                    globalLogger.enableLogging = true;
                    globalLogger.WriteLine("Logging force enabled due to invalid configuration");
                }

                // Generate splash screen before loading the new GUI
                SplashScreen splashScreen;
                if (configuration.showSplashScreen)
                {
                    // The splash is shown before the GUI loads so it covers the start-up delay.
                    // Show(true) closes it automatically once the application is up.
                    splashScreen = new SplashScreen(Assembly.GetExecutingAssembly(), "valnovan-security-logo-green.png");
                    if (splashScreen != null)
                    {
                        splashScreen.Show(true);
                    }
                    else
                    {
                        globalLogger.WriteLine("Resource not found");
                    }
                }

                // Start the WindowsLogonAuthenticationGui Authentication wizard but use the old GUI when old Windows Clients (Vista, Win 7) are involved
                // Windows 8 and above clients won't be effected by this

                // Vista/Win7 - The new GUI can cause a display delay, 
                // unless indicated otherwise use the old GUI for old clients.
                // This applies to workstation editions only, not to servers.
                if (Environment.OSVersion.Version.LessThanEquals_MajorMinor(new Version(6, 1)) && Util.GetOsVersion().wProductType == WindowsProductType.VER_NT_WORKSTATION)
                {
                    // This applies only to NT 6.1 and earlier workstations. Only New, the
                    // default, is switched; a Compatible setting stays.
                    if (configuration.useCompatibleGuiOnOldWindowsClient)
                    {
                        if (configuration.displayMode == GuiDisplayMode.New)
                        {
                            configuration.displayMode = GuiDisplayMode.Compatible;
                            globalLogger.WriteLine("Detected old Windows client, using compatible GUI instead");
                        }
                    }
                    else
                    {
                        if (configuration.displayMode == GuiDisplayMode.New)
                        {
                            globalLogger.WriteLine("Detected old Windows client but using new GUI (may see GUI display delay)");
                        }
                        else
                        {
                            globalLogger.WriteLine("Detected old Windows client and already configured to use compatible GUI");
                        }
                    }
                }

                // Determine if we need to provide client address information.
                if (RemoteDesktop.IsRemoteDesktopSession())
                {
                    // This shouldn't fail in RDP contexts, but it's possible.
                    IPAddress ipAddress = RemoteDesktop.GetClientConnectionIpAddress();
                    // When the address lookup fails, the result depends on ipFallbackToLocal. If
                    // it is false, no IP is sent. If it is true, Automatic stays in place, so the
                    // local address is used.
                    if (ipAddress != null)
                        clientIpSource = ClientIpSource.CreateSpecified(ipAddress);
                    else if (!configuration.ipFallbackToLocal)
                    {
                        Util.Logger.globalLogger.WriteLine("Unable to determine RDP client address; not sending IP.");
                        clientIpSource = ClientIpSource.None;
                    }
                    else
                        Util.Logger.globalLogger.WriteLine("Unable to determine RDP client address; using local IP.");
                }

                // Windows Logon does not support "remember me"
                configuration.permitRememberAuthentication = false;

                // Start the GUI.
                ShowResult showResult = AuthenticationWizard.Show(parentWindowHandle, configuration, username, domainName, clientIpSource);

                // Handle the result from the Authentication wizard.
                if (showResult != null)
                {
                    // Any path without a result leaves permitAccess false.
                    if (showResult.authenticationResult != null)
                    {
                        if (showResult.authenticationResult.allow)
                        {
                            permitAccess = true;
                            globalLogger.WriteLine("Result:  Allow");
                        }
                        else
                        {
                            String resultText;

                            // A non-result failure is checked before knownUser and cancelled, so
                            // fail-open applies to errors only and never to a denial or
                            // cancellation.
                            if (showResult.nonresultFailure != null)
                            {
                                // Handle failure mode
                                if (configuration.failPolicy.Equals(Authentication.FailOpen))
                                    showResult.authenticationResult.allow = true;

                                resultText = String.Format("Error {0}:  {1}.",
                                                            showResult.nonresultFailure.GetType().Name,
                                                            showResult.nonresultFailure.Message);
                            }
                            else if (!showResult.knownUser)
                            {
                                resultText = String.Format("User {0} is not enrolled with Valnovan.  Please contact your administrator.",
                                                           showResult.valnovanUsername);
                            }
                            else if (showResult.cancelled)
                            {
                                resultText = String.Format("User {0} cancelled authentication.",
                                                           showResult.valnovanUsername);
                            }
                            else
                            {
                                resultText = String.Format("User {0} could not be authenticated by Valnovan.",
                                                           showResult.valnovanUsername);
                            }

                            // This is re-read because the fail-open branch may have changed allow.
                            if (!showResult.authenticationResult.allow)
                                globalLogger.WriteLine("Result:  Deny.  {0}", resultText);
                            else
                            {
                                permitAccess = true;
                                globalLogger.WriteLine("Result:  Allow.  {0}", resultText);
                            }
                        }
                    }
                    else
                        globalLogger.WriteLine("Warning - no authentication result from AuthenticationWizard.");
                }
                else
                    globalLogger.WriteLine("Warning - no result from AuthenticationWizard.");
            }
            catch (Exception ex)
            {
                globalLogger.WriteException(ex);
            }

            // The HRESULT is always success; the decision is carried only by permitAccess.
            return 0;   // S_OK
        }

        // Preload method.
        public int Preload()
        {
            // Warms up the WPF wizard so the later Show call appears faster.
            AuthenticationWizardWpf.Preload();

            return 0;   // S_OK
        }

        #endregion

        #region COM registration functions.

        /// <summary>
        /// The same cleanup runs on register and unregister, so only this build's registration
        /// remains.
        /// </summary>
        [ComRegisterFunction]
        public static void ComRegister(Type typeToRegister)
        {
            // Remove alternate COM registrations (e.g., 32-bit registrations which appear on 64-bit hosts).
            Util.COM.RemoveOtherComRegistrationVersions(typeToRegister);
        }

        [ComUnregisterFunction]
        public static void ComUnregister(Type typeToRegister)
        {
            // Remove alternate COM registrations (e.g., 32-bit registrations which appear on 64-bit hosts).
            Util.COM.RemoveOtherComRegistrationVersions(typeToRegister);
        }

        #endregion
    }
}
