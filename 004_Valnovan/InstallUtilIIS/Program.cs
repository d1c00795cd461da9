/// <summary>
/// InstallUtilIIS.exe, the installer's custom actions: see Valnovan.Install.InstallUtilIIS.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        return Valnovan.Install.InstallUtilIIS.Main(args);
    }
}
