using System;

namespace VirtualGrid.Common;

/// <summary>
/// Provides specific metadata for a given Cell of Grid Column.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class CellMetadataAttribute : Attribute
{
    /// <summary>
    /// AllowMultiple is true, so one class can describe cells for several target types, with one
    /// attribute for each.
    /// </summary>
    public CellMetadataAttribute(Type targetType)
    {
        // A null target type compiles but throws ArgumentNullException when the attribute is read
        // through reflection.
        this.TargetType = targetType ?? throw new ArgumentNullException(nameof(targetType));
    }

    public Type TargetType { get; }

    /// <summary>
    /// Defaults to false. The remaining members mirror CellAttribute but are keyed by TargetType.
    /// </summary>
    public bool GenerateWrapper { get; set; }

    /// <summary>
    /// Strongly typed settings type specified for this ViewModel
    /// Allowing you to use a name other than specifying pure convention.
    /// </summary>
    public Type? Settings { get; set; }

    /// <summary>
    /// Strongly typed type which aggregates items.
    /// Allowing you to use a name other than specifying pure convention.
    /// </summary>
    public Type? AggregatorType { get; set; }

    /// <summary>
    /// Name of the method on the AggregatorType.
    /// </summary>
    public string? AggregatorMethodName { get; set; }

    /// <summary>
    /// Strongly typed type that provides a value to group by.
    /// Allowing you to use a name other than specifying pure convention.
    /// </summary>
    public Type? GroupKeySelectorType { get; set; }

    /// <summary>
    /// Name of the method on the GroupKeySelectorType.
    /// </summary>
    public string? GroupKeySelectorMethodName { get; set; }

    /// <summary>
    /// Strongly typed type which determines the sentiment (Positive, Neutral, etc)
    /// </summary>
    public Type? SentimentCalculatorType { get; set; }

    /// <summary>
    /// Name of the method on the SentimentCalculatorType.
    /// </summary>
    public string? SentimentCalculatorMethodName { get; set; }
}
