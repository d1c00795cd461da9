/*
 * Wraps wtsapi32 calls for the session of the current process. Queries go through
 * QueryCurrentSession, which has Windows allocate a result buffer, copies out an int or a
 * structure and frees the buffer. The connection-state and client-address readers are built on it.
 * A form's window is registered for session change messages with
 * WTSRegisterCurrentSessionNotification, and later released with WTSUnregisterSessionNotification
 * given that same handle. A separate helper tests whether an exception is a WebException with a
 * given status.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valnovan
{
    internal static partial class Util
    {
        /// <summary>
        /// The Remote Desktop (WTS) session that this process runs in.
        /// </summary>
        internal static partial class RemoteDesktop
        {
            /// <summary>
            /// The message Windows posts to a registered window when this session changes; its
            /// wParam holds a WtsConsole value.
            /// </summary>
            public const int WM_WTSSESSION_CHANGE = 0x02B1;
            /// <summary>
            /// Asks only for changes to this session, not to every session on the machine.
            /// </summary>
            private const int NOTIFY_FOR_THIS_SESSION = 0;
            /// <summary>
            /// A zero server handle selects the local machine.
            /// </summary>
            private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
            /// <summary>
            /// -1 selects the session of the calling process.
            /// </summary>
            private const int WTS_CURRENT_SESSION = -1;

            /// <summary>The session changes that WM_WTSSESSION_CHANGE reports in its wParam.</summary>
            public enum WtsConsole
            {
                WTS_CONSOLE_CONNECT = 1,
                WTS_CONSOLE_DISCONNECT = 2,
                WTS_REMOTE_CONNECT = 3,
                WTS_REMOTE_DISCONNECT = 4,
                WTS_SESSION_LOGON = 5,
                WTS_SESSION_LOGOFF = 6,
                WTS_SESSION_LOCK = 7,
                WTS_SESSION_UNLOCK = 8,
                WTS_SESSION_REMOTE_CONTROL = 9
            }

            /// <summary>
            /// The members count from 0 in this order, so the int the state query returns casts
            /// straight onto them.
            /// </summary>
            public enum WTS_CONNECTSTATE_CLASS
            {
                WTSActive,
                WTSConnected,
                WTSConnectQuery,
                WTSShadow,
                WTSDisconnected,
                WTSIdle,
                WTSListen,
                WTSReset,
                WTSDown,
                WTSInit
            }

            private enum WTS_INFO_CLASS
            {
                WTSConnectState = 8,
                WTSClientAddress = 14
            }

            /// <summary>
            /// Sequential layout matches the native structure: a 4-byte family followed by a
            /// 20-byte address field, copied by value into a managed array.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct WTS_CLIENT_ADDRESS
            {
                public int AddressFamily;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
                public byte[] Address;
            }

            /// <summary>
            /// On success, buffer is allocated by Windows and must be released with WTSFreeMemory.
            /// </summary>
            [DllImport("wtsapi32.dll", SetLastError = true)]
            private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out int bytesReturned);

            [DllImport("wtsapi32.dll")]
            private static extern void WTSFreeMemory(IntPtr memory);

            [DllImport("wtsapi32.dll", SetLastError = true)]
            private static extern bool WTSRegisterSessionNotification(IntPtr windowHandle, int flags);

            /// <summary>
            /// The native function is bound under another name so the public wrapper below can use
            /// its own.
            /// </summary>
            [DllImport("wtsapi32.dll", SetLastError = true, EntryPoint = "WTSUnRegisterSessionNotification")]
            private static extern bool WTSUnRegisterSessionNotificationNative(IntPtr windowHandle);

            public static bool IsRemoteDesktopSession()
            {
                // True when the process runs in a Remote Desktop client session.
                return SystemInformation.TerminalServerSession;
            }

            private static T QueryCurrentSession<T>(WTS_INFO_CLASS infoClass)
            {
                IntPtr buffer;
                int size;
                // SetLastError on the import lets the parameterless Win32Exception pick up the
                // error code of this failed call.
                if (!WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, WTS_CURRENT_SESSION, infoClass, out buffer, out size))
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                try
                {
                    // T must be int or a structure laid out like the native result; the data is
                    // copied out before the buffer is freed.
                    return typeof(T) == typeof(int) ? (T)(object)Marshal.ReadInt32(buffer) : (T)Marshal.PtrToStructure(buffer, typeof(T));
                }
                finally
                {
                    // Runs even when the copy throws, so the buffer is released on every path
                    // after a successful query.
                    WTSFreeMemory(buffer);
                }
            }

            public static WTS_CONNECTSTATE_CLASS GetCurrentConnectionState()
            {
                // For example, a raw 4 becomes WTSDisconnected.
                return (WTS_CONNECTSTATE_CLASS)QueryCurrentSession<int>(WTS_INFO_CLASS.WTSConnectState);
            }

            /// <summary>
            /// The address of the Remote Desktop client of this session, or null when it gave
            /// none or the query failed. An IPv4 address sits at bytes 2 to 5 of the address field.
            /// </summary>
            public static IPAddress GetClientConnectionIpAddress()
            {
                WTS_CLIENT_ADDRESS address;
                try
                {
                    address = QueryCurrentSession<WTS_CLIENT_ADDRESS>(WTS_INFO_CLASS.WTSClientAddress);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    return null;
                }
                // Only a failed query is turned into null here; other exceptions still reach the
                // caller.
                if (address.AddressFamily == (int)System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    // For example, address bytes 2 to 5 holding 10, 0, 0, 5 give 10.0.0.5.
                    return new IPAddress(new[] { address.Address[2], address.Address[3], address.Address[4], address.Address[5] });
                }
                if (address.AddressFamily == (int)System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    // An IPv6 address takes 16 bytes starting at byte 2, which still fits inside
                    // the 20-byte field.
                    byte[] bytes = new byte[16];
                    Array.Copy(address.Address, 2, bytes, 0, 16);
                    return new IPAddress(bytes);
                }
                // Any other family, such as 0 when the client gave no address, gives null.
                return null;
            }

            /// <summary>
            /// Asks for WM_WTSSESSION_CHANGE messages of this session on the form's window; the
            /// form hands them on from its WndProc.
            /// </summary>
            public static void WTSRegisterCurrentSessionNotification(Form form)
            {
                // Reading form.Handle creates the window handle if it does not exist yet.
                WTSRegisterSessionNotification(form.Handle, NOTIFY_FOR_THIS_SESSION);
            }

            /// <summary>
            /// Ends the session messages of a window registered here; a zero handle was never
            /// registered.
            /// </summary>
            public static void WTSUnregisterSessionNotification(IntPtr windowHandle)
            {
                // A window that never got a handle was never registered, so there is nothing to
                // release.
                if (windowHandle != IntPtr.Zero)
                {
                    WTSUnRegisterSessionNotificationNative(windowHandle);
                }
            }
        }

        /// <summary>
        /// False for null and for any exception that is not a WebException; otherwise the status
        /// must match exactly.
        /// </summary>
        public static bool IsWebExceptionWithStatus(Exception failure, WebExceptionStatus status)
        {
            WebException webFailure = failure as WebException;
            return webFailure != null && webFailure.Status == status;
        }
    }
}
