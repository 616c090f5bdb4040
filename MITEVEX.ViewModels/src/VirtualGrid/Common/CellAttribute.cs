using System;

namespace VirtualGrid.Common;

/// <summary>
/// Specifies that the class decorated with this attribute is the <see cref="VirtualizedCell{TModel, TKey, TValue}.Settings"/> required for Cell Content presenter.
/// When used, it will automatically generate a typical IVisualizedCellViewModel for the given <see cref="VirtualizedCellViewModel{TModel, TKey, TCellValue}"/>
/// and when the <see cref="GenerateWrapper"/> is specified, will automatically create the Cell for the given TKey type.
/// <remarks>Setting a <see cref="Settings"/>
/// allows you to inject property decoration without cluttering the main ViewModel properties with UI specific settings.
/// </remarks>
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
public sealed class CellAttribute : Attribute
{
    /// <summary>
    /// Defaults to false. The attribute applies to classes and structs, once per type, and is not
    /// inherited by derived classes.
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
