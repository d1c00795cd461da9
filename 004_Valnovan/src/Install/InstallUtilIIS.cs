using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace Valnovan.Install
{
    /// <summary>
    /// The installer's custom action program: runs the action named by the first argument with the
    /// rest as its arguments, prints the output properties the action set as NAME=VALUE lines, and
    /// exits with the ExitCode.
    /// </summary>
    static class InstallUtilIIS
    {
        /// <summary>
        /// The values are the process exit codes.
        /// </summary>
        public enum ExitCode
        {
            Success = 0,
            InvalidActionCommandLine = 1,
            UnknownAction = 2,
            ActionFailed = 3
        }

        /// <summary>
        /// Properties an action hands back to the installer.
        /// </summary>
        public class PropertyDictionary : Dictionary<string, string>
        {
        }

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: InstallUtilIIS ACTION [ARGUMENT ...]");
                return (int)ExitCode.InvalidActionCommandLine;
            }

            PropertyDictionary outputProperties = new PropertyDictionary();
            ExitCode exitCode = ExitCode.UnknownAction;
            string[] actionArguments = args.Skip(1).ToArray();
            try
            {
                if (!RemoteDesktopWeb.ProcessCommandLine(args[0], actionArguments, ref outputProperties, ref exitCode) &&
                    !WindowsLogon.ProcessCommandLine(args[0], actionArguments, ref outputProperties, ref exitCode))
                {
                    Console.WriteLine("Unknown action {0}", args[0]);
                }
            }
            catch (Exception failure)
            {
                Console.WriteLine("Action {0} failed, error type {1}:  {2}", args[0], failure.GetType().Name, failure.Message);
                exitCode = ExitCode.ActionFailed;
            }

            foreach (KeyValuePair<string, string> property in outputProperties)
            {
                Console.WriteLine("{0}={1}", property.Key, property.Value);
            }
            return (int)exitCode;
        }

        /// <summary>
        /// The Domain Users group of the machine's domain, or null off a domain.
        /// </summary>
        public static SecurityIdentifier GetDomainUsersSid()
        {
            if (!Util.ActiveDirectory.IsInDomain())
            {
                return null;
            }
            NTAccount domainUsers = new NTAccount(Util.ActiveDirectory.GetDomainName_Netbios(Util.ActiveDirectory.GetMachineDomain()), "Domain Users");
            return (SecurityIdentifier)domainUsers.Translate(typeof(SecurityIdentifier));
        }

        /// <summary>
        /// Runs the step, printing its failure, if any, with what it was doing.
        /// </summary>
        public static void DoNoThrowAndLogFailure(Action step, string description)
        {
            Exception failure = Util.DoNothrow(step);
            if (failure != null)
            {
                Console.WriteLine("Failure {0}, error type {1}:  {2}", description, failure.GetType().Name, failure.Message);
            }
        }

        /// <summary>
        /// Prints each right that RemoveInheritedRightsToKey removes.
        /// </summary>
        public static void RegistryRightsRemovalLogger(string message)
        {
            Console.WriteLine(message);
        }
    }
}
