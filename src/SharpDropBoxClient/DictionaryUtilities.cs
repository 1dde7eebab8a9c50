/*
 * Builds request parameters from dictionaries. Merge combines two parameter sets into a new
 * dictionary. ToJsonQueryString turns one set into a URL query string, passing each value through
 * SharpDropBoxClient.JsonSerializer and then percent-escaping it. The string overload converts its
 * values to objects and reuses the object version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SharpDropBoxClient
{
    internal static class DictionaryUtilities
    {
        /// <summary>
        /// Null inputs count as empty. Entries of second go in first, and keys from first only fill
        /// the gaps, so second wins on a conflict: first {a:1, b:2} with second {b:3} gives {b:3,
        /// a:1}. Neither input is changed.
        /// </summary>
        internal static IDictionary<string, object> Merge(this IDictionary<string, object> first,
                                                                         IDictionary<string, object> second)
        {
            first = first ?? new Dictionary<string, object>();
            second = second ?? new Dictionary<string, object>();
            var union = new Dictionary<string, object>();
            foreach (var kv in second)
                union.Add(kv.Key, kv.Value);
            foreach (var kv in first)
                if (!union.ContainsKey(kv.Key))
                    union.Add(kv.Key, kv.Value);
            return union;
        }

        internal static string ToJsonQueryString(this IDictionary<string, object> dictionary)
        {
            var sb = new StringBuilder();
            var first = true;
            foreach (var key in dictionary.Keys)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append("&");
                }

                // A null value emits the bare key with no "=", and an empty dictionary yields "".
                if (dictionary[key] != null)
                {
                    // One leading and one trailing double quote are removed so a serialized string
                    // goes out bare. Keys are appended as given, without escaping.
                    var s = SharpDropBoxClient.JsonSerializer.SerializeObject(dictionary[key]);
                    if (s.StartsWith("\"", StringComparison.Ordinal))
                        s = s.Substring(1, s.Length - 1);
                    if (s.EndsWith("\"", StringComparison.Ordinal))
                        s = s.Substring(0, s.Length - 1);
                    var v = Uri.EscapeDataString(s);
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0}={1}", key, v);
                }
                else
                {
                    sb.Append(key);
                }
            }
            return sb.ToString();
        }

        internal static string ToJsonQueryString(this IDictionary<string, string> dictionary)
        {
            return ToJsonQueryString(dictionary.ToDictionary(kv => kv.Key, kv => kv.Value as object));
        }
    }
}
