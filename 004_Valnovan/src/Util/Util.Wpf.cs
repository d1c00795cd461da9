using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace Valnovan
{
    internal static partial class Util
    {
        /// <summary>
        /// The members that name WPF types, called only from WPF code.
        /// </summary>
        internal static partial class Gui
        {
            public static System.IntPtr GetWindowHandle(Window window)
            {
                return new WindowInteropHelper(window).Handle;
            }

            /// <summary>
            /// Sends WPF's data binding and markup traces to the given file.
            /// </summary>
            public static void EnableWpfLogging(string logFilePathname)
            {
                PresentationTraceSources.Refresh();
                TextWriterTraceListener listener = new TextWriterTraceListener(logFilePathname);
                foreach (TraceSource source in new[] { PresentationTraceSources.DataBindingSource, PresentationTraceSources.MarkupSource })
                {
                    source.Listeners.Add(listener);
                    source.Switch.Level = SourceLevels.Warning;
                }
                Trace.AutoFlush = true;
            }
        }

        internal static partial class RemoteDesktop
        {
            /// <summary>
            /// Asks for WM_WTSSESSION_CHANGE messages of this session on the window, handing its
            /// messages to the hook.
            /// </summary>
            public static void WTSRegisterCurrentSessionNotification(Window window, HwndSourceHook hook)
            {
                System.IntPtr handle = Gui.GetWindowHandle(window);
                HwndSource.FromHwnd(handle).AddHook(hook);
                WTSRegisterSessionNotification(handle, NOTIFY_FOR_THIS_SESSION);
            }
        }
    }
}
