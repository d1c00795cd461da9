using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Microsoft.Win32;

namespace Valnovan
{
    partial class Authentication
    {

        /// <summary>
        /// Configuration defines the communication parameters to use for all authentication operations.
        /// </summary>
        /// <remarks>
        /// Do not alter this object while it is in use.  Call Clone to get a copy that you can alter.
        /// </remarks>
        [DataContract]
        [KnownType(typeof(CommunicationFailurePolicy_ByType))]
        public class Configuration : ClientBaseConfiguration, ICloneable
        {
            /// <summary>
            /// Creates a configuration with the current schema version.
            /// </summary>
            public Configuration()
            {
                // Set only here and by Clone. A deserialized configuration keeps the version it
                // was stored with, because DataContractSerializer does not run constructors.
                this.authenticationSchemaVersion = CurrentSchemaVersion;
            }

            /// <summary>
            /// Whether or not to automatically retry on failure.
            /// </summary>
            [DataMember(IsRequired = true)]
            [Util.Serialization.Registry.DataMemberBool(ValueName = "AutomaticRetryOnFailure")]
            public virtual bool automaticRetryOnFailure
            {
                get
                {
                    return this.automaticRetryOnFailure_property;
                }
                set
                {
                    // Every setter goes through SetOrThrowIfReadOnly. Clone relies on this by
                    // clearing property_readOnly before copying.
                    SetOrThrowIfReadOnly(ref this.automaticRetryOnFailure_property, value);
                }
            }
            /// <summary>
            /// Field initializers like this one give the defaults for new instances only.
            /// Deserialization skips them and, with IsRequired, expects every member to be present
            /// in the data.
            /// </summary>
            private bool automaticRetryOnFailure_property = true;

            /// <summary>
            /// How many times to retry on failure (retry count 0 means one attempt).
            /// </summary>
            [DataMember(IsRequired = true)]
            [Util.Serialization.Registry.DataMemberDword(ValueName = "AutomaticRetryOnFailureCount")]
            public virtual byte automaticRetryOnFailure_Count
            {
                get
                {
                    return this.automaticRetryOnFailure_Count_property;
                }
                set
                {
                    SetOrThrowIfReadOnly(ref this.automaticRetryOnFailure_Count_property, value);
                }
            }
            /// <summary>
            /// This counts retries, not attempts: the default 2 allows 3 attempts when
            /// automaticRetryOnFailure is true.
            /// </summary>
            private byte automaticRetryOnFailure_Count_property = 2;

            /// <summary>
            /// Permit/deny policies for interpreting various errors.
            /// </summary>
            [DataMember(IsRequired = true)]
            [Util.Serialization.Registry.DataMemberCustom(ObjectType = typeof(CommunicationFailurePolicy_ByType))]
            public virtual CommunicationFailurePolicy failPolicy
            {
                get
                {
                    return this.failPolicy_Property;
                }
                set
                {
                    // Null is rejected, so Client can call the policy without a null check.
                    if (value != null)
                    {
                        SetOrThrowIfReadOnly(ref this.failPolicy_Property, value);
                    }
                    else
                    {
                        throw new ArgumentNullException("value", "failPolicy cannot be null");
                    }
                }
            }
            /// <summary>
            /// By default, every communication failure permits access.
            /// </summary>
            private CommunicationFailurePolicy failPolicy_Property = Authentication.FailOpen;

            /// <summary>
            /// The length of time, in milliseconds, a GetCapabilities call should be allowed to take before it times out.
            /// </summary>
            [DataMember(IsRequired = true)]
            [Util.Serialization.Registry.DataMemberDword(ValueName = "GetCapabilitiesTimeout")]
            public virtual uint getCapabilitiesTimeout
            {
                get
                {
                    return this.getCapabilitiesTimeout_Property;
                }
                set
                {
                    SetOrThrowIfReadOnly(ref this.getCapabilitiesTimeout_Property, value);
                }
            }
            /// <summary>
            /// 5000 ms, that is 5 seconds. RawClient uses it both for the time check and for the
            /// preauth call itself.
            /// </summary>
            private uint getCapabilitiesTimeout_Property = 5000;

            /// <summary>
            /// The number of times to retry a GetCapabilities call (retry count 0 means one attempt).
            /// </summary>
            [DataMember(IsRequired = true)]
            [Util.Serialization.Registry.DataMemberDword(ValueName = "GetCapabilitiesRetryCount")]
            public virtual byte getCapabilitiesRetryCount
            {
                get
                {
                    return getCapabilitiesRetry_Count_property;
                }
                set
                {
                    SetOrThrowIfReadOnly(ref this.getCapabilitiesRetry_Count_property, value);
                }
            }
            /// <summary>
            /// Applies to GetCapabilities alone, whatever automaticRetryOnFailure says. The default
            /// 2 allows 3 attempts.
            /// </summary>
            private byte getCapabilitiesRetry_Count_property = 2;

            /// <summary>
            /// Schema version to determine validity if this serialized object persists (e.g. is saved).
            /// </summary>
            [DataMember(IsRequired = true)]
            [Util.Serialization.Registry.DataMemberDwordAttribute(ValueName = "Authentication.Configuration.Schema")]
            public virtual int authenticationSchemaVersion { get; private set; }

            /// <summary>
            /// Must perform a deep copy Clone here.
            /// </summary>
            /// <returns>A clone of this object that is safe to use independently in an unrelated thread.</returns>
            public override object Clone()
            {
                // Fields not copied below come from base.Clone.
                var result = (Configuration) base.Clone();

                // Cleared first so the setters below do not refuse. The original read-only flag is
                // restored as the last step.
                result.property_readOnly = false;
                result.automaticRetryOnFailure = this.automaticRetryOnFailure;
                result.automaticRetryOnFailure_Count = this.automaticRetryOnFailure_Count;
                result.getCapabilitiesTimeout = this.getCapabilitiesTimeout;
                // A deep copy of the policy; the cast throws for a policy that is not
                // CommunicationFailurePolicy_ByType. The copy is a new instance, so a clone of
                // FailOpen equals FailOpen but is not the same reference.
                result.failPolicy = (CommunicationFailurePolicy_ByType) this.failPolicy.Clone();
                result.authenticationSchemaVersion = this.authenticationSchemaVersion;
                result.readOnly = this.readOnly;

                return result;
            }

            private const int CurrentSchemaVersion = 1;

            /// <summary>
            /// Conversion of singletons on deserialization.  If we deserialize an object identical to a singleton, make it the singleton.
            /// </summary>
            /// <param name="deserializationContext">Not used.</param>
            [System.Runtime.Serialization.OnDeserialized]
            private void OnDeserialized(System.Runtime.Serialization.StreamingContext deserializationContext)
            {
                // Replaces a policy equal to FailOpen or FailSecure with that shared instance, so
                // reference checks against them still hold after loading.
                if (this.failPolicy.Equals(FailOpen))
                {
                    this.failPolicy = FailOpen;
                }
                else if (this.failPolicy.Equals(FailSecure))
                {
                    this.failPolicy = FailSecure;
                }
            }
        }


        /// <summary>
        /// Indicates whether to assume a login is authenticated when the API is unavailable, by the type of failure.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class CommunicationFailurePolicy_ByType : Util.ReadOnlyBase, CommunicationFailurePolicy
        {

            /// <summary>
            /// Open permits access on every failure; Secure denies it on every failure.
            /// </summary>
            public enum DefaultPolicy
            {
                Secure,
                Open
            }

            /// <summary>
            /// Indicates flags representing possible failure points in the Web call that this module performs.
            /// </summary>
            [Flags]
            [DataContractAttribute]
            public enum FailPoint : UInt64
            {
                /// <summary>
                /// Each failure is classified as exactly one of these, and each policy direction is
                /// a mask of them. Any sets every bit, including Uncategorized at 0x80000000. A
                /// mask covers a failure when mask.HasFlag(point) holds: with permit Any and a
                /// Connect failure (0x04), the answer is yes.
                /// </summary>
                [EnumMember(Value = "None")]
                /// <summary>No failure.</summary>
                None = 0x0,
                [EnumMember(Value = "Arguments")]
                /// <summary>An argument exception occurred.</summary>
                Arguments = 0x01,
                [EnumMember(Value = "DnsResolution")]
                /// <summary>DNS resolution failed.</summary>
                DnsResolution = 0x02,
                [EnumMember(Value = "Connect")]
                /// <summary>A connection could not be established.</summary>
                Connect = 0x04,
                [EnumMember(Value = "Transfer")]
                /// <summary>A general error during sending or receiving.</summary>
                Transfer = 0x08,
                [EnumMember(Value = "SecureChannel")]
                /// <summary>The Secure Sockets Layer/Transport Layer Security channel failed to initiate or was not trusted.</summary>
                SecureChannel = 0x10,
                [EnumMember(Value = "NonServerError")]
                /// <summary>An HTTP error status that is not a server error.</summary>
                NonServerError = 0x20,
                [EnumMember(Value = "ServerError")]
                /// <summary>Something went wrong on the server and caused an HTTP error.</summary>
                ServerError = 0x40,
                [EnumMember(Value = "Marshalling")]
                /// <summary>Serialization/Deserialization/DataContractSerializer problem.</summary>
                Marshalling = 0x80,
                [EnumMember(Value = "Method")]
                /// <summary>The service reported that the method failed.</summary>
                Method = 0x100,
                [EnumMember(Value = "Timeout")]
                /// <summary>The call timed out.</summary>
                Timeout = 0x200,
                [EnumMember(Value = "UncategorizedNetwork")]
                /// <summary>A network failure occurred that doesn't fit into another category.</summary>
                UncategorizedNetwork = 0x400,
                /// <summary>Not yet categorized.</summary>
                [EnumMember(Value = "Uncategorized")]
                Uncategorized = 0x80000000,
                /// <summary>Any failure point.</summary>
                [EnumMember(Value = "Any")]
                Any = 0xFFFFFFFF
            }

            /// <summary>
            /// Every failure point except Timeout.
            /// </summary>
            public const FailPoint FailPoint_AllExceptTimeout = FailPoint.Arguments | FailPoint.DnsResolution | FailPoint.Connect | FailPoint.Transfer | FailPoint.SecureChannel | FailPoint.NonServerError | FailPoint.ServerError | FailPoint.Marshalling | FailPoint.Method | FailPoint.UncategorizedNetwork | FailPoint.Uncategorized;

            /// <summary>
            /// Problem types we have no idea how to further classify.
            /// </summary>
            private static Type[] failurePointUncategorizedNetwork =
            {
                typeof(System.Net.HttpListenerException),
                typeof(System.Net.CookieException),
                typeof(System.Net.ProtocolViolationException),
                typeof(System.Net.NetworkInformation.NetworkInformationException),
                typeof(System.Net.NetworkInformation.PingException),
                typeof(System.Net.Sockets.SocketException)
            };
            /// <summary>
            /// Matching is by exact type. A subclass that is not listed, such as
            /// InvalidEnumArgumentException, is not classified as Arguments.
            /// </summary>
            private static Type[] failurePointArgumentExceptions =
            {
                typeof(ArgumentException),
                typeof(ArgumentNullException),
                typeof(ArgumentOutOfRangeException)
            };
            /// <summary>
            /// Matched by exact type, as above.
            /// </summary>
            private static Type[] failurePointMarshallingExceptions =
            {
                typeof(System.Runtime.Serialization.InvalidDataContractException),
                typeof(System.Runtime.Serialization.SerializationException)
            };

            /// <summary>
            /// Statuses that mean a connection was never established.
            /// </summary>
            private static WebExceptionStatus[] failurePointConnectStatuses =
            {
                WebExceptionStatus.ConnectFailure,
                WebExceptionStatus.ConnectionClosed,
                WebExceptionStatus.RequestProhibitedByProxy
            };

            /// <summary>
            /// Statuses that mean a connection was established but some sort of SSL problem occurred either locally or on the server.
            /// </summary>
            private static WebExceptionStatus[] failurePointSecureChannelStatuses =
            {
                WebExceptionStatus.SecureChannelFailure,
                WebExceptionStatus.TrustFailure
            };

            /// <summary>
            /// Statuses that mean a connection was established but that indicates a problem while sending or receiving.
            /// </summary>
            private static WebExceptionStatus[] failurePointTransferStatuses =
            {
                WebExceptionStatus.MessageLengthLimitExceeded,
                WebExceptionStatus.PipelineFailure,
                WebExceptionStatus.ReceiveFailure,
                WebExceptionStatus.SendFailure,
            };

            /// <summary>
            /// Failure points for which a failed GetCapabilities call permits access.
            /// </summary>
            [DataMember(IsRequired = true)]
            [Util.Serialization.Registry.DataMemberDword(ValueName = "GetCapabilitiesFailureAccessPolicyPermit")]
            private FailPoint property_getCapabilitiesFailureAccessPolicyPermit;
            /// <summary>
            /// Each mask is serialized through its private field, which carries the DataMember and
            /// registry value name.
            /// </summary>
            public FailPoint getCapabilitiesFailureAccessPolicyPermit
            {
                get { return this.property_getCapabilitiesFailureAccessPolicyPermit; }
                set { this.SetOrThrowIfReadOnly(ref this.property_getCapabilitiesFailureAccessPolicyPermit, value); }
            }

            /// <summary>
            /// Failure points for which a failed GetCapabilities call denies access.
            /// </summary>
            [DataMember(IsRequired = true)]
            [Util.Serialization.Registry.DataMemberDword(ValueName = "GetCapabilitiesFailureAccessPolicyDeny")]
            private FailPoint property_getCapabilitiesFailureAccessPolicyDeny;
            public FailPoint getCapabilitiesFailureAccessPolicyDeny
            {
                get { return this.property_getCapabilitiesFailureAccessPolicyDeny; }
                set { this.SetOrThrowIfReadOnly(ref this.property_getCapabilitiesFailureAccessPolicyDeny, value); }
            }

            /// <summary>
            /// Failure points for which a failed Authenticate call permits access.
            /// </summary>
            [DataMember(IsRequired = true)]
            [Util.Serialization.Registry.DataMemberDword(ValueName = "AuthenticateFailureAccessPolicyPermit")]
            private FailPoint property_authenticateFailureAccessPolicyPermit;
            public FailPoint authenticateFailureAccessPolicyPermit
            {
                get { return this.property_authenticateFailureAccessPolicyPermit; }
                set { this.SetOrThrowIfReadOnly(ref this.property_authenticateFailureAccessPolicyPermit, value); }
            }

            /// <summary>
            /// Failure points for which a failed Authenticate call denies access.
            /// </summary>
            [DataMember(IsRequired = true)]
            [Util.Serialization.Registry.DataMemberDword(ValueName = "AuthenticateFailureAccessPolicyDeny")]
            private FailPoint property_authenticateFailureAccessPolicyDeny;
            public FailPoint authenticateFailureAccessPolicyDeny
            {
                get { return this.property_authenticateFailureAccessPolicyDeny; }
                set { this.SetOrThrowIfReadOnly(ref this.property_authenticateFailureAccessPolicyDeny, value); }
            }

            /// <summary>
            /// The permit name serves twice. It holds the single boolean that records a fully open
            /// or fully secure policy, and otherwise it is the value name passed when saving the
            /// separate permit values.
            /// </summary>
            private const string ValueName_AuthenticateFailurePolicyPermit = "FailOpen";
            private const string ValueName_AuthenticateFailurePolicyDeny = "FailClosed";
            private const string ValueName_GetCapabilitiesFailurePolicyPermit = "PreauthFailOpen";
            private const string ValueName_GetCapabilitiesFailurePolicyDeny = "PreauthFailClosed";

            /// <summary>
            /// Schema version to determine validity if this serialized object persists (e.g. is saved).
            /// </summary>
            [DataMember(IsRequired = true)]
            [Util.Serialization.Registry.DataMemberDword(ValueName = "CommunicationFailurePolicy_ByType.Schema")]
            private Int32 schemaVersion = CurrentSchemaVersion;
            /// <summary>
            /// The version of the layout this class stores, saved along with the data.
            /// </summary>
            private const Int32 CurrentSchemaVersion = 1;


            /// <summary>
            /// Initializes a policy specifying if it should be wide open (permissive with all errors) or locked down (deny on all errors).
            /// </summary>
            /// <param name="recommendedPolicy">Open = permissive with all errors, Secure = deny on all errors</param>
            public CommunicationFailurePolicy_ByType(DefaultPolicy recommendedPolicy)
            {
                // Deny wins over permit when both cover a failure, so Secure's Any in the deny
                // masks refuses access on every failure.
                if (recommendedPolicy == DefaultPolicy.Open)
                {
                    getCapabilitiesFailureAccessPolicyPermit = FailPoint.Any;
                    getCapabilitiesFailureAccessPolicyDeny = FailPoint.None;
                    authenticateFailureAccessPolicyPermit = FailPoint.Any;
                    authenticateFailureAccessPolicyDeny = FailPoint.None;
                }
                else
                {
                    getCapabilitiesFailureAccessPolicyPermit = FailPoint.None;
                    getCapabilitiesFailureAccessPolicyDeny = FailPoint.Any;
                    authenticateFailureAccessPolicyPermit = FailPoint.None;
                    authenticateFailureAccessPolicyDeny = FailPoint.Any;
                }
            }

            /// <summary>
            /// Initializes an access policy for handling communication failures.
            /// </summary>
            /// <param name="newGetCapabilitiesFailureAccessPolicyPermit">Failure points for which a failed GetCapabilities call permits access.</param>
            /// <param name="newGetCapabilitiesFailureAccessPolicyDeny">Failure points for which a failed GetCapabilities call denies access.</param>
            /// <param name="newAuthenticateFailureAccessPolicyPermit">Failure points for which a failed Authenticate call permits access.</param>
            /// <param name="newAuthenticateFailureAccessPolicyDeny">Failure points for which a failed Authenticate call denies access.</param>
            public CommunicationFailurePolicy_ByType(FailPoint newGetCapabilitiesFailureAccessPolicyPermit, FailPoint newGetCapabilitiesFailureAccessPolicyDeny, FailPoint newAuthenticateFailureAccessPolicyPermit, FailPoint newAuthenticateFailureAccessPolicyDeny)
            {
                this.getCapabilitiesFailureAccessPolicyPermit = newGetCapabilitiesFailureAccessPolicyPermit;
                this.getCapabilitiesFailureAccessPolicyDeny = newGetCapabilitiesFailureAccessPolicyDeny;
                this.authenticateFailureAccessPolicyPermit = newAuthenticateFailureAccessPolicyPermit;
                this.authenticateFailureAccessPolicyDeny = newAuthenticateFailureAccessPolicyDeny;
            }

            /// <summary>
            /// Leaves all four masks at None. A failed GetCapabilities then denies access, and a
            /// failed Authenticate yields KeepTrying.
            /// </summary>
            public CommunicationFailurePolicy_ByType()
            {
            }

            /// <summary>
            /// An exact clone.
            /// </summary>
            /// <returns>An object identical to the source.</returns>
            public object Clone()
            {
                // The masks are value types, so a memberwise copy is already independent.
                return MemberwiseClone();
            }

            /// <summary>
            /// Compares the source CommunicationFailurePolicy_ByType to this object.
            /// </summary>
            /// <remarks>
            /// The Any and None values are excluded from the flag-by-flag comparison.
            /// </remarks>
            /// <param name="comparator">The CommunicationFailurePolicy_ByType object to compare against.</param>
            /// <returns>True if the two are identical.</returns>
            public override bool Equals(object comparator)
            {
                // Compares defined flags one by one, skipping Any and None, and ignores bits that
                // are not a defined member. A mask of Any therefore equals the OR of every defined
                // flag, so a policy built from explicit flags can still match FailOpen.
                FailPoint[] flagsToExcludeFromComparison = {FailPoint.Any, FailPoint.None};

                bool result = false;
                if (comparator is CommunicationFailurePolicy_ByType)
                {
                    CommunicationFailurePolicy_ByType comparatorCfByType = (CommunicationFailurePolicy_ByType) comparator;
                    result = (
                        (IdenticalFlagsExcept(this.authenticateFailureAccessPolicyDeny, comparatorCfByType.authenticateFailureAccessPolicyDeny, flagsToExcludeFromComparison)) &&
                        (IdenticalFlagsExcept(this.authenticateFailureAccessPolicyPermit, comparatorCfByType.authenticateFailureAccessPolicyPermit, flagsToExcludeFromComparison)) &&
                        (IdenticalFlagsExcept(this.getCapabilitiesFailureAccessPolicyDeny, comparatorCfByType.getCapabilitiesFailureAccessPolicyDeny, flagsToExcludeFromComparison)) &&
                        (IdenticalFlagsExcept(this.getCapabilitiesFailureAccessPolicyPermit, comparatorCfByType.getCapabilitiesFailureAccessPolicyPermit, flagsToExcludeFromComparison))
                    );
                }

                return result;
            }


            /// <summary>
            /// Indicates whether to assume a login is authenticated or not when GetCapabilities fails.
            /// </summary>
            /// <param name="failureException">The exception describing the reason for the failure.</param>
            /// <param name="apiHostname">The Valnovan API hostname.</param>
            /// <param name="isInteractiveGui">True if the authentication is known to be interactive, false otherwise.</param>
            /// <returns>True to permit access, false to deny it.</returns>
            public bool GetCapabilitiesFailureAuthenticationResult(Exception failureException, string apiHostname, bool isInteractiveGui)
            {
                // A null exception denies access. Otherwise the failure is classified and checked
                // against both masks.
                bool result = false;
                if (failureException != null)
                {
                    FailPoint failurePoint = GetFailurePoint(failureException, apiHostname);

                    if (this.getCapabilitiesFailureAccessPolicyPermit.HasFlag(failurePoint))
                    {
                        result = true;
                    }

                    // Deny takes precedence over permit
                    if (this.getCapabilitiesFailureAccessPolicyDeny.HasFlag(failurePoint))
                    {
                        result = false;
                    }

                }

                return result;
            }

            /// <summary>
            /// Indicates whether to assume a login is authenticated when the full Authenticate call fails.
            /// </summary>
            /// <param name="failureException">The exception describing the reason for the failure.</param>
            /// <param name="apiHostname">The Valnovan API hostname.</param>
            /// <param name="isInteractiveGui">True if the authentication is known to be interactive, false otherwise.</param>
            /// <returns>AuthenticationFailureAction for the policy to recommend at this time.</returns>
            public AuthenticationFailureAction AuthenticationFailureAuthenticationResult(Exception failureException, string apiHostname, bool isInteractiveGui)
            {
                // A null exception gives Deny. A failure covered by neither mask gives KeepTrying,
                // by permit only gives Permit, and by deny gives Deny. For example, with permit
                // Connect and deny None, a timeout gives KeepTrying.
                AuthenticationFailureAction result = AuthenticationFailureAction.Deny;

                if (failureException != null)
                {
                    FailPoint failurePoint = GetFailurePoint(failureException, apiHostname);
                    result = AuthenticationFailureAction.KeepTrying;

                    if (this.authenticateFailureAccessPolicyPermit.HasFlag(failurePoint))
                    {
                        result = AuthenticationFailureAction.Permit;
                    }

                    // Deny takes precedence over permit
                    if (this.authenticateFailureAccessPolicyDeny.HasFlag(failurePoint))
                    {
                        result = AuthenticationFailureAction.Deny;
                    }
                }

                return result;
            }

            /// <summary>
            /// Saves the policy to the registry.
            /// </summary>
            /// <param name="targetKey">The registry to store the information in.</param>
            /// <param name="targetKeyPathname">The pathname for <code>targetKey</code> (used for error reporting).</param>
            /// <returns>Any error that occurs during save, or null if the save succeeds.</returns>
            public Exception SaveToRegistry(RegistryKey targetKey, string targetKeyPathname)
            {
                // Errors are returned, not thrown.
                return Util.DoNothrow(() =>
                {
                    // Special case:  fully open policy is stored as a single boolean.
                    if (this.Equals(FailOpen))
                    {
                        Util.SetBool(targetKey, ValueName_AuthenticateFailurePolicyPermit, true);
                    }
                    // Special case:  fully secure policy is stored as a single boolean.
                    else if (this.Equals(FailSecure))
                    {
                        Util.SetBool(targetKey, ValueName_AuthenticateFailurePolicyPermit, false);
                    }
                    else
                    {
                        // Any and None are excluded when the mask is stored as separate values.
                        Util.SaveFlagsEnumAsSeparateValues(
                            this.authenticateFailureAccessPolicyPermit, targetKeyPathname, ValueName_AuthenticateFailurePolicyPermit,
                            FailPoint.Any, FailPoint.None
                        );
                        Util.SaveFlagsEnumAsSeparateValues(
                            this.authenticateFailureAccessPolicyDeny, targetKeyPathname, ValueName_AuthenticateFailurePolicyDeny,
                            FailPoint.Any, FailPoint.None
                        );
                        Util.SaveFlagsEnumAsSeparateValues(
                            this.getCapabilitiesFailureAccessPolicyPermit, targetKeyPathname, ValueName_GetCapabilitiesFailurePolicyPermit,
                            FailPoint.Any, FailPoint.None
                        );
                        Util.SaveFlagsEnumAsSeparateValues(
                            this.getCapabilitiesFailureAccessPolicyDeny, targetKeyPathname, ValueName_GetCapabilitiesFailurePolicyDeny,
                            FailPoint.Any, FailPoint.None
                        );
                    }
                });
            }

            /// <summary>
            /// Reads a policy from the registry.
            /// </summary>
            /// <param name="sourceKey">The registry to read the values from.</param>
            /// <param name="defaults">Default settings to use if <code>sourceKey</code> is missing any values needed to establish the defaults.</param>
            /// <returns>A communication failure policy matching the serialized information.</returns>
            public CommunicationFailurePolicy ReadFromRegistry(RegistryKey sourceKey, CommunicationFailurePolicy_ByType defaults)
            {
                // Callers must use the returned policy. When the boolean is found, the shared
                // FailOpen or FailSecure instance is returned rather than this object, though this
                // object's masks are set to match.
                bool permitBooleanFound = false;
                bool permitBooleanValue = false;
                CommunicationFailurePolicy result = null;

                // Special case - a boolean permit value takes precedence over the separate values.
                permitBooleanValue = Util.SafeReadBoolean(sourceKey, ValueName_AuthenticateFailurePolicyPermit, out permitBooleanFound, false);
                // A boolean under the permit name wins over the separate values.
                if (permitBooleanFound)
                {
                    CommunicationFailurePolicy newSetting;

                    if (permitBooleanValue)
                    {
                        newSetting = FailOpen;
                    }
                    else
                    {
                        newSetting = FailSecure;
                    }

                    this.SetEqualsTo((CommunicationFailurePolicy_ByType) newSetting);
                    result = newSetting;
                }
                else
                {
                    // Each mask falls back to the matching mask of defaults when its values are
                    // missing, so defaults must not be null on this path.
                    this.authenticateFailureAccessPolicyDeny = Util.ReadFlagsEnumFromSeparateValues<FailPoint>(
                        sourceKey, ValueName_AuthenticateFailurePolicyDeny, FailPoint.Any, FailPoint.None, defaults.authenticateFailureAccessPolicyDeny
                    );
                    this.authenticateFailureAccessPolicyPermit = Util.ReadFlagsEnumFromSeparateValues<FailPoint>(
                        sourceKey, ValueName_AuthenticateFailurePolicyPermit, FailPoint.Any, FailPoint.None, defaults.authenticateFailureAccessPolicyPermit
                    );
                    this.getCapabilitiesFailureAccessPolicyDeny = Util.ReadFlagsEnumFromSeparateValues<FailPoint>(
                        sourceKey, ValueName_GetCapabilitiesFailurePolicyDeny, FailPoint.Any, FailPoint.None, defaults.getCapabilitiesFailureAccessPolicyDeny
                    );
                    this.getCapabilitiesFailureAccessPolicyPermit = Util.ReadFlagsEnumFromSeparateValues<FailPoint>(
                        sourceKey, ValueName_GetCapabilitiesFailurePolicyPermit, FailPoint.Any, FailPoint.None, defaults.getCapabilitiesFailureAccessPolicyPermit
                    );

                    result = this;
                }

                return result;
            }

            /// <summary>
            /// Saves the policy to the registry under the specified key, required by ICustomSerialization.
            /// </summary>
            /// <param name="targetKey">The root key to put the value under.</param>
            /// <param name="targetKeyPathname">The pathname for targetKey (used for error reporting)</param>
            /// <param name="defaultValue">Not used.</param>
            /// <returns>Exception that occurred during the serialization.</returns>
            public Exception Serialize(RegistryKey targetKey, string targetKeyPathname, object defaultValue)
            {
                // defaultValue plays no part in saving.
                return this.SaveToRegistry(targetKey, targetKeyPathname);
            }

            /// <summary>
            /// Reads the policy from the registry under the specified key, required by ICustomSerialization.
            /// </summary>
            /// <param name="sourceKey">The root key to get the value from.</param>
            /// <param name="sourceKeyPathname">The pathname for sourceKey (used for error reporting)</param>
            /// <param name="defaultValue">The default policy.</param>
            /// <returns>The policy read.</returns>
            public object Deserialize(RegistryKey sourceKey, string sourceKeyPathname, object defaultValue)
            {
                // defaultValue must be a CommunicationFailurePolicy_ByType or null. Null works
                // only when the boolean form is present in the registry.
                return this.ReadFromRegistry(sourceKey, (CommunicationFailurePolicy_ByType) defaultValue);
            }

            /// <summary>
            /// Tests a WebException to see if it indicates a "no such test host found" exception.
            /// </summary>
            /// <param name="failureException">The exception to test.  If null no action is taken.</param>
            /// <param name="apiHostname">The Valnovan API hostname.</param>
            /// <returns>True of the exception is a authentication site "no such test host" exception.</returns>
            public static bool IsExceptionTestHostNotFound(WebException failureException, string apiHostname)
            {
                // Only a TrustFailure can qualify. The hostname needs more than three labels, and
                // its last three must match fixed labels, ignoring case; "a.b.c" has three labels
                // and never qualifies. The DNS lookup then blocks, and a name that does not
                // resolve throws from here instead of returning false.
                bool result = false;

                if (failureException != null && failureException.Status == WebExceptionStatus.TrustFailure && !String.IsNullOrWhiteSpace(apiHostname))
                {
                    string[] hnParts = apiHostname.Split('.');
                    if (hnParts.Length > 3)
                    {
                        if (
                            hnParts[hnParts.Length - 3].Equals("test", StringComparison.InvariantCultureIgnoreCase) &&
                            hnParts[hnParts.Length - 2].Equals("duosecurity", StringComparison.InvariantCultureIgnoreCase) &&
                            hnParts[hnParts.Length - 1].Equals("com", StringComparison.InvariantCultureIgnoreCase) &&
                            System.Net.Dns.GetHostEntry(apiHostname) != null
                        )
                        {
                            result = true;
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Copies the settings of the source policy to this object.
            /// </summary>
            /// <param name="sourcePolicy">The policy to copy.</param>
            private void SetEqualsTo(CommunicationFailurePolicy_ByType sourcePolicy)
            {
                // Goes through the public setters, so the read-only rule applies.
                this.authenticateFailureAccessPolicyDeny = sourcePolicy.authenticateFailureAccessPolicyDeny;
                this.authenticateFailureAccessPolicyPermit = sourcePolicy.authenticateFailureAccessPolicyPermit;
                this.getCapabilitiesFailureAccessPolicyDeny = sourcePolicy.getCapabilitiesFailureAccessPolicyDeny;
                this.getCapabilitiesFailureAccessPolicyPermit = sourcePolicy.getCapabilitiesFailureAccessPolicyPermit;
            }

            /// <summary>
            /// Compares two flag values flag by flag, skipping the excluded values.
            /// </summary>
            /// <returns>True if every compared flag is set in both or in neither.</returns>
            private bool IdenticalFlagsExcept(FailPoint valueA, FailPoint valueB, FailPoint[] flagsToExclude)
            {
                bool identical = true;

                // Enum.GetValues lists defined members only. The loop stops at the first mismatch.
                foreach (FailPoint flag in Enum.GetValues(typeof(FailPoint)))
                {
                    if (!flagsToExclude.Contains(flag))
                    {
                        identical = valueA.HasFlag(flag) == valueB.HasFlag(flag);
                        if (!identical)
                        {
                            break;
                        }
                    }
                }

                return identical;
            }

            /// <summary>
            /// Decides on the source of a failure.
            /// </summary>
            /// <param name="failureException">The exception describing the reason for the failure.</param>
            /// <param name="apiHostname">The Valnovan API hostname.</param>
            /// <returns>The flag describing the detailed reason for the failure.</returns>
            private FailPoint GetFailurePoint(Exception failureException, string apiHostname)
            {
                // Order matters: argument and marshalling types first, then timeouts, service
                // method failures, web failures and finally other network types. Anything else is
                // Uncategorized. The type lists match exact types, while the is checks also match
                // subclasses.
                FailPoint result = FailPoint.Uncategorized;

                if (failureException != null)
                {
                    if (failurePointArgumentExceptions.Contains(failureException.GetType()))
                    {
                        result = FailPoint.Arguments;
                    }
                    else if (failurePointMarshallingExceptions.Contains(failureException.GetType()))
                    {
                        result = FailPoint.Marshalling;
                    }
                    else if (failureException is System.TimeoutException || (failureException as WebException)?.Status == WebExceptionStatus.Timeout)
                    {
                        // A WebException with status Timeout is caught here, before the web
                        // branch, so its response code is never examined.
                        result = FailPoint.Timeout;
                    }
                    else if (failureException is ValnovanMethodFailedException)
                    {
                        result = FailPoint.Method;
                    }
                    else if (failureException is System.Net.WebException)
                    {
                        WebException webException = (failureException as System.Net.WebException);
                        HttpWebResponse response = webException.Response as HttpWebResponse;

                        // The starting value for a web failure whose status is not sorted below.
                        result = FailPoint.UncategorizedNetwork;

                        if (webException.Status == WebExceptionStatus.NameResolutionFailure || webException.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                        {
                            result = FailPoint.DnsResolution;
                        }
                        else if (failurePointConnectStatuses.Contains(webException.Status))
                        {
                            result = FailPoint.Connect;
                        }
                        else if (failurePointSecureChannelStatuses.Contains(webException.Status))
                        {
                            result = FailPoint.SecureChannel;
                            // A trust failure from a host that passes IsExceptionTestHostNotFound
                            // is treated as a name resolution failure.
                            if (IsExceptionTestHostNotFound(webException, apiHostname))
                            {
                                result = FailPoint.DnsResolution;
                            }
                        }
                        else if (failurePointTransferStatuses.Contains(webException.Status))
                        {
                            result = FailPoint.Transfer;
                        }

                        // A non-success status code we haven't specifically sorted out
                        if (result == FailPoint.UncategorizedNetwork && response != null && (response.StatusCode < HttpStatusCode.OK || response.StatusCode >= HttpStatusCode.MultipleChoices))
                        {
                            // Applies only when no status above matched and a response exists with
                            // a code outside 200–299. A 503 becomes ServerError and a 404
                            // NonServerError.
                            if ((int)response.StatusCode >= 500)
                            {
                                result = FailPoint.ServerError;
                            }
                            else
                            {
                                result = FailPoint.NonServerError;
                            }
                        }

                    }
                    else if (failurePointUncategorizedNetwork.Contains(failureException.GetType()))
                    {
                        // Matched by exact type again, so a subclass of one of these stays
                        // Uncategorized.
                        result = FailPoint.UncategorizedNetwork;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Specifies sources for a client IP address.
        /// </summary>
        [DataContract]
        public class ClientIpSource
        {
            /// <summary>
            /// Specifies means of determining the source IP.
            /// </summary>
            [DataContract]
            public enum SpecifierType
            {
                /// <summary>
                /// No source information.
                /// </summary>
                [EnumMember]
                None = 0,

                /// <summary>
                /// Use the address the service reports for this machine.
                /// </summary>
                [EnumMember]
                Automatic = 1,

                /// <summary>
                /// The specified IP is the source IP.
                /// </summary>
                [EnumMember]
                Specified = 2
            }

            /// <summary>
            /// Private setters: instances come only from CreateSpecified and the two singletons.
            /// </summary>
            [DataMember]
            public SpecifierType sourceType { get; private set; }
            [DataMember]
            public IPAddress specifiedIp { get; private set; }

            private ClientIpSource(SpecifierType newSourceType, IPAddress newSpecifiedIpAddress)
            {
                this.sourceType = newSourceType;
                this.specifiedIp = newSpecifiedIpAddress;
            }

            /// <summary>
            /// Creates a specified IP address.
            /// </summary>
            /// <param name="newSpecifiedIp">Specifies the IP to use.</param>
            /// <returns>ClientIpSource to use with an authentication call.</returns>
            public static ClientIpSource CreateSpecified(IPAddress newSpecifiedIp)
            {
                // Rejected so that a Specified source always has an address, which
                // GetSourceIpString uses without a null check.
                if (newSpecifiedIp == null)
                {
                    throw new ArgumentNullException("newSpecifiedIp");
                }

                return new ClientIpSource(SpecifierType.Specified, newSpecifiedIp);
            }

            /// <summary>
            /// Singleton for no source.  No source IP is sent to the service.
            /// </summary>
            public static readonly ClientIpSource None = new ClientIpSource(SpecifierType.None, null);

            /// <summary>
            /// Singleton for automatic source.
            /// </summary>
            public static readonly ClientIpSource Automatic = new ClientIpSource(SpecifierType.Automatic, null);

        }

        /// <summary>
        /// Indicates additional optional information to be displayed by the destination device.
        /// </summary>
        [DataContract]
        public class PushParameters
        {
            /// <summary>
            /// The verb to be displayed for an approval action.  Null or empty to use the service's default.
            /// </summary>
            [DataMember]
            public string displayUserActionVerb;

            /// <summary>
            /// The username to display.  Null or empty to use the default.
            /// </summary>
            [DataMember]
            public string displayUsernameOverride;

            /// <summary>
            /// Additional information to display.  Null or empty if there is nothing to display.
            /// </summary>
            [DataMember]
            public System.Collections.Generic.Dictionary<string, string> additionalDisplayInfo;
        }

        /// <summary>
        /// Provides details on an authentication operation, including current status and whether access is allowed.
        /// </summary>
        [DataContract]
        public class AuthenticateResult : Util.Gui.GuiBase, ICloneable
        {
            /// <summary>
            /// True to permit access, false otherwise.
            /// </summary>
            [DataMember(IsRequired = true)]
            public bool allow
            {
                get
                {
                    return this.property_allow;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.ChangePropertyFieldAndNotifyStruct(ref this.property_allow, value);
                }
            }
            private bool property_allow;

            /// <summary>
            /// The status of the operation if not complete, or describing the result.
            /// </summary>
            [DataMember(IsRequired = true)]
            public AuthenticationStatus statusType
            {
                get
                {
                    return this.property_statusType;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.ChangePropertyFieldAndNotifyStruct(ref this.property_statusType, value);
                }
            }
            private AuthenticationStatus property_statusType;

            /// <summary>
            /// The status of the operation if not complete, or describing the result in text form, if possible.
            /// </summary>
            [DataMember]
            public string statusDescription
            {
                get
                {
                    return this.property_statusDescription;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    ChangePropertyFieldAndNotifyString(ref this.property_statusDescription, value);
                }
            }
            private string property_statusDescription;

            /// <summary>
            /// A token that can be used to remember this device for future authentication attempts.
            /// </summary>
            [DataMember]
            public string serviceTrustToken
            {
                get
                {
                    return this.property_serviceTrustToken;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    ChangePropertyFieldAndNotifyString(ref this.property_serviceTrustToken, value);
                }
            }
            private string property_serviceTrustToken;

            /// <summary>
            /// True if an authentication operation that was started is still in progress.
            /// </summary>
            [DataMember]
            public bool inProgress
            {
                get
                {
                    return this.property_inProgress;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    // Wait matches this object's change notifications against "inProgress",
                    // ignoring case, so this property's name is part of that contract.
                    this.ChangePropertyFieldAndNotifyStruct(ref this.property_inProgress, value);
                }
            }
            private bool property_inProgress;

            /// <summary>
            /// Indicates that the result was set by the failPolicy configuration setting due to a communication failure.
            /// </summary>
            [DataMember]
            public bool setByRemotingFailurePolicy
            {
                get
                {
                    return this.property_setByRemotingFailurePolicy;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    ChangePropertyFieldAndNotifyStruct(ref this.property_setByRemotingFailurePolicy, value);
                }
            }
            private bool property_setByRemotingFailurePolicy;

            /// <summary>
            /// An exception that occurred during processing, if any.
            /// </summary>
            [DataMember]
            public Exception failureException
            {
                get
                {
                    return this.property_failureException;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.ChangePropertyFieldAndNotifyObject(ref this.property_failureException, value);
                }
            }
            private Exception property_failureException;

            /// <summary>
            /// The time an event occurred.
            /// </summary>
            [DataMember]
            public DateTime timestamp
            {
                get
                {
                    return this.property_timestamp;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    ChangePropertyFieldAndNotifyStruct(ref this.property_timestamp, value);
                }
            }
            /// <summary>
            /// Defaults to the time the object was created. UpdateAuthenticationResult copies it
            /// into the shared result.
            /// </summary>
            private DateTime property_timestamp = DateTime.Now;

            /// <summary>
            /// True to indicate that the GUI cancelled an authentication operation that did not complete.
            /// </summary>
            [DataMember]
            public bool guiAuthenticationCancelled
            {
                get
                {
                    return this.property_cancelResult;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    ChangePropertyFieldAndNotifyStruct(ref this.property_cancelResult, value);
                }
            }
            private bool property_cancelResult;

            /// <summary>
            /// The defaults mean deny, with status Unrecognized and not in progress. A transaction
            /// whose user cannot authenticate ends with exactly this result.
            /// </summary>
            public AuthenticateResult()
            {
                this.allow = false;
                this.statusType = AuthenticationStatus.Unrecognized;
            }

            /// <summary>
            /// Deep copy clone.
            /// </summary>
            /// <returns>An object that is independent of this object.</returns>
            public object Clone()
            {
                // The exception is the only member copied deeply; the rest are values or strings.
                AuthenticateResult result = (AuthenticateResult) this.MemberwiseClone();

                if (this.failureException != null)
                {
                    result.property_failureException = Util.CloneException(this.property_failureException);
                }

                // Nothing else is deep, everything is immutable
                return result;
            }

        }

        /// <summary>
        /// A device the user can authenticate with, as listed by the preauthorization call.
        /// </summary>
        [DataContract]
        public class Device
        {
            /// <summary>
            /// True if this device supports push notifications, false otherwise.
            /// </summary>
            [IgnoreDataMember]
            public bool supportsPush
            {
                get
                {
                    // Each capability flag is the presence of a keyword in the capabilities array
                    // sent by the service.
                    return Util.Serialization.HasKeyword(capabilities, "push");
                }
                set
                {
                    capabilities = Util.Serialization.SetKeyword(capabilities, "push", value);
                }
            }

            /// <summary>
            /// True if this device supports an automatically generated phone call for authentication.
            /// </summary>
            [IgnoreDataMember]
            public bool supportsVoiceCall
            {
                get
                {
                    return Util.Serialization.HasKeyword(capabilities, "phone");
                }
                set
                {
                    capabilities = Util.Serialization.SetKeyword(capabilities, "phone", value);
                }
            }

            /// <summary>
            /// True if this device can receive SMS passcodes to use as a second authentication factor.
            /// </summary>
            [IgnoreDataMember]
            public bool supportsSms
            {
                get
                {
                    return Util.Serialization.HasKeyword(capabilities, "sms");
                }
                set
                {
                    capabilities = Util.Serialization.SetKeyword(capabilities, "sms", value);
                }
            }

            /// <summary>
            /// True if this device can generate one-time passwords for use as a second authentication factor.
            /// </summary>
            public bool supportsOneTimePassword
            {
                get
                {
                    return Util.Serialization.HasKeyword(capabilities, "mobile_otp");
                }
                set
                {
                    capabilities = Util.Serialization.SetKeyword(capabilities, "mobile_otp", value);
                }
            }

            /// <summary>
            /// The unique ID of the device.
            /// </summary>
            [DataMember(Name = "device", IsRequired = true)]
            public string deviceID { get; set; }

            /// <summary>
            /// The friendly name for the device, or null if no name is known.
            /// </summary>
            [DataMember(Name = "name", EmitDefaultValue = false)]
            public string displayNameShort { get; set; }

            /// <summary>
            /// The fully specified display name for the device, or null if no full name is known.
            /// </summary>
            [DataMember(Name = "display_name", EmitDefaultValue = false)]
            public string displayNameFull { get; set; }

            /// <summary>
            /// The first character of the next SMS passcode.
            /// </summary>
            [DataMember(Name="sms_nextcode")]
            public char expectedSmsPasscodeStartingNumber { get; set; }

            [IgnoreDataMember]
            public bool hasExpectedSmsPasscodeStartingNumber
            {
                // The default char, zero, means the service gave no sms_nextcode.
                get { return this.expectedSmsPasscodeStartingNumber != default(char); }
            }

            /// <summary>
            /// The phone number of the device, or null if no number is known.
            /// </summary>
            [DataMember(Name = "number", EmitDefaultValue = false)]
            public string phoneNumber { get; set; }
            
            /// <summary>
            /// The type of the device.
            /// </summary>
            [IgnoreDataMember]
            public Authentication.DeviceType deviceType { get; set; }

            /// <summary>
            /// The capability keywords of the device.
            /// </summary>
            [DataMember(Name = "capabilities", EmitDefaultValue = false)]
            private string[] capabilities { get; set; }

            /// <summary>
            /// The service's raw string for <code>deviceType</code>.
            /// </summary>
            [DataMember(Name = "type", IsRequired = true)]
            private string deviceTypeJson
            {
                get
                {
                    // Bridges deviceType to the service string. An unknown string becomes
                    // Unrecognized instead of failing deserialization.
                    return Util.Serialization.JsonEnumSerializer.GetStringForEnum<Authentication.DeviceType>(deviceType);
                }
                set
                {
                    deviceType = Util.Serialization.JsonEnumSerializer.GetEnumFromString<Authentication.DeviceType>(value, Authentication.DeviceType.Unrecognized);
                }
            }

            /// <summary>
            /// Empty constructor required.
            /// </summary>
            public Device()
            {
            }

            /// <summary>
            /// Simple direct initialization.
            /// </summary>
            /// <param name="newDeviceId">The ID of this device.</param>
            /// <param name="newDisplayNameShort">A human readable name for the device.</param>
            /// <param name="newDeviceType">The type of this device.</param>
            /// <param name="newSupportsPush">Whether the device supports push notification.</param>
            /// <param name="newSupportsVoiceCall">Whether the device supports an automated voice call.</param>
            /// <param name="newSupportsSms">Whether the device supports SMS messages.</param>
            /// <param name="newSupportsOneTimePassword">Whether the device supports generating one-time passwords to introduce as a second factor.</param>
            public Device(string newDeviceId, string newDisplayNameShort, DeviceType newDeviceType, bool newSupportsPush, bool newSupportsVoiceCall, bool newSupportsSms, bool newSupportsOneTimePassword)
            {
                this.deviceID = newDeviceId;
                this.displayNameShort = newDisplayNameShort;
                this.deviceType = newDeviceType;
                this.supportsPush = newSupportsPush;
                this.supportsVoiceCall = newSupportsVoiceCall;
                this.supportsSms = newSupportsSms;
                this.supportsOneTimePassword = newSupportsOneTimePassword;
            }
        }

        /// <summary>
        /// Describes the identity of a user.
        /// </summary>
        [DataContract]
        public class UserIdentity
        {

            /// <summary>
            /// The type of a UserIdentity.  A username or the user's Valnovan ID. 
            /// </summary>
            [DataContract]
            public enum IdentityType
            {
                /// <summary>
                /// Combination of username and domain.
                /// </summary>
                [EnumMember]
                Username = 0,

                /// <summary>
                /// ID of the user generated by the service.
                /// </summary>
                [EnumMember]
                UserId = 1
            }

            /// <summary>
            /// Identifies what to expect in the <code>identity</code> string.
            /// </summary>
            [DataMember(IsRequired = true)]
            public IdentityType idType { get; private set; }

            /// <summary>
            /// The username or ID used to locate the user.
            /// </summary>
            [DataMember(IsRequired = true)]
            public string identity { get; private set; }

            private UserIdentity(IdentityType newIdentityType, string newIdentityString)
            {
                this.idType = newIdentityType;
                this.identity = newIdentityString;
            }

            /// <summary>
            /// Creates an identity from a specified username.
            /// </summary>
            public static UserIdentity CreateUsername(string newUsername)
            {
                // No validation happens here. RawClient calls reject an empty or whitespace
                // identity with ArgumentException.
                return new UserIdentity(IdentityType.Username, newUsername);
            }

            /// <summary>
            /// Creates an identity from a specified Valnovan user ID.
            /// </summary>
            public static UserIdentity CreateUserId(string newUsername)
            {
                return new UserIdentity(IdentityType.UserId, newUsername);
            }

        }

        /// <summary>
        /// Returned by authentication status polling.
        /// </summary>
        [DataContractAttribute]
        public class ResultAuthStatus : ICloneable
        {
            /// <summary>
            /// True to permit access, false otherwise.
            /// </summary>
            [IgnoreDataMember]
            public bool authenticated { get; set; }

            /// <summary>
            /// True if the authentication operation is still in progress, false if it is complete.
            /// </summary>
            [IgnoreDataMember]
            public bool inProgress { get; private set; }

            /// <summary>
            /// A type representing the state of the authentication.
            /// </summary>
            [IgnoreDataMember]
            public AuthenticationStatus statusType { get; set; }

            /// <summary>
            /// A description of the status.  Can be empty.
            /// </summary>
            [DataMember(Name = "status_msg")]
            public string statusDescription { get; set; }

            /// <summary>
            /// If this authentication attempt resulted in a remembered device token, that token, otherwise null.
            /// </summary>
            [DataMember(Name = "trusted_device_token")]
            public string serviceTrustToken { get; set; }

            /// <summary>
            /// Returns a shallow clone of the object.
            /// </summary>
            /// <returns>Shallow clone.</returns>
            public object Clone()
            {
                // A shallow copy is enough because every member is a value or a string.
                return MemberwiseClone();
            }

            /// <summary>
            /// The service's raw string for statusType.
            /// </summary>
            [DataMember(Name = "status")]
            private string statusString
            {
                get
                {
                    return Util.Serialization.JsonEnumSerializer.GetStringForEnum<Authentication.AuthenticationStatus>(statusType);
                }
                set
                {
                    // An unknown status string reads as Unrecognized.
                    statusType = Util.Serialization.JsonEnumSerializer.GetEnumFromString<Authentication.AuthenticationStatus>(value, Authentication.AuthenticationStatus.Unrecognized);
                }
            }

            /// <summary>
            /// The service's raw string for allowing access, or indication a request is still waiting.
            /// </summary>
            [DataMember(IsRequired = true, Name = "result")]
            private string authorizedString
            {
                get
                {
                    // allow takes precedence over waiting when both flags are true.
                    if (this.authenticated)
                    {
                        return "allow";
                    }
                    else if (this.inProgress)
                    {
                        return "waiting";
                    }
                    else
                    {
                        return "deny";
                    }
                }
                set
                {
                    // Both flags are cleared first. Only allow and waiting, in any case, set one,
                    // so deny or any other string leaves both false.
                    this.authenticated = false;
                    this.inProgress = false;
                    if (value.Equals("allow", StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.authenticated = true;
                    }

                    if (value.Equals("waiting", StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.inProgress = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returned by time check methods.
        /// </summary>
        [DataContractAttribute]
        public class ResultTime
        {
            /// <summary>
            /// Whole seconds since the Unix epoch, as the service sends them.
            /// </summary>
            [DataMember(IsRequired = true, Name = "time")]
            private int unixEpochTime;

            /// <summary>
            /// The date this server considers now, in local time.
            /// </summary>
            [IgnoreDataMember]
            public DateTime localTime
            {
                get
                {
                    return Util.ValnovanUnixTimeToLocalDateTime(this.unixEpochTime);
                }
                set
                {
                    // Converted to UTC first. The cast drops the fraction, so a time 12.9 seconds
                    // into a minute is stored as 12 seconds into it. An int holds about 68 years
                    // either side of the epoch.
                    this.unixEpochTime = (int) value.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                }
            }

            /// <summary>
            /// The date this server considers now, in Coordinated Universal Time.
            /// </summary>
            [IgnoreDataMember]
            public DateTime utcTime
            {
                get
                {
                    return Util.ValnovanUnixTimeToUtcDateTime(this.unixEpochTime);
                }
                set
                {
                    this.unixEpochTime = (int) value.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Returned by enrollment requests.
        /// </summary>
        [DataContractAttribute]
        public class ResultEnroll
        {
            [DataMember(IsRequired = true, Name = "expiration")]
            private int unixEpochTime;

            /// <summary>
            ///  The Uri for barcode display for an activation link, or null if unknown.
            /// </summary>
            [DataMember(IsRequired = true, Name = "activation_barcode")]
            public Uri enrollmentBarcodeUrl { get; set; }

            /// <summary>
            ///  The Uri to specify in the mobile app for activation, or null if unknown.
            /// </summary>
            [DataMember(IsRequired = true, Name = "activation_code")]
            public Uri mobileEnrollmentUrl { get; set; }

            /// <summary>
            /// The expiration time of the enrollment, in local time, or 23:55 from now if unknown.
            /// </summary>
            [IgnoreDataMember]
            public DateTime expirationTime
            {
                get
                {
                    // Zero means the service sent no expiration. The fallback is recomputed on
                    // each read, so two reads give different times.
                    if (this.unixEpochTime != 0)
                    {
                        return Util.ValnovanUnixTimeToLocalDateTime(this.unixEpochTime);
                    }
                    else
                    {
                        DateTime result = DateTime.Now;
                        result = result.AddHours(23);
                        result = result.AddMinutes(55);
                        // 23:55 from now
                        return result;
                    }
                }
                set
                {
                    this.unixEpochTime = (int) value.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                }
            }

            /// <summary>
            /// The username of the user for whom the enrollment was created, or null if unknown.
            /// </summary>
            [DataMember(IsRequired = true, Name = "username")]
            public string username { get; set; }

            /// <summary>
            /// The service-assigned ID of the user, or null if unknown.
            /// </summary>
            [DataMember(IsRequired = true, Name = "user_id")]
            public string valnovanUserId { get; set; }

        }

        /// <summary>
        /// Returned by synchronous authentication requests.
        /// </summary>
        [DataContractAttribute]
        public class ResultAuthSynchronous
        {
            /// <summary>
            /// True if the service authenticated this login request.
            /// </summary>
            [IgnoreDataMember]
            public bool authenticated { get; set; }

            /// <summary>
            /// Provides detailed status on the authentication.
            /// </summary>
            [IgnoreDataMember]
            public AuthenticationStatus statusType { get; set; }

            /// <summary>
            /// A description of the status.  Can be empty.
            /// </summary>
            [DataMember(Name = "status_msg")]
            public string statusDescription { get; set; }

            /// <summary>
            /// If this authentication attempt resulted in a remembered device token, that token, otherwise null.
            /// </summary>
            [DataMember(Name = "trusted_device_token")]
            public string serviceTrustToken { get; set; }

            /// <summary>
            /// The service's raw string for statusType.
            /// </summary>
            [DataMember(Name = "status")]
            private string statusString
            {
                get
                {
                    return Util.Serialization.JsonEnumSerializer.GetStringForEnum<Authentication.AuthenticationStatus>(statusType);
                }
                set
                {
                    statusType = Util.Serialization.JsonEnumSerializer.GetEnumFromString<Authentication.AuthenticationStatus>(value, Authentication.AuthenticationStatus.Unrecognized);
                }
            }

            /// <summary>
            /// The service's raw string for allowing access.
            /// </summary>
            [DataMember(IsRequired = true, Name = "result")]
            private string authorizedString
            {
                get
                {
                    if (this.authenticated)
                    {
                        return "allow";
                    }
                    else
                    {
                        return "deny";
                    }
                }
                set
                {
                    // Any string other than allow, ignoring case, means not authenticated.
                    if (value.Equals("allow", StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.authenticated = true;
                    }
                    else
                    {
                        this.authenticated = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returned by the start call when async is set. Its transaction ID is what status polling
        /// sends back.
        /// </summary>
        [DataContract]
        public class ResultAuthAsynchronous
        {
            /// <summary>
            /// The ID of the authentication transaction that can be used for polling for a status change.
            /// </summary>
            [DataMember(Name = "txid")]
            public string transactionId { get; set; }
        }

        /// <summary>
        /// Returned by the preauthorization request to describe how a user can authenticate.
        /// </summary>
        [DataContractAttribute]
        public class ResultAuthenticationCapabilities
        {
            /// <summary>
            /// Indicates if the user is known to the service.
            /// </summary>
            [IgnoreDataMember]
            public bool knownUser
            {
                get
                {
                    bool result = false;

                    // By result: auth is known and enroll is not. deny and allow count as known
                    // unless the status message contains "unknown" in any case. Unrecognized is
                    // not known.
                    if (this.preauthResult == PreauthResult.KnownAndCanAuthenticate)
                    {
                        result = true;
                    }
                    else if (this.preauthResult == PreauthResult.NotKnownAndAllowed)
                    {
                        //"enroll"
                        result = false;
                    }
                    else if (this.preauthResult == PreauthResult.CannotAuthenticate)
                    {
                        //"deny"
                        result = !Util.ContainsNocase(this.statusMessage, "unknown");
                    }
                    else if (this.preauthResult == PreauthResult.Bypass)
                    {
                        //"allow"
                        result = !Util.ContainsNocase(this.statusMessage, "unknown");
                    }

                    return result;
                }
            }

            /// <summary>
            /// True if the user can authenticate currently.
            /// </summary>
            [IgnoreDataMember]
            public bool canAuthenticate
            {
                get
                {
                    bool result = false;

                    // True for auth, enroll and allow; false for deny and Unrecognized.
                    if (this.preauthResult == PreauthResult.KnownAndCanAuthenticate || this.preauthResult == PreauthResult.NotKnownAndAllowed)
                    {
                        result = true;
                    }
                    else if (this.preauthResult == PreauthResult.Bypass)
                    {
                        return true;
                    }

                    return result;
                }
            }

            /// <summary>
            /// True if the user is marked to be bypassed, false otherwise.
            /// </summary>
            [IgnoreDataMember]
            public bool canBypassAuthentication
            {
                get
                {
                    return this.preauthResult == PreauthResult.Bypass;
                }
            }

            /// <summary>
            /// A free-form status string provided by the server.
            /// </summary>
            [DataMember(Name = "status_msg")]
            public string statusMessage { get; set; }

            /// <summary>
            /// The enrollment URI provided by the service, or null if none was given.
            /// </summary>
            [IgnoreDataMember]
            public Uri mobileEnrollmentUrl { get; set; }

            /// <summary>
            /// The set of devices available for use with this account.
            /// </summary>
            [DataMember(Name = "devices")]
            public Device[] devices { get; set; }

            /// <summary>
            /// The service's raw string for <code>mobileEnrollmentUrl</code>.
            /// </summary>
            [DataMember(Name = "enroll_portal_url")]
            private string mobileEnrollmentUrlString
            {
                get
                {
                    if (this.mobileEnrollmentUrl != null)
                    {
                        return this.mobileEnrollmentUrl.ToString();
                    }
                    else
                    {
                        return null;
                    }
                }

                set
                {
                    if (value != null)
                    {
                        // A relative or malformed string makes new Uri throw UriFormatException
                        // during deserialization.
                        this.mobileEnrollmentUrl = new Uri(value);
                    }
                    else
                    {
                        this.mobileEnrollmentUrl = null;
                    }
                }
            }

            /// <summary>
            /// The preauthorization result.
            /// </summary>
            [IgnoreDataMember]
            public PreauthResult preauthResult { get; set; }

            /// <summary>
            /// Preauthorization result as a string.
            /// </summary>
            [DataMember(Name = "result")]
            private string preauthResultString
            {
                get
                {
                    return Util.Serialization.JsonEnumSerializer.GetStringForEnum<Authentication.PreauthResult>(this.preauthResult);
                }
                set
                {
                    // An unknown result string reads as Unrecognized, which knownUser and
                    // canAuthenticate both treat as false.
                    this.preauthResult = Util.Serialization.JsonEnumSerializer.GetEnumFromString<Authentication.PreauthResult>(value, Authentication.PreauthResult.Unrecognized);
                }
            }
        }
    }
}
