using System;
using System.Collections.Generic;

namespace Valnovan
{
    internal static partial class Util
    {
        /// <summary>
        /// Objects kept by path ("/" is the root, "/admin" a folder in it), each applying to its
        /// own path and, by its scope, to paths below it. Paths compare without regard to case.
        /// </summary>
        public class TreeMap<T> where T : class
        {
            public enum ApplicabilityScope
            {
                /// <summary>The object applies to its own path only.</summary>
                Always,
                /// <summary>Also to the paths directly inside its path.</summary>
                DirectChildren,
                /// <summary>Also to every path below its path.</summary>
                AllChildren
            }

            private readonly Dictionary<string, KeyValuePair<T, ApplicabilityScope>> objects = new Dictionary<string, KeyValuePair<T, ApplicabilityScope>>(StringComparer.OrdinalIgnoreCase);

            private static string Normalize(string path)
            {
                return "/" + path.Trim('/');
            }

            /// <summary>
            /// Keeps the object for the path, replacing any object the path had.
            /// </summary>
            public void AddObject(string path, T value, ApplicabilityScope scope)
            {
                this.objects[Normalize(path)] = new KeyValuePair<T, ApplicabilityScope>(value, scope);
            }

            /// <summary>
            /// The object that applies to the path from the deepest path at or above it, or null
            /// when none applies.
            /// </summary>
            public T FindClosestApplicableObject(string path)
            {
                string current = Normalize(path);
                for (int levelsUp = 0; ; levelsUp++)
                {
                    KeyValuePair<T, ApplicabilityScope> found;
                    if (this.objects.TryGetValue(current, out found) &&
                        (levelsUp == 0 || found.Value == ApplicabilityScope.AllChildren || (levelsUp == 1 && found.Value == ApplicabilityScope.DirectChildren)))
                    {
                        return found.Key;
                    }
                    if (current == "/")
                    {
                        return null;
                    }
                    int separator = current.LastIndexOf('/');
                    current = separator == 0 ? "/" : current.Substring(0, separator);
                }
            }
        }
    }
}
