using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Valnovan
{
    internal static partial class Util
    {
        internal static class Net
        {
            public const SecurityProtocolType tls11Flag = SecurityProtocolType.Tls11;
            public const SecurityProtocolType tls12Flag = SecurityProtocolType.Tls12;
            public static readonly bool supportsTls11 = Enum.IsDefined(typeof(SecurityProtocolType), tls11Flag);
            public static readonly bool supportsTls12 = Enum.IsDefined(typeof(SecurityProtocolType), tls12Flag);

            /// <summary>
            /// True when the request's proxy sends it through a proxy server.
            /// </summary>
            public static bool HasProxyServer(HttpWebRequest request)
            {
                return request.Proxy != null && !request.Proxy.IsBypassed(request.RequestUri) && request.Proxy.GetProxy(request.RequestUri) != request.RequestUri;
            }

            /// <summary>
            /// The machine-wide WinHTTP proxy, from the WinHttpSettings value where Windows keeps
            /// it, or null when none is set. The value holds a header of three DWORDs (the third the
            /// access flags, 3 when a proxy is named), then the proxy list and the bypass list, each a
            /// DWORD length and that many ASCII characters.
            /// </summary>
            public static WebProxy GetWinhttpProxy()
            {
                using (RegistryKey connections = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections"))
                {
                    byte[] settings = connections == null ? null : connections.GetValue("WinHttpSettings") as byte[];
                    if (settings == null || settings.Length < 16 || (BitConverter.ToInt32(settings, 8) & 2) == 0)
                    {
                        return null;
                    }
                    int proxyLength = BitConverter.ToInt32(settings, 12);
                    string proxy = Encoding.ASCII.GetString(settings, 16, proxyLength);
                    int bypassLength = BitConverter.ToInt32(settings, 16 + proxyLength);
                    string bypass = Encoding.ASCII.GetString(settings, 20 + proxyLength, bypassLength);
                    string[] bypassList = bypass.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    return new WebProxy(proxy, bypassList.Contains("<local>"), bypassList.Where(entry => entry != "<local>").Select(entry => System.Text.RegularExpressions.Regex.Escape(entry).Replace(@"\*", ".*")).ToArray());
                }
            }

            /// <summary>
            /// Starts .NET's System.Net trace sources writing to the given file.
            /// </summary>
            public static void EnableSystemNetLogging(string logFilePathname)
            {
                System.Diagnostics.TextWriterTraceListener listener = new System.Diagnostics.TextWriterTraceListener(logFilePathname) { TraceOutputOptions = System.Diagnostics.TraceOptions.DateTime | System.Diagnostics.TraceOptions.ThreadId };
                foreach (string sourceName in new[] { "System.Net", "System.Net.Sockets", "System.Net.Http" })
                {
                    System.Diagnostics.TraceSource source = new System.Diagnostics.TraceSource(sourceName, System.Diagnostics.SourceLevels.All);
                    source.Listeners.Add(listener);
                }
                System.Diagnostics.Trace.AutoFlush = true;
            }
        }

        internal static class ActiveDirectory
        {
            /// <summary>
            /// The DNS domain this machine belongs to, or an empty string.
            /// </summary>
            public static string GetMachineDomain()
            {
                string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                return domain == null || domain == "(none)" ? "" : domain;
            }

            public static bool IsInDomain()
            {
                return GetMachineDomain().Length > 0;
            }

            private const uint DS_RETURN_DNS_NAME = 0x40000000;
            private const uint DS_RETURN_FLAT_NAME = 0x80000000;

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct DOMAIN_CONTROLLER_INFO
            {
                public string DomainControllerName;
                public string DomainControllerAddress;
                public uint DomainControllerAddressType;
                public Guid DomainGuid;
                public string DomainName;
                public string DnsForestName;
                public uint Flags;
                public string DcSiteName;
                public string ClientSiteName;
            }

            [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
            private static extern int DsGetDcName(string computerName, string domainName, IntPtr domainGuid, string siteName, uint flags, out IntPtr domainControllerInfo);

            [DllImport("netapi32.dll")]
            private static extern int NetApiBufferFree(IntPtr buffer);

            /// <summary>
            /// The domain's name as Windows gives it with the flag, or the name as given when
            /// Windows finds no such domain.
            /// </summary>
            private static string QueryDomainName(string domain, uint nameFlag)
            {
                IntPtr info;
                if (DsGetDcName(null, domain, IntPtr.Zero, null, nameFlag, out info) != 0)
                {
                    return domain;
                }
                try
                {
                    return ((DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(info, typeof(DOMAIN_CONTROLLER_INFO))).DomainName;
                }
                finally
                {
                    NetApiBufferFree(info);
                }
            }

            /// <summary>
            /// The NetBIOS name of a domain given by either name.
            /// </summary>
            public static string GetDomainName_Netbios(string domain)
            {
                return QueryDomainName(domain, DS_RETURN_FLAT_NAME);
            }

            /// <summary>
            /// The DNS name of a domain given by either name.
            /// </summary>
            public static string GetDomainName_Dns(string domain)
            {
                return QueryDomainName(domain, DS_RETURN_DNS_NAME);
            }
        }
    }

    internal static class HttpWebResponseExtensions
    {
        /// <summary>
        /// This machine's address on the route to the server that sent the response.
        /// </summary>
        public static IPAddress GetLocalIpAddress(this HttpWebResponse response)
        {
            IPAddress server = Dns.GetHostAddresses(response.ResponseUri.DnsSafeHost).First();
            using (Socket probe = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                // Connecting a datagram socket sends nothing; it only picks the route and so the
                // local address.
                probe.Connect(server, response.ResponseUri.Port);
                return ((IPEndPoint)probe.LocalEndPoint).Address;
            }
        }

        /// <summary>
        /// The TLS version of the connection the response came on, found on the SslStream that
        /// the framework keeps beneath the response; 0 when there is none.
        /// </summary>
        public static SecurityProtocolType GetConnectionProtocol(this HttpWebResponse response)
        {
            Queue<KeyValuePair<object, int>> pending = new Queue<KeyValuePair<object, int>>();
            HashSet<object> seen = new HashSet<object>();
            pending.Enqueue(new KeyValuePair<object, int>(response, 0));
            while (pending.Count > 0)
            {
                KeyValuePair<object, int> current = pending.Dequeue();
                if (current.Key is SslStream)
                {
                    return (SecurityProtocolType)((SslStream)current.Key).SslProtocol;
                }
                if (current.Value == 6 || !seen.Add(current.Key))
                {
                    continue;
                }
                for (Type type = current.Key.GetType(); type != null; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = field.FieldType.IsValueType || field.FieldType == typeof(string) ? null : field.GetValue(current.Key);
                        if (value != null)
                        {
                            pending.Enqueue(new KeyValuePair<object, int>(value, current.Value + 1));
                        }
                    }
                }
            }
            return 0;
        }
    }
}
