/*
 * Marks a property as a read-only column whose value is a SQL COALESCE over two to four column
 * names plus an optional fallback, and builds that select expression. Matching extension sets
 * exist for MemberInfo and for PropertyInfo; a PropertyInfo argument binds to the more specific
 * PropertyInfo overloads. The resulting text ends with the property's own column name as its
 * alias, so query results still map back to the property.
 */
using System.Reflection;

namespace TEMImage.Shared.Database.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CoalesceAttribute : Attribute
    {
        /// <summary>
        /// Column1 and Column2 must be set at construction; Column3 and Column4 are appended after
        /// them only when non-null, keeping this order.
        /// </summary>
        public required string Column1 { get; init; }
        public required string Column2 { get; init; }
        public string? Column3 { get; init; }
        public string? Column4 { get; init; }
        /// <summary>
        /// When set, it is converted through SQLiteTypeConverts.ToSQLite and added as the last
        /// COALESCE argument; null means no fallback argument.
        /// </summary>
        public object? Fallback { get; init; }
    }

    public static class MemberInfoCoalesceExtensions
    {
        /// <summary>
        /// True exactly when a CoalesceAttribute is present on the member.
        /// </summary>
        public static bool IsCoaleced(this MemberInfo member)
        {
            if (member.GetCustomAttribute<CoalesceAttribute>() == null)
                return false;

            return true;
        }

        public static string GetCoalesceCommand(this MemberInfo member)
        {
            if (member.GetCustomAttribute<CoalesceAttribute>() is CoalesceAttribute coalesceAttr)
            {
                List<string> columns = [coalesceAttr.Column1, coalesceAttr.Column2];

                if (coalesceAttr.Column3 != null)
                    columns.Add(coalesceAttr.Column3);

                if (coalesceAttr.Column4 != null)
                    columns.Add(coalesceAttr.Column4);

                if (coalesceAttr.Fallback != null)
                    columns.Add($"{Converters.SQLiteTypeConverts.ToSQLite(member.DeclaringType!, coalesceAttr.Fallback)}");

                // ColumnName is called with ignoreCoalesce true so it returns only the plain name;
                // otherwise ColumnName would call back into this method without end. Example:
                // Column1 "A", Column2 "B", no fallback, column named "C" gives "COALESCE(A, B)
                // C".
                return "COALESCE(" + string.Join(", ", columns) + ") " + member.ColumnName(true);
            }

            // Reached only when the member has no CoalesceAttribute, so callers check IsCoaleced
            // first.
            throw new ArgumentNullException(nameof(coalesceAttr));
        }
    }

    public static class PropertyInfoCoalesceExtensions
    {
        /// <summary>
        /// A property is left out of the table definition only when it is coalesced, since its
        /// value is computed from other columns.
        /// </summary>
        public static bool IgnoreForTable(this PropertyInfo property)
        {
            return property.IsCoaleced();
        }

        public static bool IsCoaleced(this PropertyInfo property)
        {
            if (property.GetCustomAttribute<CoalesceAttribute>() == null)
                return false;

            return true;
        }

        public static string GetCoalesceCommand(this PropertyInfo property)
        {
            if (property.GetCustomAttribute<CoalesceAttribute>() is CoalesceAttribute coalesceAttr)
            {
                List<string> columns = [coalesceAttr.Column1, coalesceAttr.Column2];

                if (coalesceAttr.Column3 != null)
                    columns.Add(coalesceAttr.Column3);

                if (coalesceAttr.Column4 != null)
                    columns.Add(coalesceAttr.Column4);

                if (coalesceAttr.Fallback != null)
                    columns.Add($"{Converters.SQLiteTypeConverts.ToSQLite(coalesceAttr.Fallback, property)}");

                return "COALESCE(" + string.Join(", ", columns) + ") " + property.ColumnName(true);
            }

            throw new ArgumentNullException(nameof(coalesceAttr));
        }
    }
}
