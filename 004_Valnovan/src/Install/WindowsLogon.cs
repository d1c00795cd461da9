using System;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;

using static Valnovan.Util.Serialization;

namespace Valnovan.Install
{
    /// <summary>
    /// Handles the installer's credential provider actions: it locks down the settings registry
    /// keys and writes the settings passed in on the command line.
    /// </summary>
    static class WindowsLogon
    {
        #region Constants

        const string Action_SecureSettingsKeys = "winlogonsecurekeys";
        const string Action_StoreConfiguration = "winlogonstoreconfig";

        const string Key_Settings_GroupPolicy = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Valnovan Security\ValnovanCredProv";
        const string Key_Settings_Local = @"HKEY_LOCAL_MACHINE\SOFTWARE\Valnovan Security\ValnovanCredProv";

        #endregion  // Constants

        #region Methods

        /// <summary>
        /// Perform an action specified on the command line.
        /// </summary>
        /// <returns>True if the method processed an action, false otherwise.</returns>
        public static bool ProcessCommandLine(string actionName,
                                              string[] actionArguments,
                                              ref InstallUtilIIS.PropertyDictionary outputProperties,
                                              ref InstallUtilIIS.ExitCode resultExitCode)
        {
            // We'll set this to true if we perform an action
            bool actionProcessed = false;

            if (actionName.EqualsNoCase(WindowsLogon.Action_SecureSettingsKeys))
            {
                actionProcessed = true;
                resultExitCode = WindowsLogon.SecureKeys(actionArguments);
            }
            else if (actionName.EqualsNoCase(WindowsLogon.Action_StoreConfiguration))
            {
                actionProcessed = true;
                resultExitCode = WindowsLogon.StoreConfiguration(actionArguments);
            }

            // False means the action name was not handled here. In that case resultExitCode is
            // left untouched.
            return actionProcessed;
        }   // ProcessCommandLine

        /// <summary>
        /// Ensure that special identities cannot access the settings keys.
        /// </summary>
        static InstallUtilIIS.ExitCode SecureKeys(string[] actionArguments)
        {
            // Takes no arguments.
            if ((actionArguments != null) && (actionArguments.Length != 0))
            {
                return InstallUtilIIS.ExitCode.InvalidActionCommandLine;
            }

            // NOTE: We specifically exclude Terminal Server rights from our keys because we always want to
            // break inheritance from the parent and force a DENY ACL for the Terminal Server group.  Otherwise,
            // if Terminal Server has permission, and we remove someone else's permission, this can result in
            // the Terminal Service group having permission at the very end of an uninstall, and the .Net Framework
            // cannot delete the key during uninstall.
            // Authenticated Users identity
            SecurityIdentifier authenticatedUsersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

            // App Container identities
            SecurityIdentifier wupAllApplicationPackages = new SecurityIdentifier("S-1-15-2-1");

            // Domain Users SID.  Will be <null> if machine is not joined to a domain.
            SecurityIdentifier domainUsers = InstallUtilIIS.GetDomainUsersSid();

            // The generic "Local Users" SID works on domain-joined machines as well as standalone machines
            // and will not grant a domain user "Local Users" access.
            SecurityIdentifier localUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

            // GroupPolicy Key
            // 1 - Authenticated Users
            InstallUtilIIS.DoNoThrowAndLogFailure(() =>
                Util.RegistrySecurity.RemoveInheritedRightsToKey(WindowsLogon.Key_Settings_GroupPolicy,
                                                                    authenticatedUsersSid,
                                                                    InstallUtilIIS.RegistryRightsRemovalLogger),
                                                    "removing rights for Authenticated Users");
            // 2 - App Package
            InstallUtilIIS.DoNoThrowAndLogFailure(() =>
                Util.RegistrySecurity.RemoveInheritedRightsToKey(WindowsLogon.Key_Settings_GroupPolicy,
                                                                    wupAllApplicationPackages,
                                                                    InstallUtilIIS.RegistryRightsRemovalLogger),
                                                    "removing rights for App Packages");
            // 3 - Users
            InstallUtilIIS.DoNoThrowAndLogFailure(() =>
                Util.RegistrySecurity.RemoveInheritedRightsToKey(WindowsLogon.Key_Settings_GroupPolicy,
                                                                    localUsers,
                                                                    InstallUtilIIS.RegistryRightsRemovalLogger),
                                                    "removing rights for local Users");
            // 4 - Domain Users
            if (domainUsers != null)
            {
                InstallUtilIIS.DoNoThrowAndLogFailure(() =>
                    Util.RegistrySecurity.RemoveInheritedRightsToKey(WindowsLogon.Key_Settings_GroupPolicy,
                                                                        domainUsers,
                                                                        InstallUtilIIS.RegistryRightsRemovalLogger),
                                                        "removing rights for Domain Users");
            }

            // Local Key
            // 1 - Authenticated Users
            InstallUtilIIS.DoNoThrowAndLogFailure(() =>
                Util.RegistrySecurity.RemoveInheritedRightsToKey(WindowsLogon.Key_Settings_Local,
                                                                    authenticatedUsersSid,
                                                                    InstallUtilIIS.RegistryRightsRemovalLogger),
                                                    "removing rights for Authenticated Users");
            // 2 - App Package
            InstallUtilIIS.DoNoThrowAndLogFailure(() =>
                Util.RegistrySecurity.RemoveInheritedRightsToKey(WindowsLogon.Key_Settings_Local,
                                                                    wupAllApplicationPackages,
                                                                    InstallUtilIIS.RegistryRightsRemovalLogger),
                                                    "removing rights for App Packages");
            // 3 - Users
            InstallUtilIIS.DoNoThrowAndLogFailure(() =>
                Util.RegistrySecurity.RemoveInheritedRightsToKey(WindowsLogon.Key_Settings_Local,
                                                                    localUsers,
                                                                    InstallUtilIIS.RegistryRightsRemovalLogger),
                                                    "removing rights for local Users");
            // 4 - Domain Users
            if (domainUsers != null)
            {
                InstallUtilIIS.DoNoThrowAndLogFailure(() =>
                    Util.RegistrySecurity.RemoveInheritedRightsToKey(WindowsLogon.Key_Settings_Local,
                                                                        domainUsers,
                                                                        InstallUtilIIS.RegistryRightsRemovalLogger),
                                                        "removing rights for Domain Users");
            }

            return InstallUtilIIS.ExitCode.Success;
        }

        /// <summary>
        /// Store configuration properties (host name, auto push, etc.)
        /// </summary>
        static InstallUtilIIS.ExitCode StoreConfiguration(string[] actionArguments)
        {
            // Created before argument validation, so its constructor defaults act as the fallbacks
            // passed to MsiBooleanToBoolean.
            Valnovan.WindowsLogon.Configuration currSettings = new Valnovan.WindowsLogon.Configuration();

            // Exactly six positional arguments are required: host name, integration id, secret,
            // autopush, failopen and rdponly. Null or any other count is rejected.
            if ((actionArguments == null) || (actionArguments.Length != 6))
            {
                return InstallUtilIIS.ExitCode.InvalidActionCommandLine;
            }

            // The text arguments are stored exactly as received, with no trimming or validation.
            currSettings.apiHostname        = actionArguments[0];
            currSettings.integrationId      = actionArguments[1];
            currSettings.integrationSecret  = actionArguments[2];

            currSettings.autoPush = MsiBooleanToBoolean(
                actionArguments[3],
                "autopush", currSettings.autoPush);
            
            // A value that cannot be parsed keeps the default fail policy. Any parsed non-zero
            // value means FailOpen, and zero means FailSecure.
            if (MsiBooleanToBoolean(
                actionArguments[4],
                "failopen", currSettings.failPolicy == Valnovan.Authentication.FailOpen))
            {
                currSettings.failPolicy = Valnovan.Authentication.FailOpen;
            }
            else
            {
                currSettings.failPolicy = Valnovan.Authentication.FailSecure;
            }

            currSettings.rdpOnly = MsiBooleanToBoolean(
                actionArguments[5],
                "rdponly", currSettings.rdpOnly);

            // Store the configuration
            Util.Serialization.Registry.SerializeObject(currSettings, WindowsLogon.Key_Settings_Local, new Valnovan.WindowsLogon.Configuration());

            return InstallUtilIIS.ExitCode.Success;
        }   // StoreConfiguration

        /// <summary>
        /// Convert the string Boolean representation from an MSI property into a Boolean value.
        /// </summary>
        /// <remarks>
        /// The caller can specify a custom default value for the instance where the property isn't recognized.
        /// </remarks>
        static bool MsiBooleanToBoolean(string booleanString, string valueDescription, bool defaultValue)
        {
            Boolean currValue = defaultValue;
            Boolean success = false;

            int intValue = 0;

            if (!String.IsNullOrWhiteSpace(booleanString))
            {
                // If the received string represents a formatted property (i.e., '#1' for true)
                if (booleanString[0] == '#')
                {
                    // A lone "#" fails to parse here and falls back to the default value.
                    if (Int32.TryParse(booleanString.Substring(1), out intValue))
                    {
                        currValue = (intValue == 0) ? false : true;
                        success = true;
                    }
                }
                else
                {
                    // If the received string represents an unformatted integer ('1')
                    if (Int32.TryParse(booleanString, out intValue))
                    {
                        currValue = (intValue == 0) ? false : true;
                        success = true;
                    }
                }

                // Notify in event of parsing failure
                if (!success)
                {
                    Console.WriteLine("Error parsing string {0} for {1}.  Defaulting to {2}.", booleanString, valueDescription, defaultValue);
                }
            }
            else
            {
                Console.WriteLine("Empty string specified for {0}.  Defaulting to {1}.", valueDescription, defaultValue);
            }

            return currValue;
        }   // MsiBooleanToBoolean

        #endregion  // Methods
    }   // WindowsLogon
}   // Valnovan.Install
