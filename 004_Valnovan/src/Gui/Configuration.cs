/*
 * Holds the GUI settings layered on top of the authentication configuration it derives from, and
 * persists each setting both as a data-contract member and as a named registry value. Every stored
 * setting is a virtual property over a private backing field, and its setter hands that field by
 * reference to SetOrThrowIfReadOnly. Clone builds on the base clone, clears the read-only flag so
 * those setters can run, copies each GUI setting, then restores the source's read-only state.
 * UnitTest runs a registry round trip of a populated instance under a throwaway key.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Valnovan.Gui
{
    [DataContract]
    internal class Configuration : Valnovan.Authentication.Configuration, System.ICloneable
    {
        /// <summary>
        /// Stored as a boolean registry value named GuiTopmost; the backing field starts false.
        /// </summary>
        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiTopmost")]
        public virtual bool displayTopmost
        {
            get { return property_displayTopmost; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_displayTopmost, value); }
        }

        /// <summary>
        /// Stored as the registry value GuiDisplayTranslatedError; unlike most flags here, its
        /// backing field starts true.
        /// </summary>
        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiDisplayTranslatedError")]
        public virtual bool displayTranslatedError
        {
            get { return property_displayTranslatedError; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_displayTranslatedError, value); }
        }

        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiDisplayUntranslatedError")]
        public virtual bool displayUntranslatedError
        {
            get { return property_displayUntranslatedError; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_displayUntranslatedError, value); }
        }

        /// <summary>
        /// Stored as a registry string. The backing field starts null, so an instance that is never
        /// set keeps a null value here.
        /// </summary>
        [DataMember]
        [Util.Serialization.Registry.DataMemberString(ValueName = "GuiErrorPostfix")]
        public virtual string errorPostfix
        {
            get { return property_errorPostfix; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_errorPostfix, value); }
        }

        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiAutoPush")]
        public virtual bool autoPush
        {
            get { return property_autoPush; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_autoPush, value); }
        }

        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiPermitRememberAuthentication")]
        public virtual bool permitRememberAuthentication
        {
            get { return property_permitRememberAuthentication; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_permitRememberAuthentication, value); }
        }

        /// <summary>
        /// The getter does not read the backing field, although the setter still writes it.
        /// </summary>
        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiPermitEnrollment")]
        public virtual bool permitEnrollment
        {
            get { return false; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_permitEnrollment, value); }
        }

        /// <summary>
        /// Derived from customEnrollmentPortalUrl and carries no DataMember or registry attribute,
        /// so it is recomputed from the URL rather than stored.
        /// </summary>
        public virtual bool hasCustomEnrollmentPortalUrl
        {
            get { return customEnrollmentPortalUrl != null; }
        }

        /// <summary>
        /// Stored through the registry URI attribute; null means no custom portal, which is what
        /// hasCustomEnrollmentPortalUrl tests.
        /// </summary>
        [DataMember]
        [Util.Serialization.Registry.DataMemberUri(ValueName = "GuiCustomEnrollmentPortalUrl")]
        public virtual System.Uri customEnrollmentPortalUrl
        {
            get { return property_customEnrollmentPortalUrl; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_customEnrollmentPortalUrl, value); }
        }

        /// <summary>
        /// Derived only from whether customHelpUrl is null, and not persisted itself.
        /// </summary>
        public virtual bool hasCustomHelpUrl
        {
            get { return customHelpUrl != null; }
        }

        [DataMember]
        [Util.Serialization.Registry.DataMemberUri(ValueName = "GuiCustomHelpUrl")]
        public virtual System.Uri customHelpUrl
        {
            get { return property_customHelpUrl; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_customHelpUrl, value); }
        }

        [DataMember]
        [Util.Serialization.Registry.DataMemberString(ValueName = "GuiCustomHelpTooltip")]
        public virtual string customHelpTooltip
        {
            get { return property_customHelpTooltip; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_customHelpTooltip, value); }
        }

        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiShowNeedHelp")]
        public virtual bool showNeedHelp
        {
            get { return property_showNeedHelp; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_showNeedHelp, value); }
        }

        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiPermitOnlyValnovanBypass")]
        public virtual bool passcodePermitOnlyValnovanBypass
        {
            get { return property_passcodePermitOnlyValnovanBypass; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_passcodePermitOnlyValnovanBypass, value); }
        }

        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiErrorOnDisabledMobileOtp")]
        public virtual bool guiErrorOnDisabledMobileOtp
        {
            get { return property_guiErrorOnDisabledMobileOtp; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_guiErrorOnDisabledMobileOtp, value); }
        }

        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "GuiShowCloseButton")]
        public virtual bool showCloseButton
        {
            get { return property_showCloseButton; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_showCloseButton, value); }
        }

        [DataMember]
        [Util.Serialization.Registry.DataMemberBool(ValueName = "DebugGui")]
        public virtual bool debugGui
        {
            get { return property_debugGui; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_debugGui, value); }
        }

        /// <summary>
        /// The enum is stored as a DWORD registry value. An instance that is never set holds the
        /// enum's zero value, because the backing field has no initializer.
        /// </summary>
        [DataMember]
        [Util.Serialization.Registry.DataMemberDword(ValueName = "GuiDisplayMode")]
        public virtual GuiDisplayMode displayMode
        {
            get { return property_displayMode; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetOrThrowIfReadOnly(ref property_displayMode, value); }
        }

        /// <summary>
        /// Backing fields for the properties above. Four flags start true: the two error-display
        /// flags, permitRememberAuthentication and showNeedHelp. Every other field takes its type's
        /// default: false, null, or the enum's zero value.
        /// </summary>
        private bool property_displayTranslatedError = true;
        private bool property_displayUntranslatedError = true;
        private bool property_permitRememberAuthentication = true;
        private bool property_showNeedHelp = true;
        private bool property_passcodePermitOnlyValnovanBypass;
        private bool property_showCloseButton;
        private bool property_permitEnrollment;
        private System.Uri property_customEnrollmentPortalUrl;
        private System.Uri property_customHelpUrl;
        private string property_customHelpTooltip;
        private string property_errorPostfix;
        private bool property_autoPush;
        private bool property_displayTopmost;
        private bool property_guiErrorOnDisabledMobileOtp;
        private GuiDisplayMode property_displayMode;
        private bool property_debugGui;

        /// <summary>
        /// Persisted under a fully qualified value name. A new instance records schema 1 through
        /// the constant below, and Clone copies the source's value across.
        /// </summary>
        [DataMember]
        [Util.Serialization.Registry.DataMemberDword(ValueName = "AuthenticationWizard.Configuration.GuiSchema")]
        private int guiSchema = GuiConfigCurrentSchema;
        private const int GuiConfigCurrentSchema = 1;

        /// <summary>
        /// Writes a populated instance to a registry key under HKCU, reads it back as a
        /// Configuration, then deletes the keys. It sets only a few base and GUI properties, so
        /// every other setting goes through the round trip at its default.
        /// </summary>
        public static void UnitTest()
        {
            var root = @"HKCU\SOFTWARE\ValnovanAuthenticationTest";
            var random = new System.Random();
            var objSave = new Configuration();
            // Random.Next adds a non-negative suffix, so each run writes under its own subkey, for
            // example SerializationTest123456789.
            var path = string.Format(@"{0}\RegistrySerialization\SerializationTest{1}", root, random.Next());
            objSave.agentString = "Agent";
            objSave.apiHostname = "Api";
            objSave.customEnrollmentPortalUrl = new System.Uri("http://portalUrl");
            objSave.customHelpTooltip = "helpToolip";
            objSave.customHelpUrl = new System.Uri("http://helpUrl");
            objSave.errorPostfix = "errorPostfix";
            objSave.integrationId = "ikey";
            objSave.integrationSecret = "skey";

            Util.Serialization.Registry.SerializeObject(objSave, path);
            // The object that is read back is not kept.
            Util.Serialization.Registry.DeserializeObject<Configuration>(path);
            // The test subkey is deleted before the root key it sits under.
            Util.DeleteRegistryKey(path);
            Util.DeleteRegistryKey(root);
        }

        /// <summary>
        /// The order matters here. The read-only flag is cleared first so that the setters below
        /// can write to the clone, and the source's read-only state is copied back only as the last
        /// step.
        /// </summary>
        public override object Clone()
        {
            var cloned = (Configuration)base.Clone();
            // The backing field is written directly because the clone may have inherited a
            // read-only state from the base clone, and setting it through the property could hit
            // that same guard.
            cloned.property_readOnly = false;
            cloned.displayTopmost = this.displayTopmost;
            cloned.displayTranslatedError = this.displayTranslatedError;
            cloned.displayUntranslatedError = this.displayUntranslatedError;
            cloned.errorPostfix = this.errorPostfix;
            cloned.autoPush = this.autoPush;
            cloned.permitRememberAuthentication = this.permitRememberAuthentication;
            cloned.permitEnrollment = this.permitEnrollment;
            // Each URL is rebuilt from its string form, so the clone gets its own Uri instance.
            // When the source URL is null, the clone keeps whatever the base clone left in that
            // field.
            if (this.customEnrollmentPortalUrl != null)
                cloned.customEnrollmentPortalUrl = new System.Uri(this.customEnrollmentPortalUrl.ToString());
            if (this.customHelpUrl != null)
            cloned.customHelpUrl = new System.Uri(this.customHelpUrl.ToString());
            cloned.customHelpTooltip = this.customHelpTooltip;
            cloned.showNeedHelp = this.showNeedHelp;
            cloned.passcodePermitOnlyValnovanBypass = this.passcodePermitOnlyValnovanBypass;
            cloned.guiErrorOnDisabledMobileOtp = this.guiErrorOnDisabledMobileOtp;
            cloned.showCloseButton = this.showCloseButton;
            cloned.debugGui = this.debugGui;
            cloned.displayMode = this.displayMode;
            // Copied field to field because guiSchema has no property wrapper.
            cloned.guiSchema = this.guiSchema;
            // readOnly is copied last, after every setter has run, so a read-only source gives a
            // read-only clone.
            cloned.readOnly = this.readOnly;
            return cloned;
        }
    }
}
