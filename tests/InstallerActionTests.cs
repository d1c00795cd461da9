/*
 * Runs the installer's winlogonstoreconfig action and other command lines through
 * InstallUtilIIS.Main, then reads the logon settings it wrote back from the registry. StoreAndRead
 * deletes the settings key after each read, so each call starts without stored settings.
 */
using System;
using Valnovan.Install;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// The installer's actions through InstallUtilIIS's start, on Mono's registry.
    /// </summary>
    public class InstallerActionTests
    {
        private const string SettingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Valnovan Security\ValnovanCredProv";

        /// <summary>
        /// Arguments follow the action name in order: host, integration id, secret, then three
        /// flags read as auto push, fail open and RDP only, as StoredLogonSettingsReadBack shows.
        /// </summary>
        private static WindowsLogon.Configuration StoreAndRead(params string[] arguments)
        {
            try
            {
                string[] args = new string[arguments.Length + 1];
                args[0] = "winlogonstoreconfig";
                arguments.CopyTo(args, 1);
                Assert.Equal((int)InstallUtilIIS.ExitCode.Success, InstallUtilIIS.Main(args));
                return Util.Serialization.Registry.DeserializeObject<WindowsLogon.Configuration>(SettingsKey);
            }
            finally
            {
                // Runs on failure too, so a failed Main leaves no settings behind for the next
                // call.
                Util.DeleteRegistryKey(SettingsKey);
            }
        }

        [Fact]
        public void StoredLogonSettingsReadBack()
        {
            WindowsLogon.Configuration read = StoreAndRead("api-host.example", "DIKEY", "SKEY", "#1", "0", "1");
            Assert.Equal("api-host.example", read.apiHostname);
            Assert.Equal("DIKEY", read.integrationId);
            Assert.Equal("SKEY", read.integrationSecret);
            Assert.True(read.autoPush);
            // A fail-open argument of 0 selects the FailSecure instance itself.
            Assert.Same(Authentication.FailSecure, read.failPolicy);
            Assert.True(read.rdpOnly);
        }

        [Theory]
        [InlineData("#1", true)]
        [InlineData("1", true)]
        [InlineData("0", false)]
        // Unparsable values keep the default policy, which is fail open.
        [InlineData("yes", true)]
        [InlineData("#", true)]
        [InlineData("", true)]
        public void InstallerBooleansAreReadAsTheMsiWritesThem(string failOpen, bool expected)
        {
            // Only the fifth argument varies; the result is whether the stored policy equals
            // FailOpen.
            Assert.Equal(expected, StoreAndRead("h", "i", "s", "0", failOpen, "0").failPolicy.Equals(Authentication.FailOpen));
        }

        [Theory]
        // 1 is InvalidActionCommandLine, 2 UnknownAction.
        [InlineData(1, "winlogonstoreconfig", "h", "i", "s")]
        [InlineData(1, "winlogonsecurekeys", "extra")]
        [InlineData(1, "rdwenablelog", "net", "net")]
        [InlineData(1, "rdwenablelog", "ssl")]
        [InlineData(1, "rdwdisablelog", "net", "net")]
        [InlineData(1, "RDWDISABLELOG", "all")]
        [InlineData(1, "rdwistsgrunning", "now")]
        [InlineData(2, "rdwinstall")]
        public void WrongCommandLinesAreRefused(int expected, params string[] args)
        {
            // winlogonstoreconfig with three values instead of six gives 1, as do the other
            // actions here with extra or unaccepted arguments; rdwinstall gives 2.
            Assert.Equal(expected, InstallUtilIIS.Main(args));
        }
    }
}
