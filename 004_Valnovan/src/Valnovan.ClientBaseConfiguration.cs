/*
 * Holds the client's connection, security, timing and username settings, each with a default and a
 * value name for stored configuration. Every setter passes its backing field by reference to
 * SetOrThrowIfReadOnly from ReadOnlyBase instead of assigning it, so all writes follow that base
 * class's read-only state. IsValid checks the three values a client cannot work without. Clone
 * copies the whole object, and the static CreateAgentStringProductVersion builds an agent string
 * from file versions and operating system details.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using static Valnovan.Util;
using static Valnovan.Util.Serialization.Registry;

namespace Valnovan {
    [ DataContract ]
    internal class ClientBaseConfiguration : ReadOnlyBase {
        #region Serialized Property Definitions
        /// <summary>
        /// Each property pairs a DataContract member with a value name and a storage kind (String,
        /// Bool, Dword or Timespan), and its getter simply returns the backing field.
        /// </summary>
        [ DataMember ( ), DataMemberString ( ValueName = "ApiHostName" ) ]
        public virtual string apiHostname {
            get { return this.property_apiHostname; }
            set { this.SetOrThrowIfReadOnly ( ref property_apiHostname, value ); }
        }
        private string property_apiHostname;


        [ DataMember ( ), DataMemberString ( ValueName = "IntegrationId" ) ]
        public virtual string integrationId {
            get { return this.property_integrationId; }
            set { this.SetOrThrowIfReadOnly ( ref property_integrationId, value ); }
        }
        private string property_integrationId;


        [ DataMember ( ), DataMemberString ( ValueName = "IntegrationSecret" ) ]
        public virtual string integrationSecret {
            get { return this.property_integrationSecret; }
            set { this.SetOrThrowIfReadOnly ( ref property_integrationSecret, value ); }
        }
        private string property_integrationSecret;


        /// <summary>
        /// Stored under AgentStringPrefix, a name that does not match the property name.
        /// </summary>
        [ DataMember ( ), DataMemberString ( ValueName = "AgentStringPrefix" ) ]
        public virtual string agentString {
            get { return this.property_agentString; }
            set { this.SetOrThrowIfReadOnly ( ref property_agentString, value ); }
        }
        private string property_agentString;


        [ DataMember ( ), DataMemberBool ( ValueName = "connectViaHttp" ) ]
        public virtual bool connectViaHttp {
            get { return this.property_connectViaHttp; }
            set { this.SetOrThrowIfReadOnly ( ref property_connectViaHttp, value ); }
        }
        private bool property_connectViaHttp;


        [ DataMember ( ), DataMemberDword ( ValueName = "connectViaPort" ) ]
        public virtual int connectViaPort {
            get { return this.property_connectViaPort; }
            set { this.SetOrThrowIfReadOnly ( ref property_connectViaPort, value ); }
        }
        /// <summary>
        /// The field initializer makes -1 the starting port, not zero.
        /// </summary>
        private int property_connectViaPort = -1;


        [ DataMember ( ), DataMemberBool ( ValueName = "IgnoreUnrecognizedEnums" ) ]
        public virtual bool ignoreUnrecognizedEnums {
            get { return this.property_ignoreUnrecognizedEnums; }
            set { this.SetOrThrowIfReadOnly ( ref property_ignoreUnrecognizedEnums, value ); }
        }
        private bool property_ignoreUnrecognizedEnums = true;


        [ DataMember ( ), DataMemberDword ( ValueName = "TimeoutReadWrite" ) ]
        public virtual uint readWriteTimeout {
            get { return this.property_readWriteTimeout; }
            set { this.SetOrThrowIfReadOnly ( ref property_readWriteTimeout, value ); }
        }
        /// <summary>
        /// Both timeouts are unsigned and start at 60000, so no stored value can be negative.
        /// </summary>
        private uint property_readWriteTimeout = 60000;


        [ DataMember ( ), DataMemberDword ( ValueName = "TimeoutTotalOperation" ) ]
        public virtual uint totalTimeout {
            get { return this.property_totalTimeout; }
            set { this.SetOrThrowIfReadOnly ( ref property_totalTimeout, value ); }
        }
        private uint property_totalTimeout = 60000;


        [ DataMember ( ), DataMemberDword ( ValueName = "ConnectionLimit" ) ]
        public virtual uint connectionLimit {
            get { return this.property_connectionLimit; }
            set { this.SetOrThrowIfReadOnly ( ref property_connectionLimit, value ); }
        }
        private uint property_connectionLimit = 10;


        [ DataMember ( ), DataMemberBool ( ValueName = "UseNagle" ) ]
        public virtual bool useNagle {
            get { return this.property_useNagle; }
            set { this.SetOrThrowIfReadOnly ( ref property_useNagle, value ); }
        }
        private bool property_useNagle = true;


        [ DataMember ( ), DataMemberBool ( ValueName = "UseSsl3" ) ]
        public virtual bool permitSsl3 {
            get { return this.property_permitSsl3; }
            set { this.SetOrThrowIfReadOnly ( ref property_permitSsl3, value ); }
        }
        /// <summary>
        /// Of the four protocol flags only SSL 3 starts off; TLS 1.0, 1.1 and 1.2 all start on.
        /// </summary>
        private bool property_permitSsl3;


        [ DataMember ( ), DataMemberBool ( ValueName = "UseTls10" ) ]
        public virtual bool permitTls10 {
            get { return this.property_permitTls10; }
            set { this.SetOrThrowIfReadOnly ( ref property_permitTls10, value ); }
        }
        private bool property_permitTls10 = true;


        [ DataMember ( ), DataMemberBool ( ValueName = "UseTls11" ) ]
        public virtual bool permitTls11 {
            get { return this.property_permitTls11; }
            set { this.SetOrThrowIfReadOnly ( ref property_permitTls11, value ); }
        }
        private bool property_permitTls11 = true;


        [ DataMember ( ), DataMemberBool ( ValueName = "UseTls12" ) ]
        public virtual bool permitTls12 {
            get { return this.property_permitTls12; }
            set { this.SetOrThrowIfReadOnly ( ref property_permitTls12, value ); }
        }
        private bool property_permitTls12 = true;


        [ DataMember ( ), DataMemberTimespan ( ValueName = "ValnovanTimeUpdateInterval" ) ]
        public virtual TimeSpan valnovanTimeOffsetUpdateInterval {
            get { return this.property_valnovanTimeOffsetUpdateInterval; }
            set { this.SetOrThrowIfReadOnly ( ref this.property_valnovanTimeOffsetUpdateInterval, value ); }
        }
        /// <summary>
        /// Starts at one day and is stored through the Timespan attribute.
        /// </summary>
        private TimeSpan property_valnovanTimeOffsetUpdateInterval = TimeSpan.FromDays ( 1 );


        /// <summary>
        /// These numbers are what is stored as a DWORD under DomainNameFormat, so renumbering a
        /// member would change how existing stored values read back.
        /// </summary>
        public enum ValnovanUsernameDomainNameType : int {
            None    = 0,
            NetBIOS = 1,
            DNS     = 2
        }


        /// <summary>
        /// Has no [DataMember], like the next two properties, the schema version and the proxy
        /// settings, so DataContract serialization skips it even though the class is a
        /// [DataContract]; only the ValueName attribute names it.
        /// </summary>
        [ DataMemberDword ( ValueName = "DomainNameFormat" ) ]
        public virtual ValnovanUsernameDomainNameType valnovanDomainNameType {
            get { return this.property_valnovanDomainNameFormat; }
            set { this.SetOrThrowIfReadOnly ( ref this.property_valnovanDomainNameFormat, value ); }
        }
        private ValnovanUsernameDomainNameType property_valnovanDomainNameFormat;


        /// <summary>
        /// Stored as a DWORD under UsernameFormatForService, so these numbers must stay fixed for
        /// stored values to keep their meaning.
        /// </summary>
        public enum ValnovanUsernameFormat : int {
            UsernameOnly = 0,
            SAM          = 1,
            UPN          = 2
        }


        [ DataMemberDword ( ValueName = "UsernameFormatForService" ) ]
        public virtual ValnovanUsernameFormat valnovanUserNameFormat {
            get { return this.property_valnovanUsernameFormat; }
            set { this.SetOrThrowIfReadOnly ( ref this.property_valnovanUsernameFormat, value ); }
        }
        /// <summary>
        /// New instances default to the SAM format rather than the zero member.
        /// </summary>
        private ValnovanUsernameFormat property_valnovanUsernameFormat = ValnovanUsernameFormat.SAM;

                
        [ DataMemberBool ( ValueName = "TranslateUnspecifiedDomainToComputerDomain" ) ]
        public virtual bool valnovanTranslateMissingDomainToComputerDomain {
            get { return this.property_valnovanTranslateMissingDomainToComputer; }
            set { this.SetOrThrowIfReadOnly ( ref this.property_valnovanTranslateMissingDomainToComputer, value ); }
        }
        private bool property_valnovanTranslateMissingDomainToComputer = true;

        #endregion Serialized Property Definitions

    #region Schema Versioning Data

        /// <summary>
        /// The setter is private, so within this class only the constructor assigns it.
        /// </summary>
        [ DataMemberDword ( ValueName = "ClientBaseConfiguration.Schema" ) ]
        public int baseSchemaVersion { get; private set; }

        /// <summary>
        /// The constructor stamps this value on every new instance.
        /// </summary>
        private const int ClientBaseCurrentSchema = 1;

    #endregion Schema Versioning Data

        private const string ValueName_ApiHostName = "ApiHostname";
        private const string ValueName_IntegrationId = "IntegrationId";
        private const string ValueName_IntegrationSecret = "IntegrationSecret";

    #region Static Method to Create Valnovan Agent String
        public static string CreateAgentStringProductVersion ( string agentId ) {
            // CodeBase is a file URI, and Uri.LocalPath turns it into the local path that
            // FileVersionInfo.GetVersionInfo needs.
            Uri codeFile = new Uri ( Assembly.GetExecutingAssembly ( ).CodeBase );
            FileVersionInfo info = FileVersionInfo.GetVersionInfo ( codeFile.LocalPath );
            // GetCallingAssembly gives the assembly whose code called this method, so the
            // Integration part reports the caller's file version and not this library's.
            Uri callingCodeFile = new Uri ( Assembly.GetCallingAssembly ( ).CodeBase );
            FileVersionInfo callingInfo = FileVersionInfo.GetVersionInfo ( callingCodeFile.LocalPath );
            // The Host part comes from the executable of the current process's main module.
            FileVersionInfo theProcessInfo = FileVersionInfo.GetVersionInfo ( Process.GetCurrentProcess ( ).MainModule.FileName );

            string hostType;
            // A 64-bit OS running a 32-bit process gives "WOW64"; a 64-bit process gives "x64"; a
            // 32-bit OS always gives "x86".
            if ( Environment.Is64BitOperatingSystem ) {
                if ( Environment.Is64BitProcess ) {
                    hostType = "x64";
                } else {
                    hostType = "WOW64";
                }
            } else {
                hostType = "x86";
            }
            OSVERSIONINFOEX winVersion = Util.GetOsVersion();
            string hostOsDescription;
            // The product type maps to Workstation, Server or DC, and any other value gives
            // "Unrecognized " followed by that value.
            if ( winVersion.wProductType == WindowsProductType.VER_NT_WORKSTATION ) {
                hostOsDescription = "Workstation";
            } else if ( winVersion.wProductType == WindowsProductType.VER_NT_SERVER ) {
                hostOsDescription = "Server";
            } else if ( winVersion.wProductType == WindowsProductType.VER_NT_DOMAIN_CONTROLLER ) {
                hostOsDescription = "DC";
            } else {
                hostOsDescription = string.Format ( "Unrecognized {0}", winVersion.wProductType );
            }
            string hostSuiteDescription = Util.GetFlagsDescription ( winVersion.wSuiteMask );
			
            string valnovanProductNumber = string.Format ( "{0}.{1}.{2}.{3}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart );
            string integrationNumbers = string.Format ( "{0}.{1}.{2}.{3}", callingInfo.FileMajorPart, callingInfo.FileMinorPart, callingInfo.FileBuildPart, callingInfo.FilePrivatePart );
            string hostProcessNumbers = string.Format ( "{0}.{1}.{2}.{3}", theProcessInfo.FileMajorPart, theProcessInfo.FileMinorPart, theProcessInfo.FileBuildPart, theProcessInfo.FilePrivatePart );
            // Major, minor and build come from Environment.OSVersion, while product type and suite
            // come from Util.GetOsVersion.
            string osVersion = string.Format ( "{0}.{1}.{2} {3} {4}:{5}", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, Environment.OSVersion.Version.Build, hostType, hostOsDescription, hostSuiteDescription );
            return string.Format ( "{0}/Client {1} Integration {2} Host {3} OS {4}", agentId, valnovanProductNumber, integrationNumbers, hostProcessNumbers, osVersion );
        }
    #endregion Static Method to Create Valnovan Agent String

        #region Validation logic.
        /// <summary>
        /// Checks apiHostname, integrationId and integrationSecret in that order and stops at the
        /// first that is null, empty or whitespace. It reports that property's value name, looked
        /// up through the registry serialization helper. For example, with apiHostname "h" and
        /// integrationId "  ", it returns false with the integrationId value name, and the secret
        /// is never checked.
        /// </summary>
        public bool IsValid ( out string firstInvalidValueName ) {
            firstInvalidValueName = null;

            if ( string.IsNullOrWhiteSpace ( this.apiHostname ) ) {
                firstInvalidValueName = Util.Serialization.Registry.GetSerializationValueName ( this, "apiHostname" );

            } else if ( string.IsNullOrWhiteSpace ( this.integrationId ) ) {
                firstInvalidValueName = Util.Serialization.Registry.GetSerializationValueName ( this, "integrationId" );

            } else if ( string.IsNullOrWhiteSpace ( this.integrationSecret ) ) {
                firstInvalidValueName = Util.Serialization.Registry.GetSerializationValueName ( this, "integrationSecret" );

            }
            // True only when all three values passed, since each failing branch sets a name.
            return firstInvalidValueName == null;
        }
        /// <summary>
        /// For callers that only need the yes or no answer; the value name is discarded.
        /// </summary>
        public bool IsValid ( ) {
            string throwAway;
            return this.IsValid ( out throwAway );
        }
        #endregion Validation logic.

        public ClientBaseConfiguration ( ) {
            this.baseSchemaVersion = ClientBaseConfiguration.ClientBaseCurrentSchema;
        }


        #region Public API.

        /// <summary>
        /// MemberwiseClone gives a shallow copy, so the clone starts with the same field values as
        /// this object, including ReadOnlyBase's own fields. The fields declared here are strings,
        /// value types and enums, so the clone's values hold no shared mutable state with the
        /// original.
        /// </summary>
        public virtual object Clone ( ) {
            ClientBaseConfiguration clone = ( ClientBaseConfiguration ) this.MemberwiseClone ( );
            return clone;
        }

        #endregion Public API.

        /// <summary>
        /// Has no [DataMember]; it starts null, and the proxy port starts at 80.
        /// </summary>
        [ DataMemberString ( ValueName = "HttpProxyHost" ) ]
        public virtual string httpProxyHost {
            get { return this.property_httpProxyHost; }
            set { this.SetOrThrowIfReadOnly ( ref property_httpProxyHost, value ); }
        }
        private string property_httpProxyHost;


        [ DataMemberDword ( ValueName = "HttpProxyPort" ) ]
        public virtual int httpProxyPort {
            get { return this.property_httpProxyPort; }
            set { this.SetOrThrowIfReadOnly ( ref property_httpProxyPort, value ); }
        }
        private int property_httpProxyPort = 80;
    }
}
