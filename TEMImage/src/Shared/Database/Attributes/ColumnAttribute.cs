/*
 * Maps C# properties to SQLite column names and builds foreign key clauses from ColumnAttribute
 * settings. ColumnName resolves a property to its SQL text: a COALESCE expression if the property
 * is coalesced, else the attribute's Name, else the property name. The generic GetColumnName
 * helpers require that the owning type carries TableAttribute. GetForignKeyCommand builds the
 * table-level FOREIGN KEY form and GetForignKeyReference the inline REFERENCES form; both resolve
 * the target through TableName and ColumnName and append the same ON DELETE and ON UPDATE clauses.
 */
using System.Reflection;

namespace TEMImage.Shared.Database.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        /// <summary>
        /// Null means the property name itself is used as the column name.
        /// </summary>
        public string? Name { get; set; }
        public bool PrimaryKey { get; set; } = false;
        public bool AutoIncrement { get; set; } = false;
        public bool Unique { get; set; } = false;
        public bool Indexed { get; set; } = false;
        /// <summary>
        /// Unlike the other flags, this one defaults to true.
        /// </summary>
        public bool NotNull { get; set; } = true;

        /// <summary>
        /// ForeignKeyTable is the referenced C# type, and ForeignKeyColumn is a property name on
        /// that type, which is then turned into its column name. Setting the table without the
        /// column makes the foreign key builders throw.
        /// </summary>
        public System.Type? ForeignKeyTable { get; set; } = null;
        public string? ForeignKeyColumn { get; set; } = null;

        /// <summary>
        /// These map to ON DELETE and ON UPDATE clauses; NoAction, and any value without a case,
        /// adds no clause.
        /// </summary>
        public ForeignKeyActions ForeignKeyOnDelete { get; set; }
        public ForeignKeyActions ForeignKeyOnUpdate { get; set; }

        public bool Ignore { get; set; } = false;
    }

    public static class ColumnNameExtensions
    {
        /// <summary>
        /// propertyName is a C# property name looked up with Type.GetProperty. A
        /// ColumnAttributesException is thrown if T has no TableAttribute or has no such property.
        /// </summary>
        public static string GetColumnName<T>(string propertyName)
        {
            Type type = typeof(T);

            if (type.GetCustomAttribute<TableAttribute>() == null)
            {
                throw new ColumnAttributesException(type.Name + " is not a table");
            }

            PropertyInfo? property = type.GetProperty(propertyName);

            if (property == null)
            {
                throw new ColumnAttributesException(type.Name + " does not contain a property named " + propertyName);
            }

            // A coalesced property yields its whole COALESCE expression here, not only its alias.
            return property.ColumnName();
        }

        /// <summary>
        /// Accepts only a direct member access such as x =&gt; x.Prop. A body wrapped in a
        /// conversion, as when a value-type property is boxed to object, is not a MemberExpression
        /// and throws ArgumentException.
        /// </summary>
        public static string GetColumnName<T, TProperty>(System.Linq.Expressions.Expression<Func<T, TProperty>> propertyExpression)
        {
            var memberExpression = propertyExpression.Body as System.Linq.Expressions.MemberExpression;

            if (memberExpression == null)
                throw new ArgumentException("Invalid property expression");

            Type type = typeof(T);

            if (type.GetCustomAttribute<TableAttribute>() == null)
            {
                throw new ColumnAttributesException(type.Name + " is not a table");
            }

            // Fields and other members are rejected; only properties count as columns.
            if (memberExpression.Member is not PropertyInfo property)
            {
                throw new ColumnAttributesException(memberExpression.Member.Name + " is not a property/column of " + type.Name);
            }

            return property.ColumnName();
        }
    }

    public static class MemberInfoColumnExtensions
    {
        /// <summary>
        /// The coalesce check runs first unless ignoreCoalesce is true, which GetCoalesceCommand
        /// uses to get the bare alias. Otherwise the attribute's Name is used, and then the member
        /// name.
        /// </summary>
        public static string ColumnName(this MemberInfo member, bool ignoreCoalesce = false)
        {
            if (!ignoreCoalesce && member.IsCoaleced())
                return member.GetCoalesceCommand();

            if (member.GetCustomAttribute<ColumnAttribute>() is ColumnAttribute attr)
                return attr.Name ?? member.Name;

            return member.Name;
        }
    }

    public static class PropertyInfoColumnExtensions
    {
        /// <summary>
        /// Skips coalesced and auto-increment columns, so insert statements leave these values to
        /// SQLite.
        /// </summary>
        public static bool ShouldIgnoreOnInsert(this PropertyInfo property)
        {
            // Coalesce properties are read-only and cannot be inserted
            if (property.IsCoaleced())
                return true;

            if (property.GetCustomAttribute<ColumnAttribute>() is ColumnAttribute attr)
            {
                if (attr.AutoIncrement == true)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when the property has no ColumnAttribute or no ForeignKeyTable. Example:
        /// OwnerId referencing property Id on a type whose table is named users gives "FOREIGN KEY
        /// (OwnerId) REFERENCES users (Id)".
        /// </summary>
        public static string? GetForignKeyCommand(this PropertyInfo property)
        {
            if (property.GetCustomAttribute<ColumnAttribute>() is not ColumnAttribute attr)
                return null;

            if (attr.ForeignKeyTable == null)
                return null;

            if (attr.ForeignKeyColumn == null)
                throw new ColumnAttributesException("Foreign key table defined but Foreign key column is null");

            PropertyInfo? foreignColumnProp = attr.ForeignKeyTable.GetProperty(attr.ForeignKeyColumn);

            if (foreignColumnProp == null)
                throw new ColumnAttributesException(attr.ForeignKeyColumn + " not a property of " + attr.ForeignKeyTable!.Name);

            string command = $"FOREIGN KEY ({property.ColumnName()}) " +
                                $"REFERENCES {attr.ForeignKeyTable!.TableName()} ({foreignColumnProp.ColumnName()})";

            // Each listed action appends exactly one clause, and the ON DELETE clause always comes
            // before ON UPDATE.
            switch (attr.ForeignKeyOnDelete)
            {
                case (ForeignKeyActions.Restrict):
                    command += " ON DELETE RESTRICT";
                    break;

                case (ForeignKeyActions.SetNull):
                    command += " ON DELETE SET NULL";
                    break;

                case (ForeignKeyActions.SetDefault):
                    command += " ON DELETE SET DEFAULT";
                    break;

                case (ForeignKeyActions.Cascade):
                    command += " ON DELETE CASCADE";
                    break;

                case (ForeignKeyActions.NoAction):
                    break;
            }

            switch (attr.ForeignKeyOnUpdate)
            {
                case (ForeignKeyActions.Restrict):
                    command += " ON UPDATE RESTRICT";
                    break;

                case (ForeignKeyActions.SetNull):
                    command += " ON UPDATE SET NULL";
                    break;

                case (ForeignKeyActions.SetDefault):
                    command += " ON UPDATE SET DEFAULT";
                    break;

                case (ForeignKeyActions.Cascade):
                    command += " ON UPDATE CASCADE";
                    break;

                case (ForeignKeyActions.NoAction):
                    break;
            }

            return command;
        }

        /// <summary>
        /// Applies the same checks and action clauses as GetForignKeyCommand but has no FOREIGN KEY
        /// prefix and no space before the parenthesis, e.g. "REFERENCES users(Id) ON DELETE
        /// CASCADE".
        /// </summary>
        public static string? GetForignKeyReference(this PropertyInfo property)
        {
            if (property.GetCustomAttribute<ColumnAttribute>() is not ColumnAttribute attr)
                return null;

            if (attr.ForeignKeyTable == null)
                return null;

            if (attr.ForeignKeyColumn == null)
                throw new ColumnAttributesException("Foreign key table defined but Foreign key column is null");

            PropertyInfo? foreignColumnProp = attr.ForeignKeyTable.GetProperty(attr.ForeignKeyColumn);

            if (foreignColumnProp == null)
                throw new ColumnAttributesException(attr.ForeignKeyColumn + " not a property of " + attr.ForeignKeyTable!.Name);

            string command = $"REFERENCES {attr.ForeignKeyTable!.TableName()}({foreignColumnProp.ColumnName()})";

            switch (attr.ForeignKeyOnDelete)
            {
                case (ForeignKeyActions.Restrict):
                    command += " ON DELETE RESTRICT";
                    break;

                case (ForeignKeyActions.SetNull):
                    command += " ON DELETE SET NULL";
                    break;

                case (ForeignKeyActions.SetDefault):
                    command += " ON DELETE SET DEFAULT";
                    break;

                case (ForeignKeyActions.Cascade):
                    command += " ON DELETE CASCADE";
                    break;

                case (ForeignKeyActions.NoAction):
                    break;
            }

            switch (attr.ForeignKeyOnUpdate)
            {
                case (ForeignKeyActions.Restrict):
                    command += " ON UPDATE RESTRICT";
                    break;

                case (ForeignKeyActions.SetNull):
                    command += " ON UPDATE SET NULL";
                    break;

                case (ForeignKeyActions.SetDefault):
                    command += " ON UPDATE SET DEFAULT";
                    break;

                case (ForeignKeyActions.Cascade):
                    command += " ON UPDATE CASCADE";
                    break;

                case (ForeignKeyActions.NoAction):
                    break;
            }

            return command;
        }
    }
}
