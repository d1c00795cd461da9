using System;
using System.Collections.Generic;
using System.Linq;
using Epic.Core.Authentication;
using Epic.Core.Authentication.AuthenticationCommon;
using Epic.Core.Authentication.AuthenticationInterfaces;

/// <summary>
/// Does what the Epic host does with the Valnovan authentication device: creates it by its ProgId,
/// initializes it, asks what a User Login needs, performs the login for the user given, and ends.
/// Usage: EpicHost.exe [USERNAME]
/// </summary>
internal static class Program
{
    private const string DeviceProgId = "ValnovanSecurity.EpicAuthenticationDevice";

    [STAThread]
    private static void Main(string[] args)
    {
        string username = args.Length > 0 ? args[0] : "alice";
        Type deviceType = ProgIdClass.Find(typeof(IAuthenticationNET).Assembly, DeviceProgId);
        IAuthenticationNET device = (IAuthenticationNET)Activator.CreateInstance(deviceType);
        Console.WriteLine("created:        {0}", deviceType.FullName);

        bool initialized = device.Initialize(null, new Dictionary<string, string>(), out string errorMessage, out bool persistent);
        Console.WriteLine("Initialize:     {0} (persistent {1}) {2}", initialized, persistent, Describe(errorMessage));

        bool prepared = device.PrepareAction(AuthenticationObject.User, AuthenticationAction.Login, new Dictionary<string, string>(), out Dictionary<string, AuthDataRequirement> neededInfo, out errorMessage);
        Console.WriteLine("PrepareAction:  {0}, needs {1} {2}", prepared, neededInfo == null ? "nothing" : string.Join(", ", neededInfo.Keys), Describe(errorMessage));

        var requestedInfo = new Dictionary<string, string> { { "UserID", username }, { "DomainName", username } };
        Dictionary<string, string> data = device.PerformAction(AuthenticationObject.User, AuthenticationAction.Login, requestedInfo, out bool failed, out errorMessage);
        Console.WriteLine("PerformAction:  failed {0}, data {{{1}}} {2}", failed, string.Join(", ", data.Select(pair => pair.Key + "=" + pair.Value)), Describe(errorMessage));

        device.StopAction();
        Console.WriteLine("StopAction:     done");
        device.Destroy();
        Console.WriteLine("Destroy:        done");
    }

    /// <summary>
    /// The device's error, whose type and description are separated by a bell character.
    /// </summary>
    private static string Describe(string errorMessage)
    {
        return errorMessage == null ? "" : "error " + errorMessage.Replace('\a', ':');
    }
}
