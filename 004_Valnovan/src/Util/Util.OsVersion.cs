/*
 * Reads the product type and suite flags Windows keeps under
 * HKLM\SYSTEM\CurrentControlSet\Control\ProductOptions and turns their text forms into the
 * VER_NT_* and VER_SUITE_* numbers. GetOsVersion opens that key once and maps ProductType through
 * three string comparisons. It maps each ProductSuite entry through the case-insensitive
 * suiteNames table and ORs the flags into one mask.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Valnovan
{
    internal static partial class Util
    {
        /// <summary>
        /// The values are the Windows VER_NT_* numbers; GetOsVersion leaves 0, which no member
        /// names, when ProductType is missing or unrecognized.
        /// </summary>
        public enum WindowsProductType : byte
        {
            VER_NT_WORKSTATION = 1,
            VER_NT_DOMAIN_CONTROLLER = 2,
            VER_NT_SERVER = 3
        }

        /// <summary>
        /// Each member is a single bit, so several suites combine by OR into one mask.
        /// </summary>
        [Flags]
        public enum WindowsSuiteMask : ushort
        {
            VER_SUITE_SMALLBUSINESS = 0x0001,
            VER_SUITE_ENTERPRISE = 0x0002,
            VER_SUITE_BACKOFFICE = 0x0004,
            VER_SUITE_TERMINAL = 0x0010,
            VER_SUITE_EMBEDDEDNT = 0x0040,
            VER_SUITE_DATACENTER = 0x0080,
            VER_SUITE_PERSONAL = 0x0200,
            VER_SUITE_BLADE = 0x0400
        }

        /// <summary>
        /// The ProductSuite names Windows writes for each suite flag.
        /// </summary>
        private static readonly Dictionary<string, WindowsSuiteMask> suiteNames = new Dictionary<string, WindowsSuiteMask>(StringComparer.OrdinalIgnoreCase)
        {
            { "Small Business", WindowsSuiteMask.VER_SUITE_SMALLBUSINESS }, { "Enterprise", WindowsSuiteMask.VER_SUITE_ENTERPRISE },
            { "BackOffice", WindowsSuiteMask.VER_SUITE_BACKOFFICE }, { "Terminal Server", WindowsSuiteMask.VER_SUITE_TERMINAL },
            { "EmbeddedNT", WindowsSuiteMask.VER_SUITE_EMBEDDEDNT }, { "DataCenter", WindowsSuiteMask.VER_SUITE_DATACENTER },
            { "Personal", WindowsSuiteMask.VER_SUITE_PERSONAL }, { "Blade", WindowsSuiteMask.VER_SUITE_BLADE }
        };

        /// <summary>
        /// Only these two fields are filled, and a new instance has both at 0.
        /// </summary>
        public struct OSVERSIONINFOEX
        {
            public WindowsSuiteMask wSuiteMask;
            public WindowsProductType wProductType;
        }

        /// <summary>
        /// The running system's version, with the product type and suites that Windows keeps
        /// under its ProductOptions key (left 0 where that key is missing).
        /// </summary>
        public static OSVERSIONINFOEX GetOsVersion()
        {
            OSVERSIONINFOEX result = new OSVERSIONINFOEX();
            using (RegistryKey options = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
            {
                // When the key is missing, both fields stay 0.
                if (options != null)
                {
                    string productType = options.GetValue("ProductType") as string;
                    // Any other text, or a ProductType that is not a string, falls through to 0.
                    result.wProductType = "WinNT".EqualsNoCase(productType) ? WindowsProductType.VER_NT_WORKSTATION
                        : "LanmanNT".EqualsNoCase(productType) ? WindowsProductType.VER_NT_DOMAIN_CONTROLLER
                        : "ServerNT".EqualsNoCase(productType) ? WindowsProductType.VER_NT_SERVER : 0;
                    // A multi-string value comes back as string[]; a missing value or any other
                    // kind gives null and is treated as an empty list.
                    foreach (string suite in options.GetValue("ProductSuite") as string[] ?? new string[0])
                    {
                        WindowsSuiteMask flag;
                        // Unknown suite names add 0; for example, "Terminal Server" and
                        // "Enterprise" give 0x0010 | 0x0002 = 0x0012.
                        result.wSuiteMask |= suiteNames.TryGetValue(suite, out flag) ? flag : 0;
                    }
                }
            }
            return result;
        }
    }
}
