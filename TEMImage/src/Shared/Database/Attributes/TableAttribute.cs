/*
 * Marks a class as a table and resolves its SQL table name and an optional table-level UNIQUE
 * constraint. GetTableName<T> throws when the attribute is absent, while TableName falls back to
 * the plain type name for any type. Unique property names are turned into column names through
 * ColumnName.
 */
using System.Reflection;

namespace TEMImage.Shared.Database.Attributes
{
    /// <summary>
    /// Inherited is false, so a class derived from a table class is not itself treated as a table
    /// by these lookups.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TableAttribute : Attribute
    {
        public string? Name { get; init; }
        /// <summary>
        /// Holds C# property names, not column names; an empty array means no constraint.
        /// </summary>
        public string[] Unique { get; init; } = [];
    }

    public static class TableNameExtensions
    {
        public static string GetTableName<T>()
        {
            Type type = typeof(T);

            if (type.GetCustomAttribute<TableAttribute>() is not TableAttribute attr)
            {
                throw new ColumnAttributesException(type.Name + " is not a table");
            }

            return attr.Name ?? type.Name;
        }
    }

    public static class TypeInfoTableExtensions
    {
        public static string TableName(this Type type)
        {
            if (type.GetCustomAttribute<TableAttribute>() is not TableAttribute attr)
                return type.Name;

            return attr.Name ?? type.Name;
        }

        public static string? GetUniqueConstraint(this Type type)
        {
            if (type.GetCustomAttribute<TableAttribute>() is not TableAttribute attr)
                return null;

            // An empty Unique list yields null, so no constraint clause is emitted.
            if (attr.Unique.Count() == 0)
                return null;

            List<string> columnNames = [];

            foreach (string prop in attr.Unique)
            {
                var property = type.GetProperty(prop);

                if (property == null)
                    throw new ColumnAttributesException(prop + " not a property of " + type.Name);

                columnNames.Add(property.ColumnName());
            }

            // Names are joined with a bare comma, e.g. properties A and B, where B is named b_col,
            // give "UNIQUE(A,b_col)". An unknown property name throws before this point.
            return "UNIQUE(" + string.Join(',', columnNames) + ")";
        }

        public static bool IsTableType(this Type type)
        {
            if (type.GetCustomAttribute<TableAttribute>() is not TableAttribute attr)
                return false;

            return true;
        }
    }
}
