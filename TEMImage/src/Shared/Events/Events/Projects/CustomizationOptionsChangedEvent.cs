using TEMImage.Shared.Events.Types;

namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Event raised when project customization options are changed.
/// </summary>
public sealed class CustomizationOptionsChangedEvent : AppEventBase
{
    /// <summary>
    /// Gets the UID of the project whose customization options were changed.
    /// </summary>
    public int TargetUid { get; }

    /// <summary>
    /// Gets the new primary color as an integer ARGB value.
    /// </summary>
    public int PrimaryColor { get; }

    /// <summary>
    /// Gets the new secondary color as an integer ARGB value.
    /// </summary>
    public int SecondaryColor { get; }

    /// <summary>
    /// Gets the new size value.
    /// </summary>
    public double Size { get; }

    /// <summary>
    /// Available symbol types.
    /// </summary>
    public enum SymbolType
    {
        /// <summary>
        /// Order matters if a symbol is stored or compared as its underlying integer, since it
        /// shifts when members are reordered.
        /// </summary>
        Ellipse,
        Rectangle,
        Triangle
    }

    public SymbolType Symbol { get; }

    /// <summary>
    /// The secondary, tertiary and quaternary values are optional; null means that value was not
    /// supplied with this change.
    /// </summary>
    public double? SecondarySize { get; }
    public SymbolType? SecondarySymbol { get; }
    public int? TertiaryColor { get; }
    public double? TertiarySize { get; }
    public SymbolType? TertiarySymbol { get; }
    public int? QuaternaryColor { get; }
    public double? QuaternarySize { get; }
    public SymbolType? QuaternarySymbol { get; }

    /// <summary>
    /// Says what kind of target TargetUid refers to, so the same id can mean different things for
    /// different target types.
    /// </summary>
    public CustomizationTargetType TargetType { get; }

    /// <summary>
    /// Initializes a new instance of the CustomizationOptionsChangedEvent class.
    /// </summary>
    /// <param name="targetUid">Project UID whose options were changed.</param>
    /// <param name="primaryColor">Primary color as integer ARGB value.</param>
    /// <param name="secondaryColor">Secondary color as integer ARGB value.</param>
    /// <param name="size">Size value to apply.</param>
    /// <param name="symbol">Symbol type to apply.</param>
    public CustomizationOptionsChangedEvent(
        int targetUid,
        int primaryColor,
        int secondaryColor,
        double size,
        SymbolType symbol,
        CustomizationTargetType targetType,
        double? secondarySize = null,
        SymbolType? secondarySymbol = null,
        int? tertiaryColor = null,
        double? tertiarySize = null,
        SymbolType? tertiarySymbol = null,
        int? quaternaryColor = null,
        double? quaternarySize = null,
        SymbolType? quaternarySymbol = null)
    {
        // Colors are passed through as raw ARGB integers with no check; sizes are not
        // range-checked either.
        TargetUid = targetUid;
        PrimaryColor = primaryColor;
        SecondaryColor = secondaryColor;
        Size = size;
        Symbol = symbol;
        TargetType = targetType;
        SecondarySize = secondarySize;
        SecondarySymbol = secondarySymbol;
        TertiaryColor = tertiaryColor;
        TertiarySize = tertiarySize;
        TertiarySymbol = tertiarySymbol;
        QuaternaryColor = quaternaryColor;
        QuaternarySize = quaternarySize;
        QuaternarySymbol = quaternarySymbol;
    }
}
