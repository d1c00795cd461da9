/*
 * Implements a COM authentication device that Epic creates and calls to gate user logins behind
 * the Valnovan authentication wizard. Initialize loads configuration from machine then policy
 * registry keys, sets up logging and keeps the host reference. PrepareAction then tells Epic which
 * values it needs, and PerformAction receives those values, picks a username and runs the wizard
 * to allow or deny the login. The configuration field is shared state: it is null before a
 * successful Initialize, and both later calls refuse to work while it is null. Every failure is
 * returned to Epic as a typed error string built by GetEpicErrorMessage.
 */
using Epic.Core.Authentication;
using Epic.Core.Authentication.AuthenticationCommon;
using Epic.Core.Authentication.AuthenticationInterfaces;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Valnovan.Windows.Epic
{
    /// <summary>
    /// The COM attributes give the class a fixed class ID and the ProgId under which the host can
    /// create it.
    /// </summary>
    [ComVisible(true)]
    [Guid("D55E3920-E7BC-460D-B4BD-6D6DB19E92F3")]
    [ProgId("ValnovanSecurity.EpicAuthenticationDevice")]
    internal class AuthenticationDevice :
        IAuthenticationNET
    {
        /// <summary>
        /// Dictionary keys exchanged with Epic: UserID carries the Epic user ID, DomainName is read
        /// as the Windows username, and Validated marks an allowed login in the returned data.
        /// </summary>
        private const string InfoKey_EpicUsername = "UserID";
        private const string InfoKey_WindowsUsername = "DomainName";
        private const string InfoKey_Validated = "Validated";
        /// <summary>
        /// Settings are read from the machine key first and the policy key second, so policy values
        /// override machine values.
        /// </summary>
        private const string Key_MachineSettings = @"HKEY_LOCAL_MACHINE\SOFTWARE\Valnovan Security\Epic";
        private const string Key_PolicySettings = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Valnovan Security\Epic";
        private const string Key_PerUserSettings = @"HKEY_CURRENT_USER\SOFTWARE\Valnovan Security\Epic";

        private const string ValueName_TrustToken = "Trust Token";

        private const string ErrorMessageCaption = "Valnovan Authentication Error";

        // Create additional entropy when encrypting/decrypting secrets.
        private readonly byte[] AdditionalEntropy = Encoding.Unicode.GetBytes("Valnovan Security");

        /// <summary>
        /// Host reference kept after a successful Initialize and released in Destroy.
        /// </summary>
        private IAuthenticationHostNET epicHost;
        /// <summary>
        /// Null until Initialize succeeds, and reset to null when validation fails. Initialize
        /// refuses to run while it is non-null, and PrepareAction and PerformAction refuse to run
        /// while it is null, so a failed Initialize can be retried.
        /// </summary>
        private Configuration configuration;

        /// <summary>
        /// Returns true only when the loaded configuration passes IsValid. On failure, errorMessage
        /// carries an Epic-style error string and a message box is also shown to the user.
        /// </summary>
        public bool Initialize(IAuthenticationHostNET authHostReference, Dictionary<string, string> contextInfo, out string errorMessage, out bool persistent)
        {
            string missingFieldname = null;
            string errorDescription = null;
            bool retval = false;

            // Device is never persistent.
            persistent = false;

            // Prevent initializing more than once.
            if (configuration != null)
            {
                // A second call is rejected, while the configuration from the first call stays in
                // place.
                errorDescription = "The Valnovan authentication device has already initialized.";
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorDescription);

                Util.Logger.globalLogger.WriteLine(errorDescription);

                Util.Gui.ShowMessageBoxOverActiveWindow(errorDescription, ErrorMessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);

                return false;
            }

            // Attempt to load machine settings.
            Util.Serialization.Registry.DeserializeObjectNoThrow<Configuration>(Key_MachineSettings, out configuration);

            // Attempt to load policy settings, overwriting any previously loaded fields that are present.
            Util.Serialization.Registry.DeserializeObjectNoThrow<Configuration>(Key_PolicySettings, out configuration, configuration);

            // Configure agent string.
            configuration.agentString = ClientBaseConfiguration.CreateAgentStringProductVersion("ValnovanEpic");

            // Initialize logging options
            Util.Logger.Configuration logConfig = new Util.Logger.Configuration();

            // The log goes to ValnovanEpic.log in the temp directory, and logging is switched on
            // only when enableDebugLogging is set.
            logConfig.targetDirectoryType = Util.Logger.TargetDirectoryType.Temp;
            logConfig.targetFileNodeName = "ValnovanEpic.log";

            if (configuration.enableDebugLogging)
            {
                Util.Logger.globalLogger.enableLogging = true;
            }

            // Perform logger initialization after configuration is successfully loaded
            if (Util.Logger.globalLogger.Initialize(logConfig) == null)
            {
                Util.Logger.globalLogger.LogProcessInfo();
            }

            // IsValid reports the name of the first missing field, which is placed into both the
            // returned error and the message box.
            if (configuration.IsValid(out missingFieldname))
            {
                epicHost = authHostReference;
                errorMessage = null;
                retval = true;

                Util.Logger.globalLogger.WriteLine("Initialize completed successfully");
            }
            else
            {
                errorDescription = string.Format("Configuration value {0} was not specified or is missing.  Unable to authenticate to Valnovan.", missingFieldname);
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorDescription);
                // Clearing the configuration makes the later calls report "not initialized" and
                // lets Initialize be called again.
                configuration = null;

                Util.Logger.globalLogger.WriteLine(errorMessage);

                Util.Gui.ShowMessageBoxOverActiveWindow(errorDescription, ErrorMessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }

            return retval;
        }

        /// <summary>
        /// Accepts only a User object with the Login action. For example, when usernameSource is
        /// Windows, neededInfo becomes {UserID: Needed, DomainName: Needed}; when it is Epic, only
        /// UserID is requested.
        /// </summary>
        public bool PrepareAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> contextInfo, out Dictionary<string, AuthDataRequirement> neededInfo, out string errorMessage)
        {
            bool retval = false;
            string errorDescription = null;

            neededInfo = null;

            // Check to see whether Initialize completed successfully before continuing.
            if (configuration == null)
            {
                errorDescription = "Valnovan Authentication for Epic not initialized.  Unable to authenticate.";
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, "Valnovan Authentication for Epic not initialized.  Unable to authenticate.");

                Util.Logger.globalLogger.WriteLine(errorDescription);

                Util.Gui.ShowMessageBoxOverActiveWindow(errorDescription, ErrorMessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                return false;
            }

            // Any other object or action makes the method return false with neededInfo left null.
            if (authObject == AuthenticationObject.User && action == AuthenticationAction.Login)
            {
                neededInfo = new Dictionary<string, AuthDataRequirement>();

                neededInfo.Add(InfoKey_EpicUsername, AuthDataRequirement.Needed);

                // If using the Windows username, add Windows username as a needed value.
                if (configuration.usernameSource == EpicUsernameSource.Windows)
                    neededInfo.Add(InfoKey_WindowsUsername, AuthDataRequirement.Needed);

                errorMessage = null;

                Util.Logger.globalLogger.WriteLine("PrepareAction returned successfully");

                retval = true;
            }
            else
            {
                errorDescription = "Valnovan Authentication for Epic is only valid for User logins in Direct mode.";
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, "Valnovan Authentication for Epic is only valid for User logins in Direct mode.");

                Util.Logger.globalLogger.WriteLine(errorDescription);

                Util.Gui.ShowMessageBoxOverActiveWindow(errorDescription, ErrorMessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }

            return retval;
        }

        /// <summary>
        /// failed starts as true and is cleared only when the wizard allows access. On success the
        /// method returns {Validated: "1", UserID: the Epic user ID}; on every failure it returns
        /// an empty dictionary.
        /// </summary>
        public Dictionary<string, string> PerformAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> requestedInfo, out bool failed, out string errorMessage)
        {
            // Show arguments passed by Epic
            if (configuration != null && configuration.showEpicArguments)
            {
                string debugMessage = string.Format("Epic object type = {0}, Action = {1}\n", authObject, action);

                debugMessage += "Keys sent by Epic listed below\n\n";

                foreach (KeyValuePair<string, string> pair in requestedInfo)
                {
                    debugMessage += string.Format("{0} = {1}\n", pair.Key, pair.Value);
                }

                Util.Gui.ShowMessageBoxOverActiveWindow(debugMessage, "Valnovan Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }

            Dictionary<string, string> retData = new Dictionary<string, string>();
            string username = null;
            string domainName = null;
            Valnovan.Gui.ShowResult showResult = null;
            string errorDescription = null;
            bool showErrorMessage = true;

            failed = true;

            // Check to see whether Initialize completed successfully before continuing.
            if (configuration == null)
            {
                errorDescription = "Valnovan Authentication for Epic not initialized.  Unable to authenticate.";
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, "Valnovan Authentication for Epic not initialized.  Unable to authenticate.");

                Util.Logger.globalLogger.WriteLine(errorDescription);

                Util.Gui.ShowMessageBoxOverActiveWindow(errorDescription, ErrorMessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                return retData;
            }

            if (authObject == AuthenticationObject.User && action == AuthenticationAction.Login)
            {
                // Ensure that both required arguments are present and contain a non-whitespace value.
                if (requestedInfo.ContainsKey(InfoKey_EpicUsername) && !string.IsNullOrWhiteSpace(requestedInfo[InfoKey_EpicUsername]))
                {
                    // In Windows mode, a missing or blank DomainName leaves username null, which
                    // falls through to the missing-Windows-username error below.
                    if (configuration.usernameSource == EpicUsernameSource.Epic)
                    {
                        username = requestedInfo[InfoKey_EpicUsername];
                    }
                    else if (requestedInfo.ContainsKey(InfoKey_WindowsUsername) && !string.IsNullOrWhiteSpace(requestedInfo[InfoKey_WindowsUsername]))
                    {
                        username = requestedInfo[InfoKey_WindowsUsername];
                    }

                    // Only proceed if a valid username is found
                    if (!string.IsNullOrWhiteSpace(username))
                    {
                        // Because domainName is not assigned anywhere in this method, the wizard
                        // receives null for it here.
                        showResult = Gui.AuthenticationWizard.ShowUseActiveWindowParent(configuration, username, Authentication.ClientIpSource.Automatic, null, domainName);

                        if (showResult.authenticationResult.allow)
                        {
                            failed = false;
                            errorMessage = null;
                            retData[InfoKey_Validated] = "1";
                            // The value echoed back is always the Epic user ID, even when the
                            // wizard authenticated the Windows username.
                            retData[InfoKey_EpicUsername] = requestedInfo[InfoKey_EpicUsername];

                            Util.Logger.globalLogger.WriteLine("Result:  Allow");
                        }
                        else
                        {
                            retData.Remove(InfoKey_Validated);

                            // Denials are classified in a fixed order: a failure outside the
                            // authentication result comes first, then an unknown user, then
                            // cancellation, then a plain denial. They map to the error types
                            // Unknown, Unknown, Cancel and Generic.
                            if (showResult.nonresultFailure != null)
                            {
                                // The text names the exception's runtime type and then its
                                // message.
                                errorDescription = string.Format("Error {0}:  {1}", showResult.nonresultFailure.GetType().Name, showResult.nonresultFailure.Message);
                                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Unknown, errorDescription);

                                // Don't show an error message box in a few specific cases, let Epic handle the display
                                showErrorMessage = false;
                            }
                            else if (!showResult.knownUser)
                            {
                                errorDescription = string.Format("User {0} is not enrolled with Valnovan.  Please contact your administrator.", username);
                                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Unknown, errorDescription);

                                // Don't show an error message box in a few specific cases, let Epic handle the display
                                showErrorMessage = false;
                            }
                            else if (showResult.cancelled)
                            {
                                errorDescription = string.Format("User {0} cancelled authentication.", username);
                                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Cancel, errorDescription);

                                // Don't show an error message box in a few specific cases, let Epic handle the display
                                showErrorMessage = false;
                            }
                            else
                            {
                                errorDescription = string.Format("User {0} could not be authenticated by Valnovan.", username);
                                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorDescription);

                                // Don't show an error message box in a few specific cases, let Epic handle the display
                                showErrorMessage = false;
                            }

                            Util.Logger.globalLogger.WriteLine("Result:  Deny.  {0}", errorDescription);
                        }
                    }
                    else
                    {
                        errorDescription = string.Format("Username key {0} not provided to the Valnovan authentication device.  Cannot authenticate user.", InfoKey_WindowsUsername);
                        errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Fault, errorDescription);

                        Util.Logger.globalLogger.WriteLine(errorDescription);
                    }
                }
                else
                {
                    errorDescription = string.Format("Username key {0} not provided to the Valnovan authentication device.  Cannot authenticate user.", InfoKey_EpicUsername);
                    errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Fault, errorDescription);

                    Util.Logger.globalLogger.WriteLine(errorDescription);
                }
            }
            else
            {
                // The object type is checked first, so a wrong object with a wrong action reports
                // only the object.
                if (authObject != AuthenticationObject.User)
                {
                    errorDescription = string.Format("Valnovan Authentication for Epic is only valid for User logins in Direct mode.  Epic has requested a login for a {0} object instead of a User object.  Unable to login.", authObject);
                }
                else if (action != AuthenticationAction.Login)
                {
                    errorDescription = string.Format("Valnovan Authentication for Epic is only valid for User logins in Direct mode.  Epic has specified a {0} mode login instead of a Direct mode login.  Unable to login.", action);
                }

                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Mismatch, errorDescription);

                Util.Logger.globalLogger.WriteLine(errorDescription);
            }

            // A message box appears only on the failure paths that keep showErrorMessage true:
            // missing username keys and an object or action mismatch.
            if (failed && showErrorMessage)
            {
                Util.Gui.ShowMessageBoxOverActiveWindow(errorDescription, ErrorMessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }

            return retData;
        }

        /// <summary>
        /// Only logs the call; nothing is cancelled here.
        /// </summary>
        public void StopAction()
        {
            Util.Logger.globalLogger.WriteLine("StopAction called");
        }

        public void Destroy()
        {
            // Releases the host and disposes the process-wide logger, which other code using
            // globalLogger also shares.
            epicHost = null;
            Util.Logger.globalLogger.Dispose();
        }

        // Create Epic-style error object
        private string GetEpicErrorMessage(EpicErrorMessageType type, string description)
        {
            string typeString = null;

            switch (type)
            {
                case EpicErrorMessageType.Unknown:
                    typeString = "Unknown";
                    break;

                case EpicErrorMessageType.Mismatch:
                    typeString = "Mismatch";
                    break;

                case EpicErrorMessageType.Cancel:
                    typeString = "Cancel";
                    break;

                case EpicErrorMessageType.Generic:
                    typeString = "Generic";
                    break;

                case EpicErrorMessageType.Fault:
                    typeString = "Fault";
                    break;

                default:
                    throw new ArgumentException("type");
            }

            // Joins the type name and description with a BEL character (U+0007). For example,
            // Cancel with "User bob cancelled authentication." gives "Cancel\aUser bob cancelled
            // authentication.".
            return string.Format("{0}{1}{2}", typeString, '\a', description);
        }

        /// <summary>
        /// Member names match the type strings that GetEpicErrorMessage writes.
        /// </summary>
        private enum EpicErrorMessageType
        {
            Unknown, Mismatch, Cancel, Generic, Fault
        }
    }
}
