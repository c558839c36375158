using System.Collections.Generic;
using System.Text;
using DataVectorInterfaces;
using NServiceKit.Text;

namespace Pegasus.Common.Utilities
{
    /// <summary>
    /// The stored blobs: a blob is the UTF-8 bytes of the JSV text of its dictionary; a value that
    /// is not a string comes back as its JSV text.
    /// </summary>
    public static class SerializationExtension
    {
        public static byte[] SerializeToBytes(this Dictionary<string, object> dictionary)
        {
            return Encoding.UTF8.GetBytes(TypeSerializer.SerializeToString(dictionary));
        }

        public static byte[] SerializeDictionaryToBytes(this Dictionary<string, object> dictionary)
        {
            return dictionary.SerializeToBytes();
        }

        public static Dictionary<string, object> DeserializeDictionaryFromBytes(this byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return new Dictionary<string, object>();
            }
            return TypeSerializer.DeserializeFromString<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes))
                ?? new Dictionary<string, object>();
        }

        public static T DeserializeFromString<T>(this string text)
        {
            return TypeSerializer.DeserializeFromString<T>(text);
        }

        /// <summary>A stored vector string (see the DataVectorInterfaces stand-in); null for null or empty text.</summary>
        public static IDataVector DeserializeDVFromString(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            return new DataVector(TypeSerializer.DeserializeFromString<Dictionary<int, string>>(text));
        }
    }
}
