using System;
using System.Runtime.Serialization;

namespace Valnovan
{
    internal static partial class Authentication
    {
        /// <summary>
        /// The policy's answer for a failed authentication call. KeepTrying gives no result, so the
        /// retry loop continues, and once retries are exhausted the failure reaches the caller.
        /// </summary>
        [DataContract]
        public enum AuthenticationFailureAction
        {
            Deny,
            Permit,
            KeepTrying
        }

        /// <summary>
        /// Specifies the factor used to authenticate.
        /// </summary>
        [DataContract]
        public enum AuthenticationMethod
        {
            /// <summary>
            /// Let the service choose the factor.
            /// </summary>
            [EnumMember(Value = "auto")]
            Auto,

            /// <summary>
            /// Send a push to a mobile device.
            /// </summary>
            [EnumMember(Value = "push")]
            Push,

            /// <summary>
            /// Use a passcode as the second authentication factor.
            /// </summary>
            [EnumMember(Value = "passcode")]
            Passcode,

            /// <summary>
            /// Call the phone.
            /// </summary>
            [EnumMember(Value = "phone")]
            Phone,

            /// <summary>
            /// Not accepted for any call: building authentication parameters with it throws
            /// ArgumentException. Dispose resets factor to this value.
            /// </summary>
            [EnumMember(Value = "unrecognized")]
            Unrecognized
        }

        /// <summary>
        /// Status of an authentication operation.
        /// </summary>
        [DataContract]
        public enum AuthenticationStatus
        {
            /// <summary>
            /// The user is being called.
            /// </summary>
            [EnumMember(Value = "calling")]
            Calling,

            /// <summary>
            /// The user has answered the call.
            /// </summary>
            [EnumMember(Value = "answered")]
            Answered,

            /// <summary>
            /// The user has been sent a push to their mobile device.
            /// </summary>
            [EnumMember(Value = "pushed")]
            Pushed,

            /// <summary>
            /// A push is necessary but could not be sent.
            /// </summary>
            [EnumMember(Value = "push_failed")]
            PushFailed,

            /// <summary>
            /// Used locally: authentication attempt timed out.
            /// </summary>
            [EnumMember(Value = "timeout")]
            Timeout,

            /// <summary>
            /// The request was reported as fraudulent.
            /// </summary>
            [EnumMember(Value = "fraud")]
            Fraud,

            /// <summary>
            /// Authentication is permitted.
            /// </summary>
            [EnumMember(Value = "allow")]
            Allow,

            /// <summary>
            /// Authentication is permitted because the user is bypassed.
            /// </summary>
            [EnumMember(Value = "bypass")]
            Bypass,

            /// <summary>
            /// Authentication is denied.
            /// </summary>
            [EnumMember(Value = "deny")]
            Deny,

            /// <summary>
            /// The user's account is locked due to too many failed authentication attempts.
            /// </summary>
            [EnumMember(Value = "locked_out")]
            LockedOut,

            /// <summary>
            /// The user has been sent SMS passcodes.
            /// </summary>
            [EnumMember(Value = "sent")]
            Sent,

            /// <summary>
            /// Unknown status.
            /// </summary>
            [EnumMember(Value = "unrecognized")]
            Unrecognized
        }

        /// <summary>
        /// Defines an interface for a policy on how authentication calls will work when a communication failure occurs.
        /// </summary>
        public interface CommunicationFailurePolicy : ICloneable, Util.IReadOnly, Util.Serialization.Registry.ICustomSerialization
        {
            /// <summary>
            /// Indicates whether to assume a login is authenticated when GetCapabilities fails.
            /// </summary>
            /// <param name="failureException">The exception describing the reason for the failure.</param>
            /// <param name="apiHostname">The Valnovan API hostname.</param>
            /// <param name="isInteractiveGui">True if the authentication is known to be interactive, false otherwise.</param>
            /// <returns>True to permit access, false to deny it.</returns>
            bool GetCapabilitiesFailureAuthenticationResult(Exception failureException, string apiHostname, bool isInteractiveGui);

            /// <summary>
            /// Indicates whether to assume a login is authenticated when the full Authenticate call fails.
            /// </summary>
            /// <param name="failureException">The exception describing the reason for the failure.</param>
            /// <param name="apiHostname">The Valnovan API hostname.</param>
            /// <param name="isInteractiveGui">True if the authentication is known to be interactive, false otherwise.</param>
            /// <returns>AuthenticationFailureAction for the policy to recommend at this time.</returns>
            AuthenticationFailureAction AuthenticationFailureAuthenticationResult(Exception failureException, string apiHostname, bool isInteractiveGui);

            /// <summary>
            /// Saves the policy to the registry.
            /// </summary>
            /// <param name="targetKey">The registry to store the information in.</param>
            /// <param name="targetKeyPathname">The pathname for <code>targetKey</code> (used for error reporting).</param>
            /// <returns>Any error that occurs during save, or null if the save succeeds.</returns>
            Exception SaveToRegistry(Microsoft.Win32.RegistryKey targetKey, string targetKeyPathname);

            /// <summary>
            /// Reads the policy from the registry.
            /// </summary>
            /// <param name="sourceKey">The registry to read the values from.</param>
            /// <param name="defaults">Default settings to use if <code>sourceKey</code> is missing any values needed to establish the defaults.</param>
            /// <returns>A communication failure policy matching the serialized information.</returns>
            CommunicationFailurePolicy ReadFromRegistry(Microsoft.Win32.RegistryKey sourceKey, Authentication.CommunicationFailurePolicy_ByType defaults);

            /// <summary>
            /// Compares the source CommunicationFailurePolicy to this object.
            /// </summary>
            /// <param name="comparator">The CommunicationFailurePolicy object to compare against.</param>
            /// <returns>True if the two are identical.</returns>
            bool Equals(object comparator);
        }

        /// <summary>
        /// The type of a device the user can authenticate with.
        /// </summary>
        [DataContract]
        public enum DeviceType
        {
            /// <summary>
            /// The strings the service sends in a device's type field. Any other string reads as
            /// Unrecognized.
            /// </summary>
            [EnumMember(Value = "phone")]
            PhoneOrTablet,
            [EnumMember(Value = "token")]
            HardwareToken,
            [EnumMember(Value = "desktoptoken")]
            DesktopToken,
            [EnumMember(Value = "unrecognized")]
            Unrecognized
        }

        /// <summary>
        /// Indicates whether an enrollment is complete, invalid, or still waiting.
        /// </summary>
        [DataContract]
        public enum EnrollmentStatus
        {
            /// <summary>
            /// The values the service sends for an enrollment's status.
            /// </summary>
            [EnumMember(Value = "success")]
            Complete,
            [EnumMember(Value = "invalid")]
            Invalid,
            [EnumMember(Value = "waiting")]
            Waiting,
            [EnumMember(Value = "unrecognized")]
            Unrecognized
        }

        /// <summary>
        /// The preauth call's result field, from which ResultAuthenticationCapabilities derives its
        /// flags. auth allows authentication; allow also bypasses it; enroll allows authentication
        /// for an unknown user; deny allows neither. Unknown strings read as Unrecognized.
        /// </summary>
        [DataContract]
        public enum PreauthResult
        {
            [EnumMember(Value = "auth")]
            KnownAndCanAuthenticate,
            [EnumMember(Value = "allow")]
            Bypass,
            [EnumMember(Value = "deny")]
            CannotAuthenticate,
            [EnumMember(Value = "enroll")]
            NotKnownAndAllowed,
            [EnumMember(Value = "Unrecognized")]
            Unrecognized
        }
    }
}
