/*
 * Builds the ordered list of ColumnMapping entries for one query and the comma-separated column
 * list it selects. Arguments must be added in strict order 0, 1, 2 and so on, mixing database
 * columns and constants. The indexer returns the mapping for an argument by that same index.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;

using TEMImage.Shared.Database.Converters;
using TEMImage.Shared.Database.Attributes;

using System.Data.SQLite;

namespace TEMImage.Shared.Database.Types;

public class ColumnMappings
{
    private int _argumentCount = 0;
    private List<string> _databaseColumns = new List<string>();
    private List<ColumnMapping> _columnMappings = new List<ColumnMapping>();

    public void AddDatabaseColumn(string columnName, int argumentIndex, Type? mappingType = null)
    {
        // For example, after arguments 0 and 1 have been added, only index 2 is accepted. Any gap
        // or repeat throws.
        if (_argumentCount != argumentIndex)
            throw new Exception("Argument index does not match previous argument index");
        _argumentCount++;

        // Add column to database columns only if it doesn't already exist
        if (!_databaseColumns.Contains(columnName))
        {
            _databaseColumns.Add(columnName);
        }

        _columnMappings.Add(new ColumnMapping(argumentIndex, columnName, mappingType));
    }

    public void AddConstant(int argumentIndex, object constantValue)
    {
        if (_argumentCount != argumentIndex)
            throw new Exception("Argument index does not match previous argument index");
        _argumentCount++;

        _columnMappings.Add(new ColumnMapping(argumentIndex, constantValue));
    }

    /// <summary>
    /// Equals the number of arguments added, since each successful add appends exactly one mapping.
    /// </summary>
    public int ArgumentCount { get { return _columnMappings.Count; } }

    /// <summary>
    /// Constants add nothing here. With no database columns this is an empty string.
    /// </summary>
    public string Columns { get { return string.Join(",", _databaseColumns); } }

    public ColumnMapping this[int index]
    {
        get { return _columnMappings[index]; }
    }
}
