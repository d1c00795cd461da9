/*
 * Exercises the client's core pieces: settings written to and read back from the registry, the
 * agent string, each settings class's own round-trip check, the username formatting a Client
 * applies after Initialize, and how failure policies turn exceptions into decisions. Registry
 * tests build a path from a new GUID and delete that key in finally, so separate runs do not share
 * a key or leave one behind. NewConfiguration supplies the few fields every test needs, and each
 * test then changes only what it checks.
 */
using System;
using System.Net;
using Microsoft.Win32;
using Xunit;
using static Valnovan.Authentication;
using FailPoint = Valnovan.Authentication.CommunicationFailurePolicy_ByType.FailPoint;

namespace Valnovan.Tests
{
    public class ClientCoreTests
    {
        /// <summary>
        /// Sets just the host, integration id, secret and agent string; every other field keeps its
        /// default unless a test changes it.
        /// </summary>
        private static Configuration NewConfiguration()
        {
            return new Configuration { apiHostname = "localhost", integrationId = "DIXXXXXXXXXXXXXXXXXX", integrationSecret = "secret", agentString = "Tests" };
        }

        [Fact]
        public void AConfigurationSavedToTheRegistryReadsBackEqual()
        {
            // ToString("N") writes the GUID as 32 hex digits without hyphens, so each run writes
            // to a fresh subkey under HKCU.
            string path = @"HKCU\SOFTWARE\ValnovanTests\" + Guid.NewGuid().ToString("N");
            Configuration saved = NewConfiguration();
            saved.connectViaPort = 8443;
            // 4000000000 is above Int32.MaxValue (2147483647), so the assertion below checks that
            // the round trip keeps a value too large for a signed 32-bit number.
            saved.totalTimeout = 4000000000;
            saved.automaticRetryOnFailure_Count = 5;
            saved.valnovanTimeOffsetUpdateInterval = TimeSpan.FromHours(3);
            saved.valnovanUserNameFormat = ClientBaseConfiguration.ValnovanUsernameFormat.UPN;
            // Flags joined with | let one argument name several fail points; this policy is not
            // FailOpen (checked below), so it is stored as separate values.
            saved.failPolicy = new CommunicationFailurePolicy_ByType(FailPoint.Connect | FailPoint.Timeout, FailPoint.Method, FailPoint.Any, FailPoint.None);
            try
            {
                Util.Serialization.Registry.SerializeObject(saved, path);
                Configuration read = Util.Serialization.Registry.DeserializeObject<Configuration>(path);

                Assert.Equal(saved.apiHostname, read.apiHostname);
                Assert.Equal(saved.integrationSecret, read.integrationSecret);
                Assert.Equal(8443, read.connectViaPort);
                Assert.Equal(4000000000, read.totalTimeout);
                Assert.Equal(5, read.automaticRetryOnFailure_Count);
                Assert.Equal(TimeSpan.FromHours(3), read.valnovanTimeOffsetUpdateInterval);
                Assert.Equal(ClientBaseConfiguration.ValnovanUsernameFormat.UPN, read.valnovanUserNameFormat);
                // Compared with Equals, which passes for an equal policy whether or not it is the
                // same instance; FailOpen must not match it.
                Assert.True(saved.failPolicy.Equals(read.failPolicy));
                Assert.False(FailOpen.Equals(read.failPolicy));

                // The fully open policy is stored as one value, read before the separate ones, and
                // read back as the singleton.
                saved.failPolicy = FailOpen;
                Util.Serialization.Registry.SerializeObject(saved, path);
                using (RegistryKey key = Util.OpenRegistryKey(path, false))
                {
                    // GetValue returns a boxed object, so this passes only when the value reads
                    // back as the int 1, as a DWord does; a string or a 64-bit 1 would not be
                    // equal.
                    Assert.Equal(1, key.GetValue("FailOpen"));
                }
                // Assert.Same checks identity: the read returns the FailOpen instance itself, not
                // an equal copy.
                Assert.Same(FailOpen, Util.Serialization.Registry.DeserializeObject<Configuration>(path).failPolicy);
            }
            finally
            {
                Util.DeleteRegistryKey(path);
            }
        }

        [Fact]
        public void TheCompatibleGuiValueSwitchesOldWorkstationsToTheCompatibleGui()
        {
            string path = @"HKCU\SOFTWARE\ValnovanTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (RegistryKey key = Util.OpenRegistryKey(path, true))
                {
                    // An explicit DWord 0 turns the setting off; the same value is then deleted so
                    // the default shows.
                    key.SetValue("GuiUseCompatibleGuiOnOldWindowsClient", 0, RegistryValueKind.DWord);
                }
                Assert.False(Util.Serialization.Registry.DeserializeObject<WindowsLogon.Configuration>(path).useCompatibleGuiOnOldWindowsClient);
                using (RegistryKey key = Util.OpenRegistryKey(path, true))
                {
                    key.DeleteValue("GuiUseCompatibleGuiOnOldWindowsClient");
                }
                // Unset, old workstations get the compatible GUI.
                Assert.True(Util.Serialization.Registry.DeserializeObject<WindowsLogon.Configuration>(path).useCompatibleGuiOnOldWindowsClient);
            }
            finally
            {
                Util.DeleteRegistryKey(path);
            }
        }

        [Fact]
        public void TheAgentStringGivesEachVersionAsMajorMinorBuildRevision()
        {
            // Tests.csproj gives this assembly, the integration, file version 1.2.3.4.
            Assert.Contains(" Integration 1.2.3.4 ", ClientBaseConfiguration.CreateAgentStringProductVersion("Tests"));
        }

        [Fact]
        public void TheSettingsClassesOwnRoundTripsRun()
        {
            // Each class's UnitTest runs its own checks; this test fails if either of them throws.
            Gui.Configuration.UnitTest();
            WindowsLogon.Configuration.UnitTest();
        }

        /// <summary>
        /// Traced cases: SAM turns bob@corp into corp\bob and joins bob with the domain corp as
        /// corp\bob; UPN turns corp\bob into bob@corp, and with the domain corp turns other\bob
        /// into bob@corp, so the domain argument wins over the one in the name.
        /// </summary>
        [Theory]
        [InlineData("UsernameOnly", "corp\\bob", null, "corp\\bob")]
        [InlineData("SAM", "bob@corp", null, "corp\\bob")]
        [InlineData("SAM", "bob", "corp", "corp\\bob")]
        [InlineData("SAM", "bob", null, "bob")]
        [InlineData("UPN", "corp\\bob", null, "bob@corp")]
        [InlineData("UPN", "other\\bob", "corp", "bob@corp")]
        public void TheServiceUsernameFollowsTheConfiguredFormat(string format, string username, string domain, string expected)
        {
            Configuration configuration = NewConfiguration();
            configuration.valnovanUserNameFormat = (ClientBaseConfiguration.ValnovanUsernameFormat)Enum.Parse(typeof(ClientBaseConfiguration.ValnovanUsernameFormat), format);
            // Switched off so a bare name with no domain stays as given: SAM with bob and a null
            // domain yields bob.
            configuration.valnovanTranslateMissingDomainToComputerDomain = false;
            using (Client client = new Client())
            {
                // The configuration reaches the client through Initialize before any username is
                // formatted.
                client.Initialize(configuration);
                Assert.Equal(expected, client.GetValnovanUsername(username, domain));
            }
        }

        [Fact]
        public void FailuresMapToTheirFailPointAndThePolicyDecides()
        {
            // Permits connection failures, denies method failures, and says nothing of timeouts;
            // a failed capabilities call is permitted for timeouts alone.
            var policy = new CommunicationFailurePolicy_ByType(FailPoint.Timeout, FailPoint.None, FailPoint.Connect, FailPoint.Method);
            // Three kinds of failure: a refused connection, a plain timeout, and a method error
            // carrying a code, a message and the request URI.
            var connect = new WebException("refused", WebExceptionStatus.ConnectFailure);
            var timeout = new TimeoutException();
            var method = new ValnovanMethodFailedException(40002, "Invalid request", null, new Uri("https://localhost/auth/v2/auth"));

            Assert.Equal(AuthenticationFailureAction.Permit, policy.AuthenticationFailureAuthenticationResult(connect, "localhost", true));
            Assert.Equal(AuthenticationFailureAction.Deny, policy.AuthenticationFailureAuthenticationResult(method, "localhost", true));
            Assert.Equal(AuthenticationFailureAction.KeepTrying, policy.AuthenticationFailureAuthenticationResult(timeout, "localhost", true));
            Assert.Equal(AuthenticationFailureAction.Deny, policy.AuthenticationFailureAuthenticationResult(null, "localhost", true));
            // A web request that timed out is a timeout too.
            Assert.True(policy.GetCapabilitiesFailureAuthenticationResult(new WebException("timed out", WebExceptionStatus.Timeout), "localhost", true));
            // A connection failure is permitted for authentication but not for the capabilities
            // call, because the two decisions come from separate arguments.
            Assert.False(policy.GetCapabilitiesFailureAuthenticationResult(connect, "localhost", true));

            // The fixed policies ignore the kind of failure: for each of the three, FailOpen
            // permits and FailSecure denies, for both calls.
            foreach (Exception failure in new Exception[] { connect, timeout, method })
            {
                Assert.Equal(AuthenticationFailureAction.Permit, FailOpen.AuthenticationFailureAuthenticationResult(failure, "localhost", true));
                Assert.Equal(AuthenticationFailureAction.Deny, FailSecure.AuthenticationFailureAuthenticationResult(failure, "localhost", true));
                Assert.True(FailOpen.GetCapabilitiesFailureAuthenticationResult(failure, "localhost", true));
                Assert.False(FailSecure.GetCapabilitiesFailureAuthenticationResult(failure, "localhost", true));
            }
        }
    }
}
