/*
 * Builds an object of a given type from the row a SQLiteDataReader is currently on, matching
 * columns to public properties by name and converting values through
 * SQLiteTypeConverts.FromSQLite. Anonymous types are filled through their constructor; other types
 * are filled through a parameterless constructor and property setters.
 */
using System.Data.SQLite;
using System.Reflection;
using System.Runtime.CompilerServices;
using TEMImage.Shared.Database.Converters;

namespace TEMImage.Shared.Database.LINQ;

internal static class SQLiteRowProjector
{
    public static T Project<T>(SQLiteDataReader reader)
    {
        return (T)Project(reader, typeof(T));
    }

    public static object Project(SQLiteDataReader reader, Type type)
    {
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

        if (IsAnonymousType(type))
        {
            // The first constructor is used, and each parameter finds its property and column by
            // sharing its name; a database null becomes a null argument.
            var constructor = type.GetConstructors()[0];
            var parameters = constructor.GetParameters();

            var args = new object?[parameters.Length];

            for (var i = 0; i < parameters.Length; i++)
            {
                var prop = properties.First(p => p.Name == parameters[i].Name);
                var col = reader.GetOrdinal(prop.Name);
                // Anonymous members get the reader value converted to the member type, as stored
                // properties are below.
                args[i] = reader.IsDBNull(col) ? null : SQLiteTypeConverts.FromSQLite(parameters[i].ParameterType, reader.GetValue(col));
            }

            return constructor.Invoke(args);
        }

        // Requires a public parameterless constructor. Every public instance property needs a
        // column with the same name, and null columns leave the property at its default value.
        var obj = Activator.CreateInstance(type)!;

        foreach (var prop in properties)
        {
            var col = reader.GetOrdinal(prop.Name);
            if (!reader.IsDBNull(col))
            {
                SQLiteTypeConverts.FromSQLite(obj, prop, reader.GetValue(col));
            }
        }

        return obj;
    }

    private static bool IsAnonymousType(Type type)
    {
        // Recognizes compiler-made anonymous types by the compiler-generated attribute, their
        // generic shape, and the "<>" or "VB$" name prefix.
        return Attribute.IsDefined(type,
                   typeof(CompilerGeneratedAttribute), false)
               && type.IsGenericType
               && type.Name.Contains("AnonymousType")
               && (type.Name.StartsWith("<>", StringComparison.OrdinalIgnoreCase) ||
                   type.Name.StartsWith("VB$", StringComparison.OrdinalIgnoreCase))
               && (type.Attributes & TypeAttributes.AnsiClass) == 0;
    }
}
