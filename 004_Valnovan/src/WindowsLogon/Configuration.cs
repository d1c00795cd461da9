/*
 * Holds the logon-specific settings, layered over the shared GUI configuration and mapped to named
 * registry values through DataMemberString and DataMemberBool attributes. The inherited host, key
 * and push properties are overridden only to attach registry value names, and their storage stays
 * in the base class. The added flags keep their own backing fields, and every setter goes through
 * SetOrThrowIfReadOnly. The constructor changes a few inherited defaults. Clone copies the added
 * fields, and UnitTest round-trips an instance through a throwaway registry key.
 */
using System;
using System.Runtime.Serialization;
using Valnovan.Gui;
using static Valnovan.Util.Serialization;
using static Valnovan.Util.Serialization.Registry;

namespace Valnovan.WindowsLogon
{
    [DataContract]
    class Configuration : Valnovan.Gui.Configuration
    {
        #region Permanent configuration values.

        /// <summary>
        /// Only the attribute differs from the base property: the get and set pass straight through
        /// to base, so the value lives in the parent class under the registry name Host.
        /// </summary>
        [DataMemberString(ValueName = "Host")]
        public override string      apiHostname
        {
            get { return base.apiHostname; }
            set { base.apiHostname = value; }
        }

        [DataMemberString(ValueName = "SKey")]
        public override string      integrationSecret
        {
            get { return base.integrationSecret; }
            set { base.integrationSecret = value; }
        }

        [DataMemberString(ValueName = "IKey")]
        public override string      integrationId
        {
            get { return base.integrationId; }
            set { base.integrationId = value; }
        }

        /// <summary>
        /// The setter carries NoInlining, like showSplashScreen's, so the JIT keeps it as a
        /// separate method, while the getter may be inlined.
        /// </summary>
        [DataMemberBool(ValueName   = "AutoPush")]
        public override bool        autoPush
        {
            get { return base.autoPush; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { base.autoPush = value; }
        }

        /// <summary>
        /// With no initializer this flag starts false, so a new instance has no fallback to the
        /// local address until a value is assigned.
        /// </summary>
        private bool property_ipFallbackToLocal;
        [DataMemberBool(ValueName   = "local_ip_fallback")]
        public virtual bool         ipFallbackToLocal
        {
            get { return property_ipFallbackToLocal; }
            set { SetOrThrowIfReadOnly(ref property_ipFallbackToLocal, value); }
        }

        private bool property_rdpOnly;
        [DataMemberBool(ValueName   = "RdpOnly")]
        public virtual bool         rdpOnly
        {
            get { return property_rdpOnly; }
            set { SetOrThrowIfReadOnly(ref property_rdpOnly, value); }
        }

        // Debug value.
        private bool property_enableDebugLogging;
        [DataMemberBool(ValueName   = "Debug")]
        public virtual bool         enableDebugLogging
        {
            get { return property_enableDebugLogging; }
            set { SetOrThrowIfReadOnly(ref property_enableDebugLogging, value); }
        }

        // Debug trace value.
        private bool property_enableDebugTraceLogging;
        [DataMemberBool(ValueName   = "DebugTrace")]
        public virtual bool         enableTraceLogging
        {
            get { return property_enableDebugTraceLogging; }
            set { SetOrThrowIfReadOnly(ref property_enableDebugTraceLogging, value); }
        }

        // Debug network value.
        private bool property_enableDebugNetworkLogging;
        [DataMemberBool(ValueName   = "DebugTraceNetwork")]
        public virtual bool         enableNetworkLogging
        {
            get { return property_enableDebugNetworkLogging; }
            set { SetOrThrowIfReadOnly(ref property_enableDebugNetworkLogging, value); }
        }

        // Display a splash screen when opening up the login window.
        private bool property_showSplashScreen;
        /// <summary>
        /// This property carries both [DataMember] and DataMemberBool, so it is mapped for data
        /// contract serialization as well as for the registry value GuiShowSplashScreen, unlike the
        /// other added flags.
        /// </summary>
        [DataMember]
        [DataMemberBool(ValueName = "GuiShowSplashScreen")]
        public virtual bool         showSplashScreen
        {
            get { return property_showSplashScreen; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { SetOrThrowIfReadOnly(ref property_showSplashScreen, value); }
        }

        // Use the compatible GUI on old Windows clients.
        private bool property_useCompatibleGuiOnOldWindowsClient = true;
        /// <summary>
        /// When true (the default), old workstations are switched to the compatible GUI; when
        /// false, the new GUI is kept on them.
        /// </summary>
        [DataMember]
        [DataMemberBool(ValueName = "GuiUseCompatibleGuiOnOldWindowsClient")]
        public virtual bool         useCompatibleGuiOnOldWindowsClient
        {
            get { return property_useCompatibleGuiOnOldWindowsClient; }
            set { SetOrThrowIfReadOnly(ref property_useCompatibleGuiOnOldWindowsClient, value); }
        }

        #endregion

        #region Constructors and cloning.

        /// <summary>
        /// The base constructor runs first, then these four assignments replace its defaults for
        /// this subclass, e.g. a getCapabilitiesTimeout of 5000 and one retry.
        /// </summary>
        public Configuration()
        {
            this.valnovanTranslateMissingDomainToComputerDomain = false;
            this.getCapabilitiesTimeout = 5000;
            this.getCapabilitiesRetryCount = 1;
            this.displayTopmost = true;
        }

        /// <summary>
        /// The base clone comes back cast to this subclass, but the fields declared here are copied
        /// by hand through their setters.
        /// </summary>
        public override object Clone()
        {
            Configuration clone = (Configuration)base.Clone();
            // Read-only is cleared before the copies so that the SetOrThrowIfReadOnly setters
            // accept them; doing it after would let a read-only source block its own clone.
            clone.property_readOnly = false;
            clone.ipFallbackToLocal = this.ipFallbackToLocal;
            clone.rdpOnly = this.rdpOnly;
            clone.enableDebugLogging = this.enableDebugLogging;
            clone.enableTraceLogging = this.enableTraceLogging;
            clone.enableNetworkLogging = this.enableNetworkLogging;
            clone.showSplashScreen = this.showSplashScreen;
            clone.useCompatibleGuiOnOldWindowsClient = this.useCompatibleGuiOnOldWindowsClient;
            // The source's read-only state is restored last, after all copies, so a read-only
            // original still yields a read-only clone.
            clone.readOnly = this.readOnly;

            return clone;
        }

        #endregion

        #region Unit tests.

        /// <summary>
        /// Writes a populated instance to HKCU, reads it back, then deletes the test keys, so the
        /// test needs write access to HKCU.
        /// </summary>
        public static void UnitTest()
        {
            String registryRootName = @"HKCU\SOFTWARE\ValnovanAuthenticationTest";
            Random rand = new Random();
            Configuration originalConfiguration = new Configuration();
            // The random suffix gives each run its own subkey, e.g. SerializationTest12345 under
            // RegistrySerialization, so runs do not reuse each other's values.
            String registryName = String.Format(@"{0}\RegistrySerialization\SerializationTest{1}",
                                                registryRootName, rand.Next());

            originalConfiguration.agentString = "Agent";
            originalConfiguration.apiHostname = "Api";
            originalConfiguration.customEnrollmentPortalUrl = new Uri(@"http://portalUrl");
            originalConfiguration.customHelpTooltip = "helpToolip";
            originalConfiguration.customHelpUrl = new Uri(@"http://helpUrl");
            originalConfiguration.errorPostfix = "errorPostfix";
            originalConfiguration.integrationId = "ikey";
            originalConfiguration.integrationSecret = "skey";

            Registry.SerializeObject(originalConfiguration, registryName);
            Registry.DeserializeObject<Configuration>(registryName);

            // The generated subkey is deleted before the root key, so the child goes before the
            // parent.
            Util.DeleteRegistryKey(registryName);
            Util.DeleteRegistryKey(registryRootName);
        }
    
        #endregion
    }
}
