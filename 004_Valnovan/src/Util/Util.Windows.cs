/*
 * Changes the access rules on a registry key and starts, stops or checks Windows services by name.
 * RemoveInheritedRightsToKey opens the key's parent through OpenRegistryKey and then the key
 * itself. It cuts the key off from inheritance, reads the rules back and purges every rule for one
 * identity, writing the rules to the key after each of the two changes. ServiceControl turns the
 * action into a target status and then, one service at a time, sends the command and blocks until
 * that status is reached.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Valnovan
{
    internal static partial class Util
    {
        internal static class RegistrySecurity
        {
            /// <summary>
            /// Stops the key inheriting rights from its parent (keeping copies of the inherited
            /// ones) and then removes every right the identity has on it, reporting each to the
            /// logger. A missing key is left alone.
            /// </summary>
            public static void RemoveInheritedRightsToKey(string keyPath, SecurityIdentifier identity, Action<string> logger)
            {
                // keyPath must hold at least one backslash: "A\B\C" gives the parent "A\B" and the
                // subkey name "C".
                int separator = keyPath.LastIndexOf('\\');
                // The subkey is opened only to read and change its permissions, which is all this
                // method needs; when the parent is missing, the subkey is never opened.
                using (RegistryKey parent = OpenRegistryKey(keyPath.Substring(0, separator), false))
                using (RegistryKey key = parent == null ? null : parent.OpenSubKey(keyPath.Substring(separator + 1), RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ReadPermissions | RegistryRights.ChangePermissions))
                {
                    if (key == null)
                    {
                        return;
                    }
                    System.Security.AccessControl.RegistrySecurity security = key.GetAccessControl();
                    // Inherited rules cannot be purged from the child, so inheritance is cut first
                    // with the inherited rules kept as explicit copies, which PurgeAccessRules can
                    // then remove.
                    security.SetAccessRuleProtection(true, true);
                    key.SetAccessControl(security);

                    // Read again so the rules seen below are those now stored on the key, copies
                    // included.
                    security = key.GetAccessControl();
                    // Explicit rules only, with identities as SecurityIdentifier so that Equals
                    // against the given SID can match.
                    foreach (RegistryAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                    {
                        if (rule.IdentityReference.Equals(identity))
                        {
                            logger(string.Format("Removing {0} {1} rights of {2} on {3}", rule.AccessControlType, rule.RegistryRights, identity, keyPath));
                        }
                    }
                    // Removes both allow and deny rules for the identity; nothing reaches the key
                    // until the write that follows.
                    security.PurgeAccessRules(identity);
                    key.SetAccessControl(security);
                }
            }
        }

        internal static class WindowsService
        {
            public enum ServiceControlAction
            {
                Start,
                Stop
            }

            public static bool IsServiceRunning(string serviceName)
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    // Reading Status for a name that is not an installed service throws
                    // InvalidOperationException.
                    return service.Status == ServiceControllerStatus.Running;
                }
            }

            /// <summary>
            /// Starts or stops each service that is not yet in that state, waiting up to
            /// timeoutSeconds for it to get there.
            /// </summary>
            public static void ServiceControl(string[] serviceNames, ServiceControlAction action, int timeoutSeconds)
            {
                ServiceControllerStatus wanted = action == ServiceControlAction.Start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                foreach (string serviceName in serviceNames)
                {
                    using (ServiceController service = new ServiceController(serviceName))
                    {
                        // A service already in the wanted state gets neither a command nor a wait.
                        if (service.Status == wanted)
                        {
                            continue;
                        }
                        if (action == ServiceControlAction.Start)
                        {
                            service.Start();
                        }
                        else
                        {
                            service.Stop();
                        }
                        // When the time runs out this throws, which ends the loop and leaves the
                        // later services untouched.
                        service.WaitForStatus(wanted, TimeSpan.FromSeconds(timeoutSeconds));
                    }
                }
            }
        }
    }
}
