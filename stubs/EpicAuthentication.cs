// Stand-in for the Epic host's authentication device interfaces (Epic.Core.Authentication and its
// AuthenticationCommon and AuthenticationInterfaces namespaces), which only the Epic host program
// ships. It holds the members the 004 AuthenticationDevice uses and implements, nothing more.
using System.Collections.Generic;

namespace Epic.Core.Authentication
{
    /// <summary>What the host asks a device to authenticate.</summary>
    public enum AuthenticationObject
    {
        User
    }

    /// <summary>How the host asks a device to authenticate.</summary>
    public enum AuthenticationAction
    {
        Login
    }
}

namespace Epic.Core.Authentication.AuthenticationCommon
{
    /// <summary>Whether the host must supply a value a device asks for.</summary>
    public enum AuthDataRequirement
    {
        Needed
    }
}

namespace Epic.Core.Authentication.AuthenticationInterfaces
{
    /// <summary>The host, as handed to a device.</summary>
    public interface IAuthenticationHostNET
    {
    }

    /// <summary>An authentication device the host creates by its ProgId.</summary>
    public interface IAuthenticationNET
    {
        bool Initialize(IAuthenticationHostNET authHostReference, Dictionary<string, string> contextInfo, out string errorMessage, out bool persistent);

        bool PrepareAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> contextInfo, out Dictionary<string, AuthenticationCommon.AuthDataRequirement> neededInfo, out string errorMessage);

        Dictionary<string, string> PerformAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> requestedInfo, out bool failed, out string errorMessage);

        void StopAction();

        void Destroy();
    }
}
