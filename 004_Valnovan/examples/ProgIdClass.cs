using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// What COM does for the example hosts. There is no COM here: the class is found by its ProgId
/// among the assembly's types, less those that cannot load (the WPF ones, under Mono).
/// </summary>
internal static class ProgIdClass
{
    public static Type Find(Assembly assembly, string progId)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException partlyLoaded)
        {
            types = partlyLoaded.Types.Where(type => type != null).ToArray();
        }
        return types.First(type => type.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
    }
}
