using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Pegasus.Common.Utilities
{
    /// <summary>
    /// The hash an electronic signature stores: SHA-256 over a canonical text of the record's content,
    /// its public properties taken by name (nested objects and collections included, byte arrays such
    /// as a measurement's blob as their bytes). Dictionary entries are taken by key and collection
    /// items by their text, as the stored bags (an experiment's measurements) come back in no fixed
    /// order; an object met again inside itself (a tag's experiments) is written as a marker.
    /// </summary>
    public static class SignatureHelper
    {
        public static byte[] ComputeHash(this object entity)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(Text(entity, new List<object>())));
        }

        private static string Text(object value, List<object> path)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string text:
                    return text.Length + ":" + text;
                case byte[] bytes:
                    return "0x" + Convert.ToHexString(bytes);
                case DateTime time:
                    return time.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is decimal || value is Guid)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (path.Any(p => ReferenceEquals(p, value)))
            {
                return "cycle";
            }
            path.Add(value);
            string result;
            if (value is IDictionary dictionary)
            {
                result = "{" + string.Join(",", dictionary.Keys.Cast<object>()
                    .Select(k => Text(k, path) + "=" + Text(dictionary[k], path)).OrderBy(e => e, StringComparer.Ordinal)) + "}";
            }
            else if (value is IEnumerable items)
            {
                result = "[" + string.Join(",", items.Cast<object>().Select(i => Text(i, path)).OrderBy(i => i, StringComparer.Ordinal)) + "]";
            }
            else
            {
                result = "(" + string.Join(";", type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0).OrderBy(p => p.Name, StringComparer.Ordinal)
                    .Select(p => p.Name + "=" + Text(p.GetValue(value), path))) + ")";
            }
            path.RemoveAt(path.Count - 1);
            return result;
        }
    }
}
