/*
 * Declares a dual COM interface for showing the authentication wizard and preloading it, plus a
 * COM-visible struct that holds key and value strings marshaled as BSTRs.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Valnovan.WindowsLogon
{
    [ComVisible(true), Guid("3D7FB6DD-024A-4E81-BD2D-B04D56A730FD")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IWindowsLogonAuthenticationGui
    {
        /// <summary>
        /// With PreserveSig, the int result is returned as a raw HRESULT instead of being turned
        /// into an exception. The access decision comes back through permitAccess.
        /// </summary>
        [PreserveSig]
        [DispId(1)]
        int ShowAuthenticationWizard(System.IntPtr parentWindowHandle, string username, string domainName, out bool permitAccess);
        [PreserveSig]
        [DispId(2)]
        int Preload();
    }

    [ComVisible(true), Guid("2AC6A696-F57E-48D0-9AE5-BBDCF8539012")]
    struct StringKeyValuePair
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string key;
        [MarshalAs(UnmanagedType.BStr)]
        public string value;
    }

}
