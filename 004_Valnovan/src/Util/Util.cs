using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization.Formatters.Binary;

namespace Valnovan
{
    /// <summary>
    /// Helpers shared by the Valnovan parts. Each nested class groups one area; the parts compile
    /// only the files of this class that they use.
    /// </summary>
    internal static partial class Util
    {
        /// <summary>
        /// Stands for "no outcome yet" until a real result or failure replaces it.
        /// </summary>
        public static readonly Exception NotYetInitialized = new InvalidOperationException("Not yet initialized");

        /// <summary>
        /// Runs the action and returns the exception it threw, or null when it completed.
        /// </summary>
        public static Exception DoNothrow(Action action)
        {
            try
            {
                action();
                return null;
            }
            catch (Exception failure)
            {
                return failure;
            }
        }

        /// <summary>
        /// Throws the exception again, keeping the stack trace it was first thrown with.
        /// </summary>
        public static void RethrowExceptionSameStackTrace(Exception failure)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// A deep copy of the exception made through its serialization, or the exception itself
        /// when it cannot be serialized.
        /// </summary>
        public static Exception CloneException(Exception source)
        {
            Exception clone = source;
            DoNothrow(() =>
            {
                using (MemoryStream buffer = new MemoryStream())
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(buffer, source);
                    buffer.Position = 0;
                    clone = (Exception)formatter.Deserialize(buffer);
                }
            });
            return clone;
        }

        public static bool ContainsNocase(string text, string value)
        {
            return text != null && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static readonly DateTime UnixEpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 UTC, as the service sends them, in UTC.
        /// </summary>
        public static DateTime ValnovanUnixTimeToUtcDateTime(long unixTime)
        {
            return UnixEpochUtc.AddSeconds(unixTime);
        }

        public static DateTime ValnovanUnixTimeToLocalDateTime(long unixTime)
        {
            return ValnovanUnixTimeToUtcDateTime(unixTime).ToLocalTime();
        }

        /// <summary>
        /// The names of the flags set in a flags value joined by '|', or its number when no named
        /// flag is set.
        /// </summary>
        public static string GetFlagsDescription(Enum flags)
        {
            ulong value = Convert.ToUInt64(flags);
            string[] names = Enum.GetValues(flags.GetType()).Cast<Enum>()
                .Where(flag => Convert.ToUInt64(flag) != 0 && (value & Convert.ToUInt64(flag)) == Convert.ToUInt64(flag))
                .Select(flag => flag.ToString()).Distinct().ToArray();
            return names.Length > 0 ? string.Join("|", names) : value.ToString();
        }

        /// <summary>
        /// An object that can be frozen: once readOnly is set, its setters throw.
        /// </summary>
        public interface IReadOnly
        {
            bool readOnly { get; set; }
        }

        public class ReadOnlyBase : IReadOnly
        {
            protected bool property_readOnly;

            public bool readOnly
            {
                get { return this.property_readOnly; }
                set { this.property_readOnly = value; }
            }

            protected void SetOrThrowIfReadOnly<T>(ref T field, T value)
            {
                if (this.property_readOnly)
                {
                    throw new InvalidOperationException("The object is read-only");
                }
                field = value;
            }
        }
    }

    internal static class StringExtensions
    {
        public static bool EqualsNoCase(this string text, string other)
        {
            return string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool StaticEqualsNoCase(string text, string other)
        {
            return text.EqualsNoCase(other);
        }
    }
}
