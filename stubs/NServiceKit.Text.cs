// Stand-in for NServiceKit.Text (not served by the NuGet registry here): the calls the data engine
// makes, handed on to ServiceStack.Text, which writes the same JSV and JSON text.
using System.Collections.Generic;

namespace NServiceKit.Text
{
    public static class TypeSerializer
    {
        static TypeSerializer()
        {
            // NServiceKit reads back the type a value was written with (its __type), whatever the type
            ServiceStack.Text.JsConfig.AllowRuntimeType = type => true;
        }

        public static string SerializeToString<T>(T value)
        {
            return ServiceStack.Text.TypeSerializer.SerializeToString(value);
        }

        public static T DeserializeFromString<T>(string value)
        {
            return ServiceStack.Text.TypeSerializer.DeserializeFromString<T>(value);
        }
    }

    public static class TextExtensions
    {
        public static string SerializeToString<T>(this T value)
        {
            return ServiceStack.Text.JsonSerializer.SerializeToString(value);
        }
    }

    public static class ListExtensions
    {
        public static string Join<T>(this IEnumerable<T> values, string seperator)
        {
            return string.Join(seperator, values);
        }
    }
}
