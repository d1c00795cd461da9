/*
 * Drives the authentication device through the host's calls, Initialize, PrepareAction and
 * PerformAction, with its settings written to the registry key it reads. Each test instance
 * deletes that key on construction and on disposal. It also starts a background thread that closes
 * every open form about every 100 ms, so error boxes do not block a test. InitializedDevice writes
 * the four settings and initializes a device, and the tests then check the error text the device
 * returns, which begins with a category and a \a separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Epic.Core.Authentication;
using Epic.Core.Authentication.AuthenticationCommon;
using Microsoft.Win32;
using Valnovan.Windows.Epic;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// The Epic authentication device as the Epic host drives it, with its settings in Mono's
    /// registry. The device reports errors in message boxes too; these tests close each box as it
    /// opens (they run under Xvfb).
    /// </summary>
    public class EpicAuthenticationDeviceTests : IDisposable
    {
        private const string SettingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Valnovan Security\Epic";
        /// <summary>
        /// Volatile so that the closing thread sees the flag Dispose sets, and its loop ends.
        /// </summary>
        private volatile bool finished;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with no settings and its
        /// own closing thread.
        /// </summary>
        public EpicAuthenticationDeviceTests()
        {
            Util.DeleteRegistryKey(SettingsKey);
            new Thread(() =>
            {
                while (!finished)
                {
                    Util.DoNothrow(() =>
                    {
                        // ToArray takes a snapshot because closing forms changes OpenForms;
                        // BeginInvoke runs Close on the thread that owns each form.
                        foreach (Form box in Application.OpenForms.Cast<Form>().ToArray())
                        {
                            box.BeginInvoke(new Action(box.Close));
                        }
                    });
                    Thread.Sleep(100);
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            finished = true;
            Util.DeleteRegistryKey(SettingsKey);
        }

        /// <summary>
        /// A usernameSource of 0 makes the device ask for UserID alone, and 1 makes it ask for
        /// UserID and DomainName, as PrepareActionAsksForTheUsernamesItNeeds shows.
        /// </summary>
        private static AuthenticationDevice InitializedDevice(int usernameSource)
        {
            using (RegistryKey key = Util.OpenRegistryKey(SettingsKey, true))
            {
                key.SetValue("ApiHostName", "localhost");
                key.SetValue("IntegrationId", AuthenticationClientTests.IntegrationId);
                key.SetValue("IntegrationSecret", AuthenticationClientTests.IntegrationSecret);
                key.SetValue("EpicUsernameSource", usernameSource, RegistryValueKind.DWord);
            }
            var device = new AuthenticationDevice();
            // Initialize must succeed with no error text; tests that need a failing Initialize
            // build the device themselves.
            Assert.True(device.Initialize(null, new Dictionary<string, string>(), out string errorMessage, out bool persistent));
            Assert.Null(errorMessage);
            return device;
        }

        [Fact]
        public void InitializeNeedsTheSettingsAndRunsOnce()
        {
            var unset = new AuthenticationDevice();
            // The constructor deleted the settings key, so ApiHostName is reported as not
            // specified.
            Assert.False(unset.Initialize(null, new Dictionary<string, string>(), out string errorMessage, out bool persistent));
            Assert.Equal("Generic\aConfiguration value ApiHostName was not specified or is missing.  Unable to authenticate to Valnovan.", errorMessage);

            var device = InitializedDevice(0);
            // A second Initialize on an initialized device fails instead of configuring it again.
            Assert.False(device.Initialize(null, new Dictionary<string, string>(), out errorMessage, out persistent));
            Assert.Equal("Generic\aThe Valnovan authentication device has already initialized.", errorMessage);
        }

        [Fact]
        public void PrepareActionAsksForTheUsernamesItNeeds()
        {
            Assert.True(InitializedDevice(0).PrepareAction(AuthenticationObject.User, AuthenticationAction.Login, new Dictionary<string, string>(), out var neededInfo, out string errorMessage));
            Assert.Equal(new[] { "UserID" }, neededInfo.Keys);
            Assert.True(InitializedDevice(1).PrepareAction(AuthenticationObject.User, AuthenticationAction.Login, new Dictionary<string, string>(), out neededInfo, out errorMessage));
            Assert.Equal(new[] { "UserID", "DomainName" }, neededInfo.Keys);
            Assert.Equal(AuthDataRequirement.Needed, neededInfo["DomainName"]);
        }

        [Fact]
        public void PerformActionReportsItsFailuresToTheHost()
        {
            var device = InitializedDevice(0);
            // The action cast from 1 is answered with a Mismatch failure.
            device.PerformAction(AuthenticationObject.User, (AuthenticationAction)1, new Dictionary<string, string> { { "UserID", "alice" } }, out bool failed, out string errorMessage);
            Assert.True(failed);
            Assert.StartsWith("Mismatch\a", errorMessage);

            // A login without UserID is a Fault that names the missing key.
            device.PerformAction(AuthenticationObject.User, AuthenticationAction.Login, new Dictionary<string, string>(), out failed, out errorMessage);
            Assert.True(failed);
            Assert.StartsWith("Fault\aUsername key UserID not provided", errorMessage);

            // The sign-in prompt cannot run here (WPF), so a login ends in the failure the device
            // hands back to the host.
            Dictionary<string, string> data = device.PerformAction(AuthenticationObject.User, AuthenticationAction.Login, new Dictionary<string, string> { { "UserID", "alice" } }, out failed, out errorMessage);
            Assert.True(failed);
            Assert.StartsWith("Unknown\aError ", errorMessage);
            // No data comes back with the failure.
            Assert.Empty(data);
        }
    }
}
