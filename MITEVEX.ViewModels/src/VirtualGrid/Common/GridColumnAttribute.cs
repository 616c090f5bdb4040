using System;

namespace VirtualGrid.Common;

/// <summary>
/// Specifies the behavior fo a column when it gets successfully used in the <see cref="BuildColumnAttribute"/> source generator.
/// Indices for properties start after any already-specified indices.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
public sealed class GridColumnAttribute : Attribute
{
    /// <summary>
    /// Specifies that the given property should create a column, and specifies the new <see cref="VirtualizedColumn.Name"/> of that column.
    /// Future source generators and consumers of the <see cref="VirtualizedColumn"/> should give priority to the Name provided in this attribute.
    /// Indices start after any already-specified indices.
    /// </summary>
    /// <param name="name">The <see cref="VirtualizedColumn.Name"/> for the generated column.</param>
    public GridColumnAttribute(string name)
    {
        // Name is stored as given; null or empty is not rejected here.
        this.Name = name;
    }

    /// <summary>
    /// The name to be given to the <see cref="VirtualizedColumn.Name"/>
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The index to apply to the called to <see cref="VirtualizedGridMetadataBuilder.WithIndex(int)"/>
    /// </summary>
    public int Order { get; set; } = 0;

    /// <summary>
    /// AllowGroup and Aggregate default to off, so grouping and aggregation must be turned on per
    /// column.
    /// </summary>
    public bool AllowGroup { get; set; } = false;

    public bool Aggregate { get; set; } = false;

    /// <summary>
    /// Sorting defaults to on; set this to false to keep a column out of sorting.
    /// </summary>
    public bool AllowSort { get; set; } = true;

    /// <summary>
    /// All three visibility flags default to true, so a column starts shown and can be hidden or
    /// shown again.
    /// </summary>
    public bool VisibleByDefault { get; set; } = true;

    public bool CanBeHidden { get; set; } = true;

    public bool CanBeShown { get; set; } = true;

    /// <summary>
    /// Exportable has no initializer, so it defaults to false, unlike the flags above.
    /// </summary>
    public bool Exportable { get; set; }

    /// <summary>
    /// Starting Width for the column.
    /// </summary>
    public string? ColumnWidth { get; set; }

    /// <summary>
    /// Specifies that the <see cref="CellAttribute"/> will be generated on the column model that will provide additional settings for this column.
    /// </summary>
    public Type? CellSettingsType { get; set; }

    /// <summary>
    /// Specifies that the generated Column (ColumnType) is one of [ColumnClass]
    /// </summary>
    public Type? ColumnType { get; set; }

    /// <summary>
    /// Specifies that the generated Column (GroupCellColumnType) is one of [GroupCellColumnClass]
    /// </summary>
    public Type? GroupCellColumnType { get; set; }

    /// <summary>
    /// Specifies that the <see cref="CellAttribute"/> will use this Delegate to calculate the color of the line which will be generated on the column
    /// </summary>
    public Type? SentimentCalculatorType { get; set; }

    /// <summary>
    /// The name of the method on the <see cref="SentimentCalculatorType"/> to content <see cref="CellAttribute"/> with.
    /// </summary>
    public string? SentimentCalculatorMethodName { get; set; }

    /// <summary>
    /// Number format to show in the grid, e.g. "f2", "n2", or "txt".
    /// </summary>
    public object? Format { get; set; }
}
