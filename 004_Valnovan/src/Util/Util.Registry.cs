using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace Valnovan
{
    internal static partial class Util
    {
        /// <summary>
        /// Opens a key given as HIVE\path. The hive is HKLM or HKCU, or its HKEY_... name, and
        /// may end in 64 or 32 to choose that registry view. Returns null when the key is missing
        /// and create is false. An opened key is read-only unless writable is set.
        /// </summary>
        public static RegistryKey OpenRegistryKey(string keyPath, bool create, bool writable = false)
        {
            int separator = keyPath.IndexOf('\\');
            string hiveName = (separator < 0 ? keyPath : keyPath.Substring(0, separator)).ToUpperInvariant();
            string subkeyPath = separator < 0 ? "" : keyPath.Substring(separator + 1);
            RegistryView view = RegistryView.Default;
            if (hiveName.EndsWith("64") || hiveName.EndsWith("32"))
            {
                view = hiveName.EndsWith("64") ? RegistryView.Registry64 : RegistryView.Registry32;
                hiveName = hiveName.Substring(0, hiveName.Length - 2);
            }
            RegistryHive hive;
            switch (hiveName)
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
                case "HKCU": case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUser; break;
                default: throw new ArgumentException(string.Format("Unknown registry hive in {0}", keyPath), "keyPath");
            }
            // The base key is left open: under Mono, closing it closes the keys opened from it.
            RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
            return create ? baseKey.CreateSubKey(subkeyPath) : baseKey.OpenSubKey(subkeyPath, writable);
        }

        /// <summary>
        /// Deletes the key and everything below it; a missing key is not an error.
        /// </summary>
        public static void DeleteRegistryKey(string keyPath)
        {
            int separator = keyPath.LastIndexOf('\\');
            using (RegistryKey parent = OpenRegistryKey(keyPath.Substring(0, separator), false, true))
            {
                if (parent != null)
                {
                    parent.DeleteSubKeyTree(keyPath.Substring(separator + 1), false);
                }
            }
        }

        /// <summary>
        /// Stores a boolean as a DWORD of 1 or 0.
        /// </summary>
        public static void SetBool(RegistryKey key, string valueName, bool value)
        {
            key.SetValue(valueName, value ? 1 : 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Reads a boolean stored as a number (non-zero is true) or as text ("true", "false" or a
        /// number). found is false, and the default is returned, when the value is missing or
        /// cannot be read as a boolean.
        /// </summary>
        public static bool SafeReadBoolean(RegistryKey key, string valueName, out bool found, bool defaultValue)
        {
            bool result = defaultValue;
            object stored = key == null ? null : key.GetValue(valueName);
            found = stored != null && DoNothrow(() =>
            {
                string text = stored as string;
                bool parsed;
                result = text == null ? Convert.ToInt64(stored) != 0 : bool.TryParse(text, out parsed) ? parsed : long.Parse(text) != 0;
            }) == null;
            return found ? result : defaultValue;
        }

        /// <summary>
        /// Names of the single flags of a flags enum, without the all and none values.
        /// </summary>
        private static IEnumerable<T> GetSingleFlags<T>(T anyValue, T noneValue) where T : struct
        {
            return Enum.GetValues(typeof(T)).Cast<T>().Where(flag => !flag.Equals(anyValue) && !flag.Equals(noneValue));
        }

        /// <summary>
        /// Stores a flags value as a subkey named valueName under the key, holding one boolean per
        /// flag. A plain value of the same name is removed, since it would be read first.
        /// </summary>
        public static void SaveFlagsEnumAsSeparateValues<T>(T value, string keyPath, string valueName, T anyValue, T noneValue) where T : struct
        {
            // The key is left open: under Mono, closing it would close the handle of a caller
            // that has the same key open.
            RegistryKey key = OpenRegistryKey(keyPath, true);
            using (RegistryKey flagsKey = key.CreateSubKey(valueName))
            {
                key.DeleteValue(valueName, false);
                foreach (T flag in GetSingleFlags(anyValue, noneValue))
                {
                    SetBool(flagsKey, flag.ToString(), ((Enum)(object)value).HasFlag((Enum)(object)flag));
                }
            }
        }

        /// <summary>
        /// Reads what SaveFlagsEnumAsSeparateValues stored. Flags whose values are missing keep
        /// their state in the default, which is returned whole when the subkey is missing.
        /// </summary>
        public static T ReadFlagsEnumFromSeparateValues<T>(RegistryKey key, string valueName, T anyValue, T noneValue, T defaultValue) where T : struct
        {
            ulong result = Convert.ToUInt64(defaultValue);
            using (RegistryKey flagsKey = key.OpenSubKey(valueName))
            {
                if (flagsKey == null)
                {
                    return defaultValue;
                }
                foreach (T flag in GetSingleFlags(anyValue, noneValue))
                {
                    ulong flagBits = Convert.ToUInt64(flag);
                    bool found;
                    bool set = SafeReadBoolean(flagsKey, flag.ToString(), out found, (result & flagBits) == flagBits);
                    result = set ? result | flagBits : result & ~flagBits;
                }
            }
            return (T)Enum.ToObject(typeof(T), result);
        }

        internal static partial class Serialization
        {
            /// <summary>
            /// The registry serializer: each field or property marked with one of the DataMember...
            /// attributes below is stored under its ValueName in the key.
            /// </summary>
            internal static class Registry
            {
                [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
                public abstract class DataMemberRegistryAttribute : Attribute
                {
                    public string ValueName { get; set; }
                }

                /// <summary>A DWORD of 1 or 0.</summary>
                public class DataMemberBoolAttribute : DataMemberRegistryAttribute { }

                /// <summary>A DWORD holding a number or an enum.</summary>
                public class DataMemberDwordAttribute : DataMemberRegistryAttribute { }

                public class DataMemberStringAttribute : DataMemberRegistryAttribute { }

                /// <summary>A string in the invariant "c" form of TimeSpan.</summary>
                public class DataMemberTimespanAttribute : DataMemberRegistryAttribute { }

                public class DataMemberUriAttribute : DataMemberRegistryAttribute { }

                /// <summary>
                /// The member's object stores itself through ICustomSerialization; ObjectType is the
                /// type made to read it back.
                /// </summary>
                public class DataMemberCustomAttribute : DataMemberRegistryAttribute
                {
                    public Type ObjectType { get; set; }
                }

                public interface ICustomSerialization
                {
                    Exception Serialize(RegistryKey targetKey, string targetKeyPathname, object defaultValue);
                    object Deserialize(RegistryKey sourceKey, string sourceKeyPathname, object defaultValue);
                }

                /// <summary>
                /// Marks a method (RegistryKey, string) that runs after an object is read.
                /// </summary>
                [AttributeUsage(AttributeTargets.Method)]
                public class OnDeserializedAttribute : Attribute { }

                /// <summary>
                /// An error handler for DeserializeObjectNoThrow that writes the failure to the log.
                /// </summary>
                public static readonly Action<Exception> loggerErrorHandler = failure => Logger.globalLogger.WriteException(failure);

                private class SerializedMember
                {
                    public MemberInfo member;
                    public DataMemberRegistryAttribute attribute;

                    public Type type
                    {
                        get { return member is PropertyInfo ? ((PropertyInfo)member).PropertyType : ((FieldInfo)member).FieldType; }
                    }

                    public object GetValue(object target)
                    {
                        return member is PropertyInfo ? ((PropertyInfo)member).GetValue(target) : ((FieldInfo)member).GetValue(target);
                    }

                    public void SetValue(object target, object value)
                    {
                        if (member is PropertyInfo)
                        {
                            ((PropertyInfo)member).SetValue(target, value);
                        }
                        else
                        {
                            ((FieldInfo)member).SetValue(target, value);
                        }
                    }
                }

                /// <summary>
                /// The marked members of the type and its bases. An overriding property hides the
                /// base one, so its ValueName is the one used.
                /// </summary>
                private static List<SerializedMember> GetSerializedMembers(Type type)
                {
                    List<SerializedMember> members = new List<SerializedMember>();
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    for (Type current = type; current != null; current = current.BaseType)
                    {
                        foreach (MemberInfo member in current.GetProperties(flags).Cast<MemberInfo>().Concat(current.GetFields(flags)))
                        {
                            DataMemberRegistryAttribute attribute = (DataMemberRegistryAttribute)member.GetCustomAttributes(typeof(DataMemberRegistryAttribute), false).FirstOrDefault();
                            if (attribute != null && !members.Any(known => known.member.Name == member.Name))
                            {
                                members.Add(new SerializedMember { member = member, attribute = attribute });
                            }
                        }
                    }
                    return members;
                }

                /// <summary>
                /// The registry value name of a member, found by its name in any case; the member
                /// name itself when the member is not stored in the registry.
                /// </summary>
                public static string GetSerializationValueName(object source, string memberName)
                {
                    SerializedMember found = GetSerializedMembers(source.GetType()).FirstOrDefault(known => known.member.Name.EqualsNoCase(memberName));
                    return found == null ? memberName : found.attribute.ValueName;
                }

                /// <summary>
                /// Writes the object's marked members to the key, creating it. With a defaults
                /// object, a member equal to its default is removed from the key instead.
                /// </summary>
                public static void SerializeObject<T>(T source, string keyPath, T defaults = null) where T : class
                {
                    using (RegistryKey key = OpenRegistryKey(keyPath, true))
                    {
                        foreach (SerializedMember member in GetSerializedMembers(source.GetType()))
                        {
                            object value = member.GetValue(source);
                            object defaultValue = defaults == null ? null : member.GetValue(defaults);
                            string name = member.attribute.ValueName;
                            if (member.attribute is DataMemberCustomAttribute)
                            {
                                Exception failure = ((ICustomSerialization)value).Serialize(key, keyPath, defaultValue);
                                if (failure != null)
                                {
                                    RethrowExceptionSameStackTrace(failure);
                                }
                            }
                            else if (value == null || (defaults != null && Equals(value, defaultValue)))
                            {
                                key.DeleteValue(name, false);
                            }
                            else if (member.attribute is DataMemberBoolAttribute)
                            {
                                SetBool(key, name, (bool)value);
                            }
                            else if (member.attribute is DataMemberDwordAttribute)
                            {
                                object number = value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())) : value;
                                key.SetValue(name, unchecked((int)Convert.ToInt64(number)), RegistryValueKind.DWord);
                            }
                            else if (member.attribute is DataMemberTimespanAttribute)
                            {
                                key.SetValue(name, ((TimeSpan)value).ToString("c"), RegistryValueKind.String);
                            }
                            else
                            {
                                key.SetValue(name, value.ToString(), RegistryValueKind.String);
                            }
                        }
                    }
                }

                /// <summary>
                /// Reads a new object from the key. Throws when the key is missing or a value
                /// cannot be read.
                /// </summary>
                public static T DeserializeObject<T>(string keyPath) where T : class, new()
                {
                    T target = new T();
                    FillObject(target, keyPath);
                    return target;
                }

                /// <summary>
                /// Reads the key into objectToFill, or into a new object, and hands it back in value
                /// even when reading fails. Values missing from the key leave their members as they
                /// were. Returns the failure, given to the handler too, or null.
                /// </summary>
                public static Exception DeserializeObjectNoThrow<T>(string keyPath, out T value, T objectToFill = null, Action<Exception> loggerErrorHandler = null) where T : class, new()
                {
                    T target = objectToFill ?? new T();
                    value = target;
                    Exception failure = DoNothrow(() => FillObject(target, keyPath));
                    if (failure != null && loggerErrorHandler != null)
                    {
                        loggerErrorHandler(failure);
                    }
                    return failure;
                }

                private static void FillObject(object target, string keyPath)
                {
                    using (RegistryKey key = OpenRegistryKey(keyPath, false))
                    {
                        if (key == null)
                        {
                            throw new ArgumentException(string.Format("Registry key {0} not found", keyPath), "keyPath");
                        }
                        foreach (SerializedMember member in GetSerializedMembers(target.GetType()))
                        {
                            string name = member.attribute.ValueName;
                            object stored = key.GetValue(name);
                            if (member.attribute is DataMemberCustomAttribute)
                            {
                                ICustomSerialization reader = (ICustomSerialization)Activator.CreateInstance(((DataMemberCustomAttribute)member.attribute).ObjectType);
                                member.SetValue(target, reader.Deserialize(key, keyPath, member.GetValue(target)));
                            }
                            else if (stored == null)
                            {
                                continue;
                            }
                            else if (member.attribute is DataMemberBoolAttribute)
                            {
                                bool found;
                                member.SetValue(target, SafeReadBoolean(key, name, out found, (bool)member.GetValue(target)));
                            }
                            else if (member.attribute is DataMemberDwordAttribute)
                            {
                                Type numberType = member.type.IsEnum ? Enum.GetUnderlyingType(member.type) : member.type;
                                int dword = Convert.ToInt32(stored);
                                bool unsigned = numberType == typeof(uint) || numberType == typeof(ulong) || numberType == typeof(ushort) || numberType == typeof(byte);
                                object number = Convert.ChangeType(unsigned ? (object)unchecked((uint)dword) : dword, numberType);
                                member.SetValue(target, member.type.IsEnum ? Enum.ToObject(member.type, number) : number);
                            }
                            else if (member.attribute is DataMemberTimespanAttribute)
                            {
                                member.SetValue(target, TimeSpan.Parse((string)stored, System.Globalization.CultureInfo.InvariantCulture));
                            }
                            else if (member.attribute is DataMemberUriAttribute)
                            {
                                member.SetValue(target, new Uri((string)stored));
                            }
                            else
                            {
                                member.SetValue(target, (string)stored);
                            }
                        }
                        foreach (MethodInfo method in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            .Where(method => method.IsDefined(typeof(OnDeserializedAttribute), false)))
                        {
                            method.Invoke(target, new object[] { key, keyPath });
                        }
                    }
                }
            }
        }
    }
}
