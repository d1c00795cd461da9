/*
 * Appends timestamped lines to a text log, for one shared instance or others. Initialize resolves
 * and creates the log folder and stores the path and encoding under the same lock that each write
 * takes, so a write never pairs one configuration's path with another's encoding. Each WriteLine
 * opens, appends and closes the file, so no handle is held between lines. Nothing is written until
 * enableLogging is set and Initialize has succeeded, and Dispose stops writing again until the
 * next Initialize.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace Valnovan
{
    internal static partial class Util
    {
        /// <summary>
        /// A log file written only while enableLogging is set. Lines go to the file that the last
        /// Initialize configured, each with its time and thread.
        /// </summary>
        internal sealed class Logger : IDisposable
        {
            /// <summary>
            /// A single instance for the whole process; it stays silent until it is configured and
            /// enabled.
            /// </summary>
            public static readonly Logger globalLogger = new Logger();

            public enum TargetDirectoryType
            {
                /// <summary>The user's temporary folder.</summary>
                Temp,
                /// <summary>targetDirectoryAppDataSubdirectory under the common application data folder.</summary>
                CommonAppDataSubdirectory
            }

            public enum CharacterEncoding
            {
                Utf8,
                /// <summary>The system's ANSI code page.</summary>
                Mbcs
            }

            public class Configuration
            {
                public TargetDirectoryType targetDirectoryType = TargetDirectoryType.Temp;
                public string targetDirectoryAppDataSubdirectory;
                public string targetFileNodeName = "Valnovan.log";
                public CharacterEncoding encoding = CharacterEncoding.Utf8;
                /// <summary>When the file does not end in a line break, one is added on open.</summary>
                public bool onOpenEnsureEndsInNewline;
            }

            private readonly object writeLock = new object();
            private Configuration configuration;

            /// <summary>
            /// Defaults to false, so a configured logger still writes nothing until this is set.
            /// </summary>
            public bool enableLogging { get; set; }

            /// <summary>The full path of the log file, once Initialize has succeeded.</summary>
            public string resolvedLogFilePathname { get; private set; }

            /// <summary>
            /// Takes the configuration and resolves the file's path, creating its folder. Returns
            /// the failure, or null.
            /// </summary>
            public Exception Initialize(Configuration newConfiguration)
            {
                // Any failure here, such as an unwritable folder, is returned rather than thrown.
                // The previous configuration and path then stay in place.
                return DoNothrow(() =>
                {
                    string folder;
                    switch (newConfiguration.targetDirectoryType)
                    {
                        case TargetDirectoryType.CommonAppDataSubdirectory:
                            // A null subdirectory puts the log directly in the common application
                            // data folder.
                            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), newConfiguration.targetDirectoryAppDataSubdirectory ?? "");
                            break;
                        default:
                            folder = Path.GetTempPath();
                            break;
                    }
                    // This creates any missing folders and does nothing when the folder already
                    // exists.
                    Directory.CreateDirectory(folder);
                    string pathname = Path.Combine(folder, newConfiguration.targetFileNodeName);
                    lock (this.writeLock)
                    {
                        this.configuration = newConfiguration;
                        this.resolvedLogFilePathname = pathname;
                        // This appends to an existing file only. It keeps a new line from being
                        // joined onto the last line of an earlier run.
                        if (newConfiguration.onOpenEnsureEndsInNewline && File.Exists(pathname) && !EndsInNewline(pathname))
                        {
                            File.AppendAllText(pathname, Environment.NewLine, this.GetEncoding());
                        }
                    }
                });
            }

            private static bool EndsInNewline(string pathname)
            {
                using (FileStream file = File.OpenRead(pathname))
                {
                    // An empty file counts as ending in a newline, so no blank first line is
                    // added.
                    if (file.Length == 0)
                    {
                        return true;
                    }
                    file.Seek(-1, SeekOrigin.End);
                    // Only the last byte is checked. A file ending in "\r" alone is therefore
                    // treated as unterminated.
                    return file.ReadByte() == '\n';
                }
            }

            private Encoding GetEncoding()
            {
                switch (this.configuration.encoding)
                {
                    case CharacterEncoding.Mbcs: return Encoding.Default;
                    // UTF-8 without a byte order mark, so appending never inserts one into the
                    // middle of the file.
                    default: return new UTF8Encoding(false);
                }
            }

            public void WriteLine()
            {
                this.WriteLine("");
            }

            public void WriteLine(string format, params object[] arguments)
            {
                if (!this.enableLogging || this.resolvedLogFilePathname == null)
                {
                    return;
                }
                // With no arguments the text is taken literally. A message such as "set {x}" then
                // does not throw from string.Format.
                string text = arguments == null || arguments.Length == 0 ? format : string.Format(format, arguments);
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, text, Environment.NewLine);
                lock (this.writeLock)
                {
                    // Write failures are swallowed, so logging never breaks the caller.
                    DoNothrow(() => File.AppendAllText(this.resolvedLogFilePathname, line, this.GetEncoding()));
                }
            }

            /// <summary>
            /// Logs the exception with what was being done when it happened, if given.
            /// </summary>
            public void WriteException(Exception failure, string context = null)
            {
                if (context == null)
                {
                    // The exception itself is the format argument, so its full ToString, including
                    // the stack trace, is written.
                    this.WriteLine("Exception:  {0}", failure);
                }
                else
                {
                    this.WriteLine("Exception {0}:  {1}", context, failure);
                }
            }

            public void LogProcessInfo()
            {
                Process process = Process.GetCurrentProcess();
                // IntPtr.Size is 4 or 8, which gives 32 or 64 for the process's bitness.
                this.WriteLine("Process {0} ({1}), {2}-bit, on {3}, CLR {4}, user {5}", process.ProcessName, process.Id, IntPtr.Size * 8, Environment.OSVersion, Environment.Version, Environment.UserName);
            }

            public void LogProxyInfo(IWebProxy proxy)
            {
                if (proxy is WebProxy)
                {
                    // Only a WebProxy exposes a fixed address. Any other proxy type is logged by
                    // its type name, and a null proxy is logged as "none".
                    this.WriteLine("Proxy:  {0}", ((WebProxy)proxy).Address);
                }
                else
                {
                    this.WriteLine("Proxy:  {0}", proxy == null ? "none" : proxy.GetType().Name);
                }
            }

            public void Dispose()
            {
                lock (this.writeLock)
                {
                    // No file is held open, so clearing the path is all that stopping takes.
                    this.resolvedLogFilePathname = null;
                }
            }
        }
    }
}
