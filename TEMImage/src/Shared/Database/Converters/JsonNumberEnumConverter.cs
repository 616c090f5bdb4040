/*
 * Serializes enums, nullable enums and lists of either as their Int32 numbers with
 * System.Text.Json, while still accepting member names when reading. CanConvert decides which
 * types the factory claims. CreateConverter then picks one of four private converters by checking,
 * in order, for a plain enum, a Nullable enum, and then the first generic argument of a collection
 * type. Each converter reads a number or a string but always writes a number, and only the
 * nullable variants accept or emit JSON null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TEMImage.Shared.Database.Converters;

public class JsonNumberEnumConverter : JsonConverterFactory
{
    /// <summary>
    /// Claims a type when it is an enum, a Nullable of an enum, or a List&lt;&gt; or
    /// IEnumerable&lt;&gt; whose single argument is one of those; for example List&lt;E?&gt; is
    /// accepted, but E[] is not, because arrays are not generic types.
    /// </summary>
    public override bool CanConvert(Type typeToConvert)
    {
        return typeToConvert.IsEnum ||
               Nullable.GetUnderlyingType(typeToConvert)?.IsEnum == true ||
               (typeToConvert.IsGenericType &&
                (typeToConvert.GetGenericTypeDefinition() == typeof(List<>) ||
                 typeToConvert.GetGenericTypeDefinition() == typeof(IEnumerable<>)) &&
                (typeToConvert.GetGenericArguments()[0].IsEnum ||
                 Nullable.GetUnderlyingType(typeToConvert.GetGenericArguments()[0])?.IsEnum == true));
    }

    public override JsonConverter CreateConverter(
        Type typeToConvert, JsonSerializerOptions options)
    {
        // Handle nullable enums
        var underlyingType = Nullable.GetUnderlyingType(typeToConvert);

        if (typeToConvert.IsEnum)
        {
            // Create converter for non-nullable enum
            var converterType = typeof(EnumConverter<>).MakeGenericType(typeToConvert);
            return (JsonConverter)Activator.CreateInstance(converterType)!;
        }
        else if (underlyingType != null && underlyingType.IsEnum)
        {
            // Create converter for nullable enum
            var converterType = typeof(NullableEnumConverter<>).MakeGenericType(underlyingType);
            return (JsonConverter)Activator.CreateInstance(converterType)!;
        }
        else if (typeToConvert.IsGenericType)
        {
            // Only the first generic argument is examined, so this relies on CanConvert having
            // screened the type; any generic type whose first argument is an enum would otherwise
            // reach the collection converters here.
            var genericArg = typeToConvert.GetGenericArguments()[0];
            var genericArgUnderlyingType = Nullable.GetUnderlyingType(genericArg);

            if (genericArg.IsEnum)
            {
                // Both List<E> and IEnumerable<E> get a converter whose Read and Write work on a
                // List<E>.
                var converterType = typeof(EnumCollectionConverter<>).MakeGenericType(genericArg);
                return (JsonConverter)Activator.CreateInstance(converterType)!;
            }
            else if (genericArgUnderlyingType != null && genericArgUnderlyingType.IsEnum)
            {
                var converterType =
                    typeof(NullableEnumCollectionConverter<>).MakeGenericType(genericArgUnderlyingType);
                return (JsonConverter)Activator.CreateInstance(converterType)!;
            }
        }

        // Reached for a non-enum, non-generic type, or for a generic type whose first argument is
        // not an enum or nullable enum.
        throw new JsonException($"Unsupported type for JsonNumberEnumConverter: {typeToConvert}");
    }

    /// <summary>
    /// Handles a non-nullable enum E by reading numbers and names but always writing the number, so
    /// a value read from "Red" is written back as its integer.
    /// </summary>
    private class EnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // GetInt32 requires the JSON number to fit in an Int32, and Enum.ToObject does not
            // check for a defined member, so 42 becomes (T)42 even when no member has that value.
            if (reader.TokenType == JsonTokenType.Number)
            {
                return (T)Enum.ToObject(typeof(T), reader.GetInt32());
            }
            else if (reader.TokenType == JsonTokenType.String)
            {
                var stringValue = reader.GetString();
                // Enum.TryParse<T> here is case-sensitive and also accepts numeric text, so "Red"
                // and "2" succeed while "red" throws.
                if (!Enum.TryParse<T>(stringValue, out var result))
                {
                    throw new JsonException($"Unable to convert \"{stringValue}\" to enum {typeof(T)}");
                }

                return result;
            }

            // Null, boolean, object and array tokens all end here; a JSON null is accepted only by
            // the nullable converters.
            throw new JsonException($"Unexpected token type {reader.TokenType} when parsing enum");
        }

        /// <summary>
        /// Convert.ToInt32 converts the enum's underlying value, so the output is the same integer
        /// that Read accepts as a number.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            // Write the enum as its numeric value
            writer.WriteNumberValue(Convert.ToInt32(value));
        }
    }

    /// <summary>
    /// Follows the EnumConverter&lt;T&gt; reading rules, except that a null token gives a null
    /// value and a null value is written as JSON null.
    /// </summary>
    private class NullableEnumConverter<T> : JsonConverter<T?> where T : struct, Enum
    {
        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }
            else if (reader.TokenType == JsonTokenType.Number)
            {
                return (T)Enum.ToObject(typeof(T), reader.GetInt32());
            }
            else if (reader.TokenType == JsonTokenType.String)
            {
                var stringValue = reader.GetString();
                if (!Enum.TryParse<T>(stringValue, out var result))
                {
                    throw new JsonException($"Unable to convert \"{stringValue}\" to enum {typeof(T)}");
                }

                return result;
            }

            throw new JsonException($"Unexpected token type {reader.TokenType} when parsing nullable enum");
        }

        public override void Write(Utf8JsonWriter writer, T? value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteNumberValue(Convert.ToInt32(value.Value));
        }
    }

    /// <summary>
    /// Reads and writes List&lt;E&gt; as a JSON array; each element follows the
    /// EnumConverter&lt;T&gt; rules, and a null element throws.
    /// </summary>
    private class EnumCollectionConverter<T> : JsonConverter<List<T>> where T : struct, Enum
    {
        public override List<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // The reader must be on the array's opening token, so a JSON null or a scalar in place
            // of the whole list throws.
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected start of array but got {reader.TokenType}");
            }

            var list = new List<T>();

            // Each Read moves to the next element. Returning on EndArray leaves the reader on the
            // closing token. For example, [1, "Two"] yields (E)1 followed by the member parsed
            // from "Two". A nested array or object throws below.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    return list;
                }

                if (reader.TokenType == JsonTokenType.Number)
                {
                    list.Add((T)Enum.ToObject(typeof(T), reader.GetInt32()));
                }
                else if (reader.TokenType == JsonTokenType.String)
                {
                    var stringValue = reader.GetString();
                    if (Enum.TryParse<T>(stringValue, out var enumValue))
                    {
                        list.Add(enumValue);
                    }
                    else
                    {
                        throw new JsonException($"Unable to convert \"{stringValue}\" to enum {typeof(T)}");
                    }
                }
                else
                {
                    throw new JsonException($"Unexpected token type {reader.TokenType} in array");
                }
            }

            // Reached only if the reader runs out of tokens before the closing EndArray.
            throw new JsonException("JSON array not properly terminated");
        }

        /// <summary>
        /// Writes every item as its Int32 value, so a list that was read from names is written back
        /// as numbers.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, List<T> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();

            foreach (var item in value)
            {
                writer.WriteNumberValue(Convert.ToInt32(item));
            }

            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Works like EnumCollectionConverter&lt;T&gt; but for List&lt;E?&gt;: null tokens become null
    /// items and null items are written as JSON null, so [1, null, "Two"] is written back as [1,
    /// null, n], where n is the value of Two.
    /// </summary>
    private class NullableEnumCollectionConverter<T> : JsonConverter<List<T?>> where T : struct, Enum
    {
        public override List<T?> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected start of array but got {reader.TokenType}");
            }

            var list = new List<T?>();

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    return list;
                }

                if (reader.TokenType == JsonTokenType.Null)
                {
                    list.Add(null);
                }
                else if (reader.TokenType == JsonTokenType.Number)
                {
                    list.Add((T)Enum.ToObject(typeof(T), reader.GetInt32()));
                }
                else if (reader.TokenType == JsonTokenType.String)
                {
                    var stringValue = reader.GetString();
                    if (Enum.TryParse<T>(stringValue, out var enumValue))
                    {
                        list.Add(enumValue);
                    }
                    else
                    {
                        throw new JsonException($"Unable to convert \"{stringValue}\" to enum {typeof(T)}");
                    }
                }
                else
                {
                    throw new JsonException($"Unexpected token type {reader.TokenType} in array");
                }
            }

            throw new JsonException("JSON array not properly terminated");
        }

        public override void Write(Utf8JsonWriter writer, List<T?> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();

            foreach (var item in value)
            {
                if (item == null)
                {
                    writer.WriteNullValue();
                }
                else
                {
                    writer.WriteNumberValue(Convert.ToInt32(item.Value));
                }
            }

            writer.WriteEndArray();
        }
    }
}
