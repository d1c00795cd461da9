using System;

/// <summary>
/// Starts the sign-in prompt's test harness window (WPF, so Windows only).
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Valnovan.Gui.AuthenticationTestHarness.ShowTestHarness();
    }
}
