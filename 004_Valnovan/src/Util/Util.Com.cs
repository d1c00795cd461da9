using System;

namespace Valnovan
{
    internal static partial class Util
    {
        internal static class COM
        {
            /// <summary>
            /// Removes the class's CLSID key from the other registry view: the 32-bit one from a
            /// 64-bit process, and the reverse. The ProgId key is shared by both views and stays.
            /// A 32-bit system has no other view.
            /// </summary>
            public static void RemoveOtherComRegistrationVersions(Type comClass)
            {
                if (!Environment.Is64BitOperatingSystem)
                {
                    return;
                }
                string otherView = Environment.Is64BitProcess ? @"HKLM32\SOFTWARE\Classes\" : @"HKLM64\SOFTWARE\Classes\";
                DeleteRegistryKey(otherView + @"CLSID\" + comClass.GUID.ToString("B").ToUpperInvariant());
            }
        }
    }

    internal static class VersionExtensions
    {
        /// <summary>
        /// True when the version's major.minor is at most the other's.
        /// </summary>
        public static bool LessThanEquals_MajorMinor(this Version version, Version other)
        {
            return version.Major < other.Major || (version.Major == other.Major && version.Minor <= other.Minor);
        }
    }
}
