/*
 * Reads and writes messages as JSON through one shared option set. Serialize writes by the
 * message's runtime type, and Deserialize reads into the type the caller names. During a read,
 * System.Text.Json walks the target type and hands each property to the first converter whose
 * CanConvert accepts it. Contract-interface properties become their classes, and object-typed
 * properties become plain .NET values rather than JsonElement. FindContractClass finds the same
 * contract classes by simple name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pegasus.Common.MessagingInterfaces
{
    /// <summary>
    /// The JSON of the line protocol. A contract interface is read as its class (the name without
    /// the leading I, in the same namespace); an object value is read as plain text, number, bool,
    /// list or dictionary.
    /// </summary>
    public static class MessageJson
    {
        /// <summary>
        /// Each converter below claims a disjoint set of types: enums, contract interfaces, and
        /// exactly typeof(object). Because of this, the order of the list never decides which
        /// converter runs.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter(), new ContractInterfaceConverter(), new PlainObjectConverter() }
        };

        public static string Serialize(object message)
        {
            // Writing by GetType() rather than object keeps the properties of the concrete class.
            // A null message throws NullReferenceException here.
            return JsonSerializer.Serialize(message, message.GetType(), Options);
        }

        public static object Deserialize(string json, Type type)
        {
            return JsonSerializer.Deserialize(json, type, Options);
        }

        /// <summary>The contract class of that name, or null.</summary>
        public static Type FindContractClass(string className)
        {
            // Scans every type of this assembly on each call and returns the first one GetTypes
            // yields with that simple name. A class in any namespace below the contracts namespace
            // also matches.
            return typeof(MessageJson).Assembly.GetTypes().FirstOrDefault(t => t.Name == className && t.IsClass
                && !t.IsAbstract && t.Namespace != null && t.Namespace.StartsWith("Pegasus.Common.Contracts"));
        }

        private class ContractInterfaceConverter : JsonConverterFactory
        {
            public override bool CanConvert(Type typeToConvert)
            {
                // Interfaces outside the contracts namespace, or those with no class under the
                // derived name, are left to the serializer's default handling.
                return typeToConvert.IsInterface && ClassOf(typeToConvert) != null;
            }

            public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
            {
                return (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert));
            }

            /// <summary>
            /// Example: Pegasus.Common.Contracts.IReading maps to Pegasus.Common.Contracts.Reading.
            /// Substring(1) drops whatever the first character is, and Assembly.GetType gives null
            /// when no such class exists.
            /// </summary>
            private static Type ClassOf(Type contract)
            {
                return contract.Namespace != null && contract.Namespace.StartsWith("Pegasus.Common.Contracts")
                    ? contract.Assembly.GetType(contract.Namespace + "." + contract.Name.Substring(1))
                    : null;
            }

            private class Converter<T> : JsonConverter<T>
            {
                public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                {
                    // The class is not an interface, so this nested read does not re-enter the
                    // factory.
                    return (T)JsonSerializer.Deserialize(ref reader, ClassOf(typeof(T)), options);
                }

                public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
                {
                    // A null value is written as JSON null by the serializer without calling
                    // Write, so value is never null here.
                    JsonSerializer.Serialize(writer, value, value.GetType(), options);
                }
            }
        }

        private class PlainObjectConverter : JsonConverter<object>
        {
            public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // ParseValue consumes exactly one JSON value and advances the reader past it.
                // ToPlain copies everything out before the pooled document is disposed.
                using (var document = JsonDocument.ParseValue(ref reader))
                {
                    return ToPlain(document.RootElement);
                }
            }

            public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
            {
                JsonSerializer.Serialize(writer, value, value.GetType(), options);
            }

            private static object ToPlain(JsonElement element)
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.String:
                        return element.GetString();
                    case JsonValueKind.Number:
                        // Whole numbers within Int64 become long. Anything else becomes double: 42
                        // gives long 42, and 2.5 or 1e30 gives a double.
                        return element.TryGetInt64(out long integer) ? integer : (object)element.GetDouble();
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        return element.GetBoolean();
                    case JsonValueKind.Array:
                        return element.EnumerateArray().Select(ToPlain).ToList();
                    case JsonValueKind.Object:
                        // Keys keep their exact case. An object that repeats a property name
                        // throws ArgumentException from ToDictionary.
                        return element.EnumerateObject().ToDictionary(p => p.Name, p => ToPlain(p.Value));
                    default:
                        // Null and any other kind give null.
                        return null;
                }
            }
        }
    }
}
