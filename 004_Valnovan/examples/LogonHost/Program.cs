using System;
using Valnovan.WindowsLogon;

/// <summary>
/// Does what the logon screen's credential provider does with the Windows logon COM entry: creates
/// it by its ProgId, preloads it, and shows the sign-in prompt for the user and domain given,
/// reading back whether access is permitted.
/// Usage: LogonHost.exe [USERNAME [DOMAIN]]
/// </summary>
internal static class Program
{
    private const string LogonGuiProgId = "Valnovan.WindowsLogonAuthenticationGui";

    [STAThread]
    private static void Main(string[] args)
    {
        string username = args.Length > 0 ? args[0] : "alice";
        string domain = args.Length > 1 ? args[1] : Environment.MachineName;
        Type guiType = ProgIdClass.Find(typeof(IWindowsLogonAuthenticationGui).Assembly, LogonGuiProgId);
        var gui = (IWindowsLogonAuthenticationGui)Activator.CreateInstance(guiType);
        Console.WriteLine("created:                   {0}", guiType.FullName);

        Report("Preload:                 ", () => "returned " + gui.Preload());
        Report("ShowAuthenticationWizard:", () =>
        {
            int status = gui.ShowAuthenticationWizard(IntPtr.Zero, username, domain, out bool permitAccess);
            return string.Format("returned {0}, permitAccess {1}", status, permitAccess);
        });
    }

    /// <summary>
    /// Prints what the call returned, or what it threw.
    /// </summary>
    private static void Report(string label, Func<string> call)
    {
        string outcome;
        try
        {
            outcome = call();
        }
        catch (Exception failure)
        {
            outcome = "failed, " + failure.GetType().Name + ": " + failure.Message;
        }
        Console.WriteLine("{0}  {1}", label, outcome);
    }
}
