namespace Valnovan
{
    internal static partial class Authentication
    {
        /// <summary>
        /// These paths are relative to the configured API host. Ping is internal while the rest are
        /// private, so code elsewhere in the assembly can reach it.
        /// </summary>
        internal const string EndpointPath_Ping = "/auth/v2/ping";
        private const string EndpointPath_Check = "/auth/v2/check";
        private const string EndpointPath_Logo = "/auth/v2/logo";
        private const string EndpointPath_Enroll = "/auth/v2/enroll";
        private const string EndpointPath_EnrollStatus = "/auth/v2/enroll_status";
        private const string EndpointPath_Preauth = "/auth/v2/preauth";
        private const string EndpointPath_Auth = "/auth/v2/auth";
        private const string EndpointPath_AuthStatus = "/auth/v2/auth_status";

        /// <summary>
        /// Policy that permits access on every kind of communication failure.
        /// </summary>
        public static readonly CommunicationFailurePolicy FailOpen = new CommunicationFailurePolicy_ByType(CommunicationFailurePolicy_ByType.DefaultPolicy.Open);

        /// <summary>
        /// Policy that denies access on every kind of communication failure.
        /// </summary>
        public static readonly CommunicationFailurePolicy FailSecure = new CommunicationFailurePolicy_ByType(CommunicationFailurePolicy_ByType.DefaultPolicy.Secure);
    }
}
