using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// Runs GrantRightsToPrivateKey.exe as a program and reads what it prints and returns.
    /// </summary>
    public class GrantRightsToPrivateKeyTests
    {
        // A process of its own: Mono keeps a store's certificates once a process has read them.
        private static int Run(out string output, params string[] args)
        {
            string program = typeof(Valnovan.RemoteDesktop.GrantRightsToPrivateKey).Assembly.Location;
            return Start("mono", "\"" + program + "\" " + string.Join(" ", args), out output);
        }

        private static int Start(string file, string arguments, out string output)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void WrongArgumentsPrintTheUsageAndReturnInvalidCommandLine()
        {
            Assert.Equal(2, Run(out string output));
            Assert.Contains("Command line syntax:", output);
            Assert.Equal(2, Run(out output, "CurrentUser", "My", "-x", "thing", "someuser"));
            Assert.Contains("Command line syntax:", output);
            Assert.Equal(2, Run(out output, "CurrentUser", "My", "-a", "someuser", "-q"));
            Assert.Contains("Command line syntax:", output);
        }

        [Fact]
        public void AnUnknownThumbprintFailsWithGeneralFailure()
        {
            Assert.Equal(3, Run(out string output, "CurrentUser", "My", "-t", "0011223344", "someuser"));
            Assert.Contains("No certificates with key '0011223344' found.", output);
        }

        [Fact]
        public void AllModeWalksEveryCertificateWithAKeyAndGoesOnPastFailures()
        {
            string subject = "CN=grant-walk-" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Mono's certmgr keeps no key whose private exponent or CRT values are shorter than
            // their full length, so the key is made again until all its parts are full.
            Sh($"cd {folder} && until openssl genrsa -out k.pem 2048 2>/dev/null && openssl rsa -in k.pem -traditional -outform DER 2>/dev/null | openssl asn1parse -inform DER | awk '/INTEGER/ {{ n++; split($0, a, / l= */); l = a[2] + 0; if (n == 4 && l < 256 || n > 6 && l < 128) short = 1 }} END {{ exit short }}'; do :; done");
            // certmgr imports the certificate with its key, as a person would here.
            Sh($"cd {folder} && openssl req -x509 -key k.pem -out c.pem -days 2 -subj /{subject} 2>/dev/null && openssl pkcs12 -export -legacy -in c.pem -inkey k.pem -out c.pfx -passout pass:pw && certmgr -add -c -p pw My c.pfx");
            var certificate = new X509Certificate2(Path.Combine(folder, "c.pem"));
            try
            {
                Assert.Equal(0, Run(out string output, "CurrentUser", "My", "-a", "someuser", "-d"));
                // Windows alone can change a key's rights: here each certificate with a key is
                // reached, its failure is printed, and the walk goes on.
                Assert.Contains("on certificate " + subject + ":", output);
            }
            finally
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(certificate);
                }
                Directory.Delete(folder, true);
            }
        }

        private static void Sh(string command)
        {
            Assert.Equal(0, Start("/bin/sh", "-c \"" + command + "\"", out string output));
        }
    }
}
