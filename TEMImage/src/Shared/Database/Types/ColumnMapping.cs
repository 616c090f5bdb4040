/*
 * Tells how one argument gets its value when a query result row is turned into an object. The
 * value comes from a column found by index or by name, from a fixed constant, or from nowhere, in
 * which case the caller must supply it. ReadColumn reads the current row of a SQLiteDataReader and
 * converts the raw value. ReadFromDatabase tells callers whether ReadColumn may be called.
 */
using System;
using System.Linq;

using TEMImage.Shared.Database.Converters;
using TEMImage.Shared.Database.Attributes;

using System.Data.SQLite;

namespace TEMImage.Shared.Database.Types;

public class ColumnMapping
{
    public int ArgumentIndex { get; init; }
    private int? ColumnIndex { get; init; }
    private string ColumnName { get; init; } = string.Empty;
    private Type? DataType { get; init; }
    public object? ConstantValue { get; init; }
    public bool IsConstant { get; init; }

    public ColumnMapping(int argumentIndex, string columnName, Type? type = null)
    {
        ColumnName = columnName;
        ArgumentIndex = argumentIndex;
        DataType = type;
    }

    public ColumnMapping(int argumentIndex, int columnIndex, Type? type = null)
    {
        ColumnIndex = columnIndex;
        ArgumentIndex = argumentIndex;
        DataType = type;
    }

    public ColumnMapping(int argumentIndex, object? constantValue)
    {
        ArgumentIndex = argumentIndex;
        ConstantValue = constantValue;

        IsConstant = true;
    }

    public ColumnMapping(int argumentIndex)
    {
        ArgumentIndex = argumentIndex;
    }

    /// <summary>
    /// False for constant mappings and for mappings made with only an argument index. For those,
    /// ReadColumn throws.
    /// </summary>
    public bool ReadFromDatabase { get { return ColumnIndex != null || !string.IsNullOrEmpty(ColumnName); } }

    public object? ReadColumn(SQLiteDataReader reader)
    {
        // With no DataType the raw value passes through unchanged, except that DBNull becomes
        // null.
        Func<object?, object?> convertFunction = (input) =>
        {
            if (input is DBNull) return null;
            return input;
        };

        if (DataType != null)
        {
            // With a DataType, conversion and null handling are left to
            // SQLiteTypeConverts.FromSQLite.
            convertFunction = (input) => SQLiteTypeConverts.FromSQLite(DataType, input, false);
        }

        // A column index takes precedence over a column name. The constructors set only one of the
        // two.
        if (ColumnIndex.HasValue)
        {
            return convertFunction(reader[ColumnIndex.Value]);
        } 
        else if (!string.IsNullOrEmpty(ColumnName))
        {
            // A COALESCE expression cannot serve as a reader key, so the text after the first ")"
            // is used. For example, "COALESCE(a, 0) total" gives "total".
            if (ColumnName.Contains("COALESCE"))
            {
                int columnNameStartPos = ColumnName.IndexOf(")") + 1;
                string newColumnName = ColumnName.Substring(columnNameStartPos).Trim();

                return convertFunction(reader[newColumnName]);
            }
            return convertFunction(reader[ColumnName]);
        }
        // Reached for constant mappings and for bare-index mappings. Callers check
        // ReadFromDatabase before reading.
        throw new Exception("Column mapping has no column name or index specified, should be client side evaluated");
    }
}
