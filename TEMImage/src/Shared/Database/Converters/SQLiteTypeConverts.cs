/*
 * Converts values between .NET properties and SQLite storage, and maps .NET types to SQLite column
 * types and DbType values. ToSQLite turns enums into ints, DateTime into ISO 8601 text, arrays
 * into raw byte blobs, and List, Vector and Dictionary into JSON. FromSQLite reverses this: DBNull
 * becomes null, long becomes bool, int or enum, blobs become primitive arrays, and JSON becomes
 * the generic type; anything else goes through Convert.ChangeType. Every path unwraps Nullable<T>
 * first, and both directions share one JsonSerializerOptions instance.
 */
using System.Text.Json;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TEMImage.Shared.Database.Converters
{
    public static class SQLiteTypeConverts
    {
        /// <summary>
        /// Returns null for types with no branch, such as decimal, short or Guid. Arrays are caught
        /// before the byte[] check, which gives the same BLOB result anyway.
        /// </summary>
        public static string? ToSQLiteType(this Type type)
        {
            // Unwrap underlying type
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                type = underlying;
            }

            // Handle enums
            if (type.IsEnum)
            {
                return "INTEGER";
            }

            // Handle arrays
            if (type.IsArray)
            {
                return "BLOB";
            }

            // Primitive integer types
            if (type == typeof(int) || type == typeof(long))
            {
                return "INTEGER";
            }

            // Primitive string types
            if (type == typeof(string))
            {
                return "TEXT";
            }

            // Primitive DateTime types
            if (type == typeof(DateTime))
            {
                return "TEXT";
            }

            // Primitive bool types
            if (type == typeof(bool))
            {
                return "INTEGER";
            }

            // Primitive byte[] types
            if (type == typeof(byte[]))
            {
                return "BLOB";
            }

            // Primitive double/float types
            if (type == typeof(float) || type == typeof(double))
            {
                return "REAL";
            }

            // List<T> generic types
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return "TEXT";
            }

            // System.Numeric.Vector<T> generic types
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Numerics.Vector<>))
            {
                return "TEXT";
            }

                        // Dictionary generic types
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                return "TEXT";
            }

            return null;
        }

        /// <summary>
        /// Both int and long map to Int64, and DateTime maps to String to match its ISO text form.
        /// float, double and Dictionary have no branch and fall through to Object.
        /// </summary>
        public static System.Data.DbType ToDbType(Type type)
        {
            // Unwrap underlying type
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                type = underlying;
            }

            // Handle enums
            if (type.IsEnum)
            {
                return System.Data.DbType.Int32;
            }

            // Handle arrays
            if (type.IsArray)
            {
                return System.Data.DbType.Binary;
            }

            // Primitive integer types
            if (type == typeof(int) || type == typeof(long))
            {
                return System.Data.DbType.Int64;
            }

            // Primitive string types
            if (type == typeof(string))
            {
                return System.Data.DbType.String;
            }

            // Primitive DateTime types
            if (type == typeof(DateTime))
            {
                return System.Data.DbType.String;
            }

            // Primitive bool types
            if (type == typeof(bool))
            {
                return System.Data.DbType.Boolean;
            }

            // Primitive byte[] types
            if (type == typeof(byte[]))
            {
                return System.Data.DbType.Binary;
            }

            // List<T> generic types
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return System.Data.DbType.String;
            }

            // System.Numeric.Vector<T> generic types
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Numerics.Vector<>))
            {
                return System.Data.DbType.String;
            }

            return System.Data.DbType.Object; // Use Object for unknown types
        }

        /// <summary>
        /// Any failure in conversion or SetValue is rethrown as ArgumentException naming the
        /// property, with the original as the inner exception.
        /// </summary>
        public static void FromSQLite(object obj, PropertyInfo property, object? value)
        {
            try
            {
                property.SetValue(obj, FromSQLite(property.PropertyType, value));
            }
            catch (Exception e)
            {
                throw new ArgumentException("Failed to set property " + property.Name + " - Error: " + e.Message, e);
            }
        }

        /// <summary>
        /// DBNull is first turned into null. Null is then returned when ignoreNullability is set,
        /// the type is Nullable&lt;T&gt;, or the type is a reference type; a plain value type
        /// throws.
        /// </summary>
        public static object? FromSQLite(Type type, object? value, bool ignoreNullability = false)
        {
            var underlyingNullableType = Nullable.GetUnderlyingType(type);
            var underlyingType = underlyingNullableType ?? type;

            if (value != null && value is DBNull)
            {
                value = null;
            }

            if (value == null)
            {
                if (ignoreNullability || underlyingNullableType != null || !underlyingType.IsValueType)
                {
                    return null;
                }
                else
                {
                    throw new ArgumentException("Type " + underlyingType.Name + " is not nullable, but value was null");
                }
            }

            // Datetime
            if (underlyingType == typeof(DateTime) && value is string strDateTime)
            {
                if (DateTime.TryParse(strDateTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime date))
                {
                    return date;
                }

                throw new Exception("Type: " + underlyingType.Name + ", is not supported.");
            }

            // Bool
            if (underlyingType == typeof(bool) && value is long longBool)
            {
                return longBool != 0;
            }

            // Enum
            if (underlyingType.IsEnum && value is long lValue)
            {
                return Enum.ToObject(underlyingType, lValue);
            }

            // Int
            if (underlyingType == typeof(int) && value is long longValue)
            {
                return Convert.ToInt32(longValue);
            }

            // Array
            // Implementation for arrays
            if (underlyingType.IsArray)
            {
                // A value that already has the requested array type is returned as is.
                if (value.GetType() == type)
                {
                    return value;
                }

                if (value is not byte[] bytes)
                {
                    throw new InvalidOperationException($"Cannot convert from {value.GetType().Name} to byte[]");
                }

                var elementType = type.GetElementType()!;

                // An enum element type is replaced by its underlying integer type, so an int-based
                // enum array is decoded as int[].
                if (elementType!.IsEnum)
                {
                    elementType = elementType.GetEnumUnderlyingType();
                }

                // MemoryMarshal.Cast reinterprets the bytes in machine byte order, reversing the
                // Buffer.BlockCopy in ToSQLite. Trailing bytes that don't fill a whole element are
                // dropped, e.g. 13 bytes give 3 floats.
                return elementType switch
                {
                    Type t when t == typeof(float) => MemoryMarshal.Cast<byte, float>(bytes).ToArray(),
                    Type t when t == typeof(int) => MemoryMarshal.Cast<byte, int>(bytes).ToArray(),
                    Type t when t == typeof(double) => MemoryMarshal.Cast<byte, double>(bytes).ToArray(),
                    Type t when t == typeof(short) => MemoryMarshal.Cast<byte, short>(bytes).ToArray(),
                    Type t when t == typeof(long) => MemoryMarshal.Cast<byte, long>(bytes).ToArray(),
                    Type t when t == typeof(byte) => bytes,
                    _ => throw new NotSupportedException($"Unsupported numeric type {elementType}")
                };
            }

            // Generics
            if (underlyingType.IsGenericType
            && value is string strJson
            )
            {
                var genericTypeDef = underlyingType.GetGenericTypeDefinition();

                if (genericTypeDef == typeof(System.Numerics.Vector<>))
                {
                    // The JSON is read as T[] and passed to the Vector<T>(T[]) constructor, which
                    // needs at least Vector<T>.Count elements.
                    var elements = JsonSerializer.Deserialize(strJson, underlyingType.GetGenericArguments()[0].MakeArrayType(), Options);
                    return Activator.CreateInstance(underlyingType, new object?[] { elements });
                }

                if (genericTypeDef == typeof(List<>)
                || genericTypeDef == typeof(Dictionary<,>)
                )
                {
                    return JsonSerializer.Deserialize(strJson, underlyingType, Options);
                }

                throw new Exception("Unsupported generic type: " + genericTypeDef.Name);
            }

            // Remaining cases rely on IConvertible, e.g. a long into long or a double into float;
            // other value types raise InvalidCastException.
            return Convert.ChangeType(value, underlyingType);
        }

        /// <summary>
        /// Unlike the PropertyInfo overload, conversion errors are not wrapped here.
        /// </summary>
        public static void FromSQLite(object obj, FieldInfo field, object? value)
        {
            field.SetValue(obj, FromSQLite(field.FieldType, value));
        }

        public static object? ToSQLite(object obj, FieldInfo field)
        {
            return ToSQLite(field.FieldType, field.GetValue(obj));
        }

        public static object? ToSQLite(object obj, PropertyInfo prop)
        {
            return ToSQLite(prop.PropertyType, prop.GetValue(obj));
        }

        private static JsonSerializerOptions Options = new JsonSerializerOptions
        {
            Converters = { new JsonNumberEnumConverter() }
        };

        /// <summary>
        /// Copies all Vector&lt;T&gt;.Count lanes. That count depends on the hardware, so the JSON
        /// array length depends on the machine that wrote it.
        /// </summary>
        private static T[] VectorToArray<T>(System.Numerics.Vector<T> vector) where T : struct
        {
            var elements = new T[System.Numerics.Vector<T>.Count];
            vector.CopyTo(elements);
            return elements;
        }

        public static object? ToSQLite(Type type, object? value)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            type = underlying ?? type;

            // Null for a non-nullable value type throws; null for a reference or Nullable<T> type
            // is returned as null.
            if (underlying == null && type.IsValueType && value == null)
            {
                throw new ArgumentException("Cannot convert null to non nullable type");
            }

            if (value == null)
            {
                return value;
            }

            if (type.IsEnum)
            {
                // Enums are stored as int; an enum value beyond the int range throws
                // OverflowException.
                return Convert.ToInt32(value);
            }

            if (type == typeof(DateTime) && value is DateTime dateTime)
            {
                // The "o" format keeps the Kind, so a UTC value ends in Z and FromSQLite reads it
                // back as UTC.
                return dateTime.ToString("o"); // ISO 8601 format
            }

            if (type.IsArray)
            {
                System.Array? arr = value as System.Array;
                if (arr is not System.Array)
                {
                    throw new InvalidOperationException("Value is not an array, but type was.");
                }

                // Buffer.ByteLength accepts only arrays of primitive types and throws for others.
                // Example: an int[] of 2 elements gives an 8-byte blob.
                var byteLen = Buffer.ByteLength(arr);
                var buffer = new byte[byteLen];
                Buffer.BlockCopy(arr, 0, buffer, 0, byteLen);

                return buffer;
            }

            if (type.IsGenericType)
            {
                var genericTypeDef = type.GetGenericTypeDefinition();

                if (genericTypeDef == typeof(List<>)
                || genericTypeDef == typeof(System.Numerics.Vector<>)
                )
                {
                    var genericArgs = type.GetGenericArguments();

                    if (genericArgs.Length != 1)
                    {
                        throw new Exception("Unsupported number of generic arguments " + genericArgs.Length + " for type: " + genericTypeDef.Name);
                    }

                    // T is known only at runtime, so VectorToArray is invoked through reflection
                    // to turn the vector into T[] before it is serialized as a JSON array.
                    if (genericTypeDef == typeof(System.Numerics.Vector<>))
                    {
                        value = typeof(SQLiteTypeConverts).GetMethod(nameof(VectorToArray), BindingFlags.NonPublic | BindingFlags.Static)!
                            .MakeGenericMethod(genericArgs[0]).Invoke(null, new[] { value });
                    }

                    return JsonSerializer.Serialize(value, Options);
                }

                if (genericTypeDef == typeof(Dictionary<,>))
                {
                    var genericArgs = type.GetGenericArguments();

                    if (genericArgs.Length != 2)
                    {
                        throw new Exception("Unsupported number of generic arguments " + genericArgs.Length + " for type: " + genericTypeDef.Name);
                    }

                    return JsonSerializer.Serialize(value, Options);
                }

                throw new Exception("Unsupported generic type: " + genericTypeDef.Name);
            }

            // Anything else, such as string, int, long, bool or double, is returned unchanged for
            // the data provider to bind.
            return value;
        }
    }
}
