/*
 * Adds or removes a read access rule for one account on the private key of one certificate, or of
 * every certificate with a private key in a store. Main parses the arguments into a store
 * location, store name, search mode and action. It then either finds a single certificate through
 * LoadCertificate or walks the whole store, and passes each certificate to
 * GrantOrRevokeRightsToPrivateKey. For a CryptoAPI key, that method rewrites the key container's
 * security; for a CNG key, it finds the key file on disk and edits the file's ACL. GetKeyFileName
 * reads the unique container name through native calls and frees the handle it acquires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Security.Cryptography.X509Certificates;

namespace Valnovan.RemoteDesktop
{
	/// <summary>
	/// Grants read rights to a certificate's private key to a specified account.
	/// </summary>
	class GrantRightsToPrivateKey
	{
        #region P-Invoke declarations

        /// <summary>
        /// Returns a handle to the certificate's private key and reports in freeCertificateHandle
        /// whether the caller must release it. keySpecInfo tells whether the handle is a CryptoAPI
        /// or an NCrypt handle, and GetKeyFileName uses it to pick the release call.
        /// </summary>
        [DllImport("crypt32", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool CryptAcquireCertificatePrivateKey(
            IntPtr certContext, uint flags, IntPtr pvReserved, ref IntPtr certificateHandle, ref int keySpecInfo, ref bool freeCertificateHandle);

        /// <summary>
        /// When resultData is IntPtr.Zero, the call only writes the required buffer size into
        /// resultDataBufferSize; the second call fills a buffer of that size.
        /// </summary>
        [DllImport("advapi32", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool CryptGetProvParam(
          IntPtr certificateHandle, CryptGetProvParamType queryType, IntPtr resultData, ref int resultDataBufferSize, uint queryFlags);

        /// <summary>
        /// A second binding of the same native CryptGetProvParam entry point, taking a managed byte
        /// array as the output buffer instead of a raw pointer.
        /// </summary>
        [DllImport("advapi32", EntryPoint="CryptGetProvParam", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool CryptGetProvParamFutz(
          IntPtr certificateHandle, CryptGetProvParamType queryType, byte[] resultData, ref int resultDataBufferSize, uint queryFlags);

        /// <summary>
        /// Releases a CryptoAPI provider handle; GetKeyFileName uses it only when keySpecInfo is
        /// not the NCrypt marker.
        /// </summary>
        [DllImport("advapi32", SetLastError=true)]
        static extern bool CryptReleaseContext(IntPtr contextHandle, uint flags);

        /// <summary>
        /// Frees an NCrypt handle and returns a status code rather than a bool.
        /// </summary>
        [DllImport("Ncrypt")]
        private static extern int NCryptFreeObject(IntPtr hObject);

        #endregion

        #region Subordinate enumerations
	    /// <summary>
	    /// Main returns these as the process exit code with default numbering: Success is 0,
	    /// CertificateNotFound is 1, InvalidCommandLine is 2 and GeneralFailure is 3.
	    /// </summary>
	    private enum ExitCode
	    {
	        Success,
	        CertificateNotFound,
            InvalidCommandLine,
            GeneralFailure
	    }

	    /// <summary>
	    /// Set by the -s, -t or -a switch in the third argument.
	    /// </summary>
	    private enum CertificateFindMode
	    {
            Subject,
            Thumbprint,
            All
	    }

	    /// <summary>
	    /// Grant is the default; a trailing -d after the account name selects Revoke.
	    /// </summary>
	    private enum ActionMode
	    {
            Grant,
            Revoke
	    }

        /// <summary>
        /// Query codes for the second parameter of CryptGetProvParam; the shown code passes only
        /// PP_UNIQUE_CONTAINER.
        /// </summary>
        public enum CryptGetProvParamType
        {
            PP_ENUMALGS = 1,
            PP_ENUMCONTAINERS = 2,
            PP_IMPTYPE = 3,
            PP_NAME = 4,
            PP_VERSION = 5,
            PP_CONTAINER = 6,
            PP_CHANGE_PASSWORD = 7,
            PP_KEYSET_SEC_DESCR = 8,
            PP_CERTCHAIN = 9,
            PP_KEY_TYPE_SUBTYPE = 10,
            PP_PROVTYPE = 16,
            PP_KEYSTORAGE = 17,
            PP_APPLI_CERT = 18,
            PP_SYM_KEYSIZE = 19,
            PP_SESSION_KEYSIZE = 20,
            PP_UI_PROMPT = 21,
            PP_ENUMALGS_EX = 22,
            PP_ENUMMANDROOTS = 25,
            PP_ENUMELECTROOTS = 26,
            PP_KEYSET_TYPE = 27,
            PP_ADMIN_PIN = 31,
            PP_KEYEXCHANGE_PIN = 32,
            PP_SIGNATURE_PIN = 33,
            PP_SIG_KEYSIZE_INC = 34,
            PP_KEYX_KEYSIZE_INC = 35,
            PP_UNIQUE_CONTAINER = 36,
            PP_SGC_INFO = 37,
            PP_USE_HARDWARE_RNG = 38,
            PP_KEYSPEC = 39,
            PP_ENUMEX_SIGNING_PROT = 40,
            PP_CRYPT_COUNT_KEY_USE = 41
        }
	    #endregion
		public static int Main(string[] args)
		{
			bool validCommandLine = false;
            ActionMode actionMode = ActionMode.Grant;
            StoreLocation storeLocation = StoreLocation.LocalMachine;
            StoreName storeName = StoreName.My;
            CertificateFindMode findMode = CertificateFindMode.Subject;
            string certificateSearchKeyword = null;
            string certificateThumbprint = null;
		    // With -s or -t, the search value is at args[3], so the account name is at args[4].
		    // The -a switch takes no value, so the account moves to args[3].
		    int accountNameIndex = 4;
            string targetAccountName = null;
            X509Certificate2 targetCertificate = null;
		    X509Store targetStore;

            ExitCode exitCode = ExitCode.InvalidCommandLine;
			try
			{
				Console.WriteLine("GrantRightsToKey v1.0");
				Console.WriteLine("Copyright (c) 2014 Valnovan Security");
				Console.WriteLine("");

				// Four to six arguments are accepted, for example "CurrentUser My -a svc" (4) or
				// "LocalMachine My -t ABC123 svc -d" (6). Enum.Parse ignores case, and an unknown
				// store name throws to the outer catch.
				if (args.Length >= 4 && args.Length <= 6)
				{
                    storeLocation = (StoreLocation)Enum.Parse(typeof(StoreLocation), args[0], true);
                    storeName = (StoreName)Enum.Parse(typeof(StoreName), args[1], true);
                    validCommandLine = true;
					if (args[2].Equals("-s", StringComparison.CurrentCultureIgnoreCase))
                    {
                        findMode = CertificateFindMode.Subject;
                        certificateSearchKeyword = args[3];
                    }
					else if (args[2].Equals("-t", StringComparison.CurrentCultureIgnoreCase))
                    {
                        findMode = CertificateFindMode.Thumbprint;
                        certificateThumbprint = args[3];
                    }
					else if (args[2].Equals("-a", StringComparison.CurrentCultureIgnoreCase))
                    {
                        findMode = CertificateFindMode.All;
                        accountNameIndex = 3;
                    }
                    else
                    {
                        validCommandLine = false;
                    }

                    targetAccountName = args[accountNameIndex];

                    // At most one argument may follow the account name, and it must be -d. With -a
                    // and five arguments, accountNameIndex is 3, 5 equals 3+2, and args[4] must be
                    // -d. With -s and five arguments the test 5 >= 6 fails, so the action stays
                    // Grant.
                    if (args.Length >= accountNameIndex + 2)
				    {
				        if (args.Length == accountNameIndex + 2 && args[accountNameIndex + 1].Equals("-d", StringComparison.CurrentCultureIgnoreCase))
				        {
				            actionMode = ActionMode.Revoke;
				        }
				        else
				        {
				            validCommandLine = false;
				        }
				    }
				}

				if (!validCommandLine)
				{
			        Console.WriteLine("Grants read rights for a certificate's private key to a specified account.");
			        Console.WriteLine("Command line syntax:");
                    Console.WriteLine("{context} {store} ((-s \"{searchKeyword}\" ) | (-t \"{thumbprint}\") | -a) {accountName} [-d]");
                    Console.WriteLine("   <context> := LocalMachine | CurrentUser");
                    Console.WriteLine("   <store> := My, Root, or Ca");
                    Console.WriteLine("   <searchKeyword> := a keyword that must exist in the certificate subject.");
                    Console.WriteLine("   <thumbprint> := the value of the certificate hash as a hex string with no");
                    Console.WriteLine("                   suffix, postfix, spacing, or separators.");
                    Console.WriteLine("   <accountName> := the name of the account to grant rights to.");
                    Console.WriteLine("   -s and -t specify a single target cert to grant to/revoke from.");
                    Console.WriteLine("   -a specifies ALL certs in the specified store");
                    Console.WriteLine("   -d Causes the specified right grant to be removed instead");
			        return (int)exitCode;
				}
                // From here on, any exception caught by the outer catch reports GeneralFailure
                // (3).
                exitCode = ExitCode.GeneralFailure;
                if (findMode != CertificateFindMode.All)
                {
                    // If comma separators are not followed by a space, the certificate is not found.
                    // So, we are defensively replacing all commas with a comma + space.
                    if (findMode == CertificateFindMode.Subject)
                    {
                        // For example, "CN=host,O=Org" becomes "CN=host, O=Org" before the
                        // distinguished-name lookup.
                        certificateSearchKeyword = certificateSearchKeyword.Replace(",", ", ");
                        // LoadCertificate throws when no certificate or more than one matches.
                        // That exception reaches the outer catch, so those cases end with
                        // GeneralFailure.
                        targetCertificate = LoadCertificate(storeName, storeLocation, X509FindType.FindBySubjectDistinguishedName,
                            certificateSearchKeyword);
                    }
                    else
                    {
                        targetCertificate = LoadCertificate(storeName, storeLocation, X509FindType.FindByThumbprint,
                            certificateThumbprint);
                    }

                    if (targetCertificate != null)
                    {
                        GrantOrRevokeRightsToPrivateKey(targetCertificate, targetAccountName, actionMode);
                        if (actionMode == ActionMode.Grant)
                        {
                            Console.WriteLine("Successfully granted read rights for {0} to {1}.",
                                targetCertificate.SubjectName.Name, targetAccountName);
                        }
                        else
                        {
                            Console.WriteLine("Successfully revoked read rights for {0} to {1}.",
                                targetCertificate.SubjectName.Name, targetAccountName);
                        }
                        exitCode = ExitCode.Success;
                    }
                    else
                    {
                        Console.WriteLine("Unable to locate the specified certificate.");
                        exitCode = ExitCode.CertificateNotFound;
                    }
                }
                else
                {
                    // The store is opened read-only because only key ACLs change, not the store's
                    // contents.
                    targetStore = new X509Store(storeName, storeLocation);
                    targetStore.Open(OpenFlags.ReadOnly);
                    foreach (var theCert in targetStore.Certificates)
                    {
                        // Each certificate has its own try, so a failure is printed and the loop
                        // goes on. The exit code is still Success after such failures.
                        try
                        {
                            // Certificates without a private key are skipped without any message.
                            if (theCert.HasPrivateKey)
                            {
                                GrantOrRevokeRightsToPrivateKey(theCert, targetAccountName, actionMode);
                                if (actionMode == ActionMode.Grant)
                                {
                                    Console.WriteLine("Successfully granted read rights for {0} to {1}.",
                                        theCert.SubjectName.Name, targetAccountName);
                                }
                                else
                                {
                                    Console.WriteLine("Successfully revoked read rights for {0} to {1}.",
                                        theCert.SubjectName.Name, targetAccountName);
                                }
                            }
                        }
                        catch (Exception innerExc)
                        {
                            Console.WriteLine("Error {0} on certificate {1}:  {2}",
                                innerExc.GetType().Name, theCert.SubjectName.Name, innerExc.Message);
                        }
                    }
                    targetStore.Close();
                    exitCode = ExitCode.Success;
                }
			}
			catch(Exception theException)
			{
                // The exit code stays at whatever stage was reached: InvalidCommandLine during
                // parsing, GeneralFailure after it.
                Console.WriteLine("GrantRightsToPrivateKey failed, error type {0}:  {1}", theException.GetType().Name, theException.Message);
			}

            return (int)exitCode;
		}

        /// <summary>
        /// Grants or revokes vault container and private key file system rights for the given key pair to the specified 
        /// target user account identity.
        /// </summary>
        /// <param name="targetCertificate"> The target certificate.  This method will obtain the
        /// certificate's private key, determine the key file and vault container, and apply the 
        /// specified security change. </param>
        /// <param name="targetAccountName">The account to apply the security change to.</param>
        /// <param name="actionToPerform">Grant or revoke the read right.</param>
        private static void GrantOrRevokeRightsToPrivateKey(X509Certificate2 targetCertificate, string targetAccountName, ActionMode actionToPerform)
        {
            // A key that is not CNG is treated as a CryptoAPI container, whose security is set
            // through CspParameters. A CNG key is handled as a file whose ACL is edited directly.
            if (!targetCertificate.HasCngKey())
            {
                var targetPrivateKey = targetCertificate.PrivateKey as RSACryptoServiceProvider;

                // Rebuilds the parameters from the existing container's provider type, provider
                // name and container name, so the new provider instance opens that same container.
                CspParameters theCspParameters = new CspParameters(targetPrivateKey.CspKeyContainerInfo.ProviderType,
                    targetPrivateKey.CspKeyContainerInfo.ProviderName,
                    targetPrivateKey.CspKeyContainerInfo.KeyContainerName);
                // UseExistingKey makes opening fail if the container is missing, so no new key
                // pair is ever created here. UseMachineKeyStore is set only for a key of the
                // machine key set, so a CurrentUser key is opened in the user's key set.
                theCspParameters.Flags = (targetPrivateKey.CspKeyContainerInfo.MachineKeyStore ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags) | CspProviderFlags.UseExistingKey;
                // Starts from the container's current security descriptor, so the added or removed
                // rule changes the existing rules instead of replacing them all.
                theCspParameters.CryptoKeySecurity = targetPrivateKey.CspKeyContainerInfo.CryptoKeySecurity;

                if (actionToPerform == ActionMode.Grant)
                {
                    theCspParameters.CryptoKeySecurity.AddAccessRule(new CryptoKeyAccessRule(targetAccountName,
                        CryptoKeyRights.GenericRead, AccessControlType.Allow));
                }
                else
                {
                    var accountIdentity = new NTAccount(targetAccountName);
                    // Rules are read in NTAccount form so they can be compared with the account
                    // built from targetAccountName, with inherited rules included. A match may be
                    // GenericRead alone or GenericRead with Synchronize, and only the first match
                    // is removed.
                    var targetRule = theCspParameters.CryptoKeySecurity.GetAccessRules(true, true, accountIdentity.GetType())
                        .OfType<CryptoKeyAccessRule>()
                        .FirstOrDefault(x => x.IdentityReference.Equals(accountIdentity) &&
                                             x.AccessControlType == AccessControlType.Allow &&
                                             (x.CryptoKeyRights == (CryptoKeyRights.Synchronize | CryptoKeyRights.GenericRead) ||
                                              x.CryptoKeyRights == CryptoKeyRights.GenericRead));
                    if (targetRule != null)
                    {
                        theCspParameters.CryptoKeySecurity.RemoveAccessRule(targetRule);
                    }
                }

                // Opening the container with these parameters writes
                // theCspParameters.CryptoKeySecurity to it, so the empty body is enough. When no
                // rule matched on revoke, the unchanged descriptor is written back.
                using (RSACryptoServiceProvider targetKeyContainerKeyPair = new RSACryptoServiceProvider(theCspParameters))
                {
                }
            }
            else
            {
                // UniqueName is used as the key's file name, passed as the search pattern to
                // Directory.GetFiles in each candidate folder.
                var pkeyName = targetCertificate.GetCngPrivateKey().UniqueName;
                var defaultCryptoKeysFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Crypto\Keys");
                List<string> potentialKeyFolders = new List<string>(new[] {
                    @"%ALLUSERSPROFILE%\Application Data\Microsoft\Crypto\SystemKeys",
                    @"%WINDIR%\ServiceProfiles\LocalService",
                    @"%WINDIR%\ServiceProfiles\NetworkService",
                    @"%ALLUSERSPROFILE%\Application Data\Microsoft\Crypto\Keys"});
                potentialKeyFolders.Insert(0, defaultCryptoKeysFolder);

                string keyFolder;
                string[] keyContainers = null;
                string pkeyFileName = null;
                foreach (var keyLoc in potentialKeyFolders)
                {
                    // Expands %ALLUSERSPROFILE% and %WINDIR% in the candidate path; an already
                    // absolute path passes through unchanged.
                    keyFolder = Environment.ExpandEnvironmentVariables(keyLoc);
                    // A folder that is missing or cannot be read throws here; the exception is
                    // swallowed so the search moves on to the next folder.
                    try
                    {
                        // Reset on each pass so a result from the previous folder is never taken
                        // for this one.
                        keyContainers = null;
                        keyContainers = Directory.GetFiles(keyFolder, pkeyName);
                    }
                    catch
                    {
                    }

                    // A folder counts only when it has exactly one match, and the first such
                    // folder ends the search.
                    if (keyContainers != null && keyContainers.Length == 1)
                    {
                        pkeyFileName = keyContainers[0];
                        break;
                    }
                }
                if (pkeyFileName != null)
                {
                    var accountIdentity = new NTAccount(targetAccountName);
                    // Only the Access section is loaded, so SetAccessControl writes back the DACL
                    // alone and leaves the owner unchanged.
                    FileSecurity keyContainerSecurity = new FileSecurity(pkeyFileName, AccessControlSections.Access);
                    if (actionToPerform == ActionMode.Grant)
                    {
                        keyContainerSecurity.AddAccessRule(new FileSystemAccessRule(targetAccountName,
                            FileSystemRights.ReadAndExecute, AccessControlType.Allow));
                        File.SetAccessControl(pkeyFileName, keyContainerSecurity);
                    }
                    else
                    {
                        // An allow rule for the account matches when its rights are Read,
                        // ReadAndExecute, or ReadAndExecute with Synchronize. Inherited rules are
                        // included, and only the first match is removed.
                        var targetRule = keyContainerSecurity.GetAccessRules(true, true, accountIdentity.GetType())
                            .OfType<FileSystemAccessRule>()
                            .FirstOrDefault(x => x.IdentityReference.Equals(accountIdentity) &&
                                                 x.AccessControlType == AccessControlType.Allow &&
                                                 (x.FileSystemRights == FileSystemRights.Read ||
                                                  x.FileSystemRights == FileSystemRights.ReadAndExecute ||
                                                  x.FileSystemRights == (FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize)));
                        if (targetRule != null)
                        {
                            keyContainerSecurity.RemoveAccessRule(targetRule);
                            // The file is written only when a rule was actually removed.
                            File.SetAccessControl(pkeyFileName, keyContainerSecurity);
                        }
                    }
                }
                else
                {
                    // Callers report this through their catch blocks: per certificate in the -a
                    // loop, and through the outer catch otherwise.
                    throw new FileNotFoundException(String.Format("Unable to find private key file {0}", pkeyName), pkeyName);
                }
            }
        }

        /// <summary>
        /// Loads a certificate for the given purpose.
        /// </summary>
        /// <param name="storeName">The store to look in.</param>
        /// <param name="storeLocation">The store location.</param>
        /// <param name="findType">Type of the find to perform.</param>
        /// <param name="findKey">The search keyword.</param>
        /// <returns>An X509Certificate2 object or null.</returns>
        private static X509Certificate2 LoadCertificate(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findKey)
        {
            // The Find call passes validOnly false, so expired or untrusted certificates also
            // count as matches. For example, a thumbprint matching two copies of one certificate
            // throws instead of picking one.
            X509Certificate2 returnCert;

            // Try to find the certificate in the specified certificate store.
            X509Store theStore = new X509Store(storeName, storeLocation);
            // The finally block closes the store on every path, including both throws.
            theStore.Open(OpenFlags.ReadOnly);
            try
            {
                X509Certificate2Collection foundCertificates = theStore.Certificates.Find(findType, findKey, false);
                if (foundCertificates.Count > 1)
                {
                    throw new InvalidOperationException(String.Format("Multiple certificates match the specified key '{0}'.", findKey));
                }
                else if (foundCertificates.Count == 0)
                {
                    throw new FileNotFoundException(String.Format("No certificates with key '{0}' found.", findKey), findKey);
                }
                returnCert = foundCertificates[0];
            }
            finally
            {
                theStore.Close();
            }
            return returnCert;
        }

        /// <summary>
        /// Gets the key's unique container name with the usual two-call pattern: the first call
        /// gets the size, and the second fills a buffer of that size.
        /// </summary>
        private static string GetKeyFileName(X509Certificate2 targetCertificate)
        {
            IntPtr CertificateKeyHandle = IntPtr.Zero;
            bool freeCertificateHandle = false;
            // Allows the acquired handle to be an NCrypt key handle, not only a CryptoAPI provider
            // handle.
            var queryFlags = (uint)0x10000; // CRYPT_ACQUIRE_ALLOW_NCRYPT_KEY_FLAG
            int keySpecInfo = 0;
            byte[] resultDataBytes = null;
            string returnVal = null;

            if (CryptAcquireCertificatePrivateKey(
                targetCertificate.Handle, queryFlags, IntPtr.Zero, ref CertificateKeyHandle, ref keySpecInfo, ref freeCertificateHandle))
            {
                IntPtr resultDataPointer = IntPtr.Zero;
                int resultDataBufferSize = 0;
                try
                {
                    if (CryptGetProvParam(
                      CertificateKeyHandle, CryptGetProvParamType.PP_UNIQUE_CONTAINER, IntPtr.Zero,
                      ref resultDataBufferSize, 0))
                    {
                        resultDataPointer = Marshal.AllocHGlobal(resultDataBufferSize);
                        if (CryptGetProvParam(
                          CertificateKeyHandle, CryptGetProvParamType.PP_UNIQUE_CONTAINER, resultDataPointer,
                          ref resultDataBufferSize, 0))
                        {
                            resultDataBytes = new byte[resultDataBufferSize];
                            Marshal.Copy(resultDataPointer, resultDataBytes, 0, resultDataBufferSize);
                            // The last byte is the terminating zero and is dropped, so a size of
                            // 10 gives a 9-character name.
                            returnVal = Encoding.ASCII.GetString(resultDataBytes, 0, resultDataBytes.Length - 1);
                        }
                    }

                }
                finally
                {
                    // The handle is released only when the native call said the caller owns it. A
                    // keySpecInfo of -1 marks an NCrypt handle, which needs NCryptFreeObject
                    // instead of CryptReleaseContext.
                    if (freeCertificateHandle)
                    {
                        if (keySpecInfo != -1 /* CERT_NCRYPT_KEY_SPEC */)
                        {
                            CryptReleaseContext(CertificateKeyHandle, 0);
                        }
                        else
                        {
                            NCryptFreeObject(CertificateKeyHandle);
                        }
                            
                        CertificateKeyHandle = IntPtr.Zero;
                    }
                    if (resultDataPointer != IntPtr.Zero)
                    {
                        // The unmanaged buffer is freed in finally, so it is not leaked when a
                        // query or the copy fails.
                        Marshal.FreeHGlobal(resultDataPointer);
                        resultDataPointer = IntPtr.Zero;
                    }
                }
            }

            // returnVal is null when acquiring the key or either query failed, so every failure
            // ends in this exception.
            if (returnVal == null)
            {
                throw new InvalidOperationException("Unable to obtain private key file name");
            }
            return returnVal;
        }
	}
}
