using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Valnovan
{
    internal static partial class Util
    {
        internal static partial class Gui
        {
            /// <summary>
            /// The GUITHREADINFO of user32: the windows of a GUI thread.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct GuiThreadInfo
            {
                public int cbSize;
                public int flags;
                public IntPtr activeWindowHandle;
                public IntPtr focusWindowHandle;
                public IntPtr captureWindowHandle;
                public IntPtr menuOwnerWindowHandle;
                public IntPtr moveSizeWindowHandle;
                public IntPtr caretWindowHandle;
                public System.Drawing.Rectangle caretRectangle;

                /// <summary>
                /// An empty one with its size set, as GetGUIThreadInfo requires.
                /// </summary>
                public static GuiThreadInfo Create()
                {
                    return new GuiThreadInfo { cbSize = Marshal.SizeOf(typeof(GuiThreadInfo)) };
                }
            }

            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

            /// <summary>
            /// The windows of the foreground GUI thread. Where user32 is missing or lacks the call
            /// (as under Mono), the active window is the active Windows Forms form of this process.
            /// </summary>
            public static void GetCurrentWindowInfo(out GuiThreadInfo info)
            {
                info = GuiThreadInfo.Create();
                try
                {
                    GetGUIThreadInfo(0, ref info);
                }
                catch (Exception missing) when (missing is DllNotFoundException || missing is EntryPointNotFoundException)
                {
                    Form active = Form.ActiveForm;
                    info.activeWindowHandle = active == null ? IntPtr.Zero : active.Handle;
                }
            }

            /// <summary>
            /// Wraps a window handle as an owner for Windows Forms.
            /// </summary>
            public class FormsWindowHandleWrapper : IWin32Window
            {
                public FormsWindowHandleWrapper(IntPtr handle)
                {
                    this.Handle = handle;
                }

                public IntPtr Handle { get; private set; }
            }

            /// <summary>
            /// A message box owned by the active window, when there is one.
            /// </summary>
            public static DialogResult ShowMessageBoxOverActiveWindow(string text, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
            {
                GuiThreadInfo info;
                GetCurrentWindowInfo(out info);
                if (info.activeWindowHandle == IntPtr.Zero)
                {
                    return MessageBox.Show(text, caption, buttons, icon, defaultButton);
                }
                return MessageBox.Show(new FormsWindowHandleWrapper(info.activeWindowHandle), text, caption, buttons, icon, defaultButton);
            }

            /// <summary>
            /// Base of objects that a window binds to: raises PropertyChanged for the property whose
            /// setter made the change. Each setter passes its own name, which is why the setters
            /// that call these are kept from being inlined.
            /// </summary>
            public class GuiBase : INotifyPropertyChanged
            {
                public event PropertyChangedEventHandler PropertyChanged;

                protected void NotifyPropertyChanged(string propertyName)
                {
                    NotifyPropertyChanged(this, this.PropertyChanged, propertyName);
                }

                protected void NotifyPropertyChangedFromSetter([CallerMemberName] string propertyName = null)
                {
                    NotifyPropertyChanged(this, this.PropertyChanged, propertyName);
                }

                /// <summary>
                /// Stores the value and notifies when it differs from the field's; returns whether
                /// it did.
                /// </summary>
                protected bool ChangePropertyFieldAndNotifyStruct<T>(ref T field, T value, [CallerMemberName] string propertyName = null) where T : struct
                {
                    if (field.Equals(value))
                    {
                        return false;
                    }
                    field = value;
                    NotifyPropertyChanged(this, this.PropertyChanged, propertyName);
                    return true;
                }

                protected bool ChangePropertyFieldAndNotifyObject<T>(ref T field, T value, [CallerMemberName] string propertyName = null) where T : class
                {
                    return ChangePropertyFieldAndNotifyObject(this, this.PropertyChanged, ref field, value, propertyName);
                }

                protected bool ChangePropertyFieldAndNotifyString(ref string field, string value, [CallerMemberName] string propertyName = null)
                {
                    return ChangePropertyFieldAndNotifyObject(this, this.PropertyChanged, ref field, value, propertyName);
                }

                /// <summary>
                /// Drops every PropertyChanged subscriber.
                /// </summary>
                protected void ClearPropertyChanged()
                {
                    this.PropertyChanged = null;
                }

                public static void NotifyPropertyChanged(object sender, PropertyChangedEventHandler handler, string propertyName)
                {
                    if (handler != null)
                    {
                        handler(sender, new PropertyChangedEventArgs(propertyName));
                    }
                }

                public static void NotifyPropertyChangedFromSetter(object sender, PropertyChangedEventHandler handler, [CallerMemberName] string propertyName = null)
                {
                    NotifyPropertyChanged(sender, handler, propertyName);
                }

                public static bool ChangePropertyFieldAndNotifyObject<T>(object sender, PropertyChangedEventHandler handler, ref T field, T value, [CallerMemberName] string propertyName = null) where T : class
                {
                    if (Equals(field, value))
                    {
                        return false;
                    }
                    field = value;
                    NotifyPropertyChanged(sender, handler, propertyName);
                    return true;
                }

                public static bool ChangePropertyFieldAndNotifyString(object sender, PropertyChangedEventHandler handler, ref string field, string value, [CallerMemberName] string propertyName = null)
                {
                    return ChangePropertyFieldAndNotifyObject(sender, handler, ref field, value, propertyName);
                }
            }

            /// <summary>
            /// A collection that a worker thread fills while a window shows it: its change events
            /// are raised on the thread that created it, when that thread has a synchronization
            /// context, and on the changing thread otherwise.
            /// </summary>
            public class WorkerThreadObservableCollection<T> : ObservableCollection<T>
            {
                private readonly SynchronizationContext creatorContext = SynchronizationContext.Current;

                private void RaiseOnCreatorThread(Action raise)
                {
                    if (this.creatorContext == null || this.creatorContext == SynchronizationContext.Current)
                    {
                        raise();
                    }
                    else
                    {
                        this.creatorContext.Send(state => raise(), null);
                    }
                }

                protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
                {
                    this.RaiseOnCreatorThread(() => base.OnCollectionChanged(e));
                }

                protected override void OnPropertyChanged(PropertyChangedEventArgs e)
                {
                    this.RaiseOnCreatorThread(() => base.OnPropertyChanged(e));
                }
            }
        }

        /// <summary>
        /// A BackgroundWorker whose thread is known while it works, so it can be named, joined and
        /// aborted.
        /// </summary>
        public class AbortableBackgroundWorker : BackgroundWorker
        {
            public string name;
            public Thread workerThread { get; private set; }

            /// <summary>
            /// Runs the work on a thread of its own, which ends when the work ends, so that Join
            /// and Abort act on this work alone. A failure of the work is thrown on here, to reach
            /// RunWorkerCompleted.
            /// </summary>
            protected override void OnDoWork(DoWorkEventArgs e)
            {
                Exception failure = null;
                this.workerThread = new Thread(() =>
                {
                    try
                    {
                        base.OnDoWork(e);
                    }
                    catch (ThreadAbortException)
                    {
                        e.Cancel = true;
                        Thread.ResetAbort();
                    }
                    catch (Exception workFailure)
                    {
                        failure = workFailure;
                    }
                });
                this.workerThread.Name = this.name;
                this.workerThread.IsBackground = true;
                this.workerThread.Start();
                this.workerThread.Join();
                if (failure != null)
                {
                    RethrowExceptionSameStackTrace(failure);
                }
            }

            public void Abort()
            {
                if (this.workerThread != null)
                {
                    this.workerThread.Abort();
                }
            }
        }
    }
}
