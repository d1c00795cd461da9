using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace Valnovan
{
    internal static partial class Util
    {
        /// <summary>
        /// The object as DataContractSerializer XML; returns the failure, or null.
        /// </summary>
        public static Exception SafeDataContractSerializerSerialize<T>(T source, out string serialized)
        {
            string text = null;
            Exception failure = DoNothrow(() =>
            {
                using (StringWriter writer = new StringWriter())
                using (XmlWriter xml = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true }))
                {
                    new DataContractSerializer(typeof(T)).WriteObject(xml, source);
                    xml.Flush();
                    text = writer.ToString();
                }
            });
            serialized = text;
            return failure;
        }

        /// <summary>
        /// Reads what SafeDataContractSerializerSerialize wrote; returns the failure, or null.
        /// </summary>
        public static Exception SafeDataContractSerializerDeserialize<T>(string serialized, out T value)
        {
            T result = default(T);
            Exception failure = DoNothrow(() =>
            {
                using (XmlReader xml = XmlReader.Create(new StringReader(serialized)))
                {
                    result = (T)new DataContractSerializer(typeof(T)).ReadObject(xml);
                }
            });
            value = result;
            return failure;
        }

        internal static partial class Serialization
        {
            /// <summary>
            /// Maps enum members to the strings of the service's JSON through their EnumMember
            /// values; a member without one is written by its name.
            /// </summary>
            internal static class JsonEnumSerializer
            {
                private static string GetJsonName(FieldInfo member)
                {
                    EnumMemberAttribute attribute = (EnumMemberAttribute)member.GetCustomAttributes(typeof(EnumMemberAttribute), false).FirstOrDefault();
                    return attribute != null && attribute.Value != null ? attribute.Value : member.Name;
                }

                public static string GetStringForEnum<T>(T value) where T : struct
                {
                    return GetJsonName(typeof(T).GetField(value.ToString()));
                }

                /// <summary>
                /// The member whose string is the given one, in any case, or unrecognized.
                /// </summary>
                public static T GetEnumFromString<T>(string text, T unrecognized) where T : struct
                {
                    FieldInfo found = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(member => GetJsonName(member).EqualsNoCase(text));
                    return found == null ? unrecognized : (T)found.GetValue(null);
                }
            }

            public static bool HasKeyword(string[] keywords, string keyword)
            {
                return keywords != null && keywords.Any(known => known.EqualsNoCase(keyword));
            }

            /// <summary>
            /// The keywords with the keyword added or removed.
            /// </summary>
            public static string[] SetKeyword(string[] keywords, string keyword, bool present)
            {
                string[] others = (keywords ?? new string[0]).Where(known => !known.EqualsNoCase(keyword)).ToArray();
                return present ? others.Concat(new[] { keyword }).ToArray() : others;
            }
        }
    }
}
