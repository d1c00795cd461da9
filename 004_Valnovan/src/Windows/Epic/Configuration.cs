/*
 * Extends the GUI configuration with Epic-specific settings that are read from registry values:
 * which username to authenticate, a diagnostic display of Epic's arguments, and debug logging.
 * Both the constructor and the post-deserialization hook force fail-secure and turn off remembered
 * authentication, so registry data cannot change either setting. Clone copies the Epic fields on
 * top of the base clone while keeping the read-only state.
 */
using Valnovan.Gui;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Valnovan.Windows.Epic
{
    [ComVisible(false)]
    [DataContract]
    class Configuration :
        Valnovan.Gui.Configuration
    {
        /// <summary>
        /// Sets the defaults used before any registry values are applied.
        /// </summary>
        public Configuration()
        {
            // Fail secure is the only policy allowed.
            this.failPolicy = Authentication.FailSecure;

            // Remember-me authentication is not allowed.
            this.permitRememberAuthentication = false;

            // Agent from caller takes precedence, but use a sane default.
            this.agentString = "Epic";
        }

        #region "Constants"

        private const int CurrentSchemaVersion = 1;

        #endregion "Constants"


        #region "Fields and Properties"

        /// <summary>
        /// Stored as the DWORD value EpicSchema, and it defaults to schema version 1 when the
        /// registry holds no value.
        /// </summary>
        [DataMember]
        [Util.Serialization.Registry.DataMemberDwordAttribute(ValueName = "EpicSchema")]
        private int epicSchema = CurrentSchemaVersion;

        // The format for the Epic username.
        [DataMember]
        [Util.Serialization.Registry.DataMemberDwordAttribute(ValueName = "EpicUsernameSource")]
        public EpicUsernameSource usernameSource
        {
            get { return this.property_usernameSource; }
            set { SetOrThrowIfReadOnly<EpicUsernameSource>(ref this.property_usernameSource, value); }
        }
        private EpicUsernameSource property_usernameSource = EpicUsernameSource.Epic;

        // Whether to show the arguments sent by Epic intended for debugging
        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "EpicDebugShowArguments")]
        public bool showEpicArguments
        {
            get { return this.property_showEpicArguments; }
            set { SetOrThrowIfReadOnly<bool>(ref this.property_showEpicArguments, value); }
        }
        private bool property_showEpicArguments = false;

        // Whether to enable debug logging
        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "EpicEnableDebugLogging")]
        public bool enableDebugLogging
        {
            get { return this.property_enableDebugLogging; }
            set { SetOrThrowIfReadOnly<bool>(ref this.property_enableDebugLogging, value); }
        }
        private bool property_enableDebugLogging = false;

        /// <summary>
        /// The clone's read-only flag is cleared so the setters, which go through
        /// SetOrThrowIfReadOnly, can copy the Epic fields, and the source's flag is restored
        /// afterward.
        /// </summary>
        public override object Clone()
        {
            Configuration clone;

            clone = (Configuration)base.Clone();

            clone.property_readOnly = false;
            clone.usernameSource = this.usernameSource;
            clone.epicSchema = this.epicSchema;
            clone.showEpicArguments = this.showEpicArguments;
            clone.enableDebugLogging = this.enableDebugLogging;
            clone.property_readOnly = this.readOnly;

            return clone;
        }

        /// <summary>
        /// Runs after a registry load and reapplies the two forced settings, overriding whatever
        /// the registry contained.
        /// </summary>
        [Util.Serialization.Registry.OnDeserialized]
        private void OnDeserialized(RegistryKey targetKey, string targetKeyPath)
        {
            // Remember-me authentication is not allowed.
            this.permitRememberAuthentication = false;

            // Fail secure is the only policy allowed.
            this.failPolicy = Authentication.FailSecure;
        }

        #endregion "Fields and Properties"
    }
}
