namespace Valnovan.Transacted
{
    /// <summary>
    /// Window messages that end a prompt.
    /// </summary>
    internal static class NativeMethods
    {
        public const int WM_QUIT = 0x0012;
        public const int WM_ENDSESSION = 0x0016;
    }
}
