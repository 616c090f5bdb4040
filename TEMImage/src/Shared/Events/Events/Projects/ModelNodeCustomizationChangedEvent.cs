namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Published when the user changes the appearance of a model-version node.
/// </summary>
public sealed class ModelNodeCustomizationChangedEvent(long inversionRunId, int primaryColorArgb, ModelNodeCustomizationChangedEvent.SymbolType symbol, double size, double opacity) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Symbol shape used to mark data points.</summary>
    public enum SymbolType
    {
        /// <summary>
        /// Values are implicit ordinals starting at zero, so inserting or reordering members
        /// changes the number any stored or compared symbol maps to.
        /// </summary>
        Ellipse,
        Rectangle,
        Triangle,
    }

    /// <summary>The inversion run whose node appearance changed.</summary>
    public long InversionRunId { get; } = inversionRunId;

    /// <summary>Primary node colour as packed 0xAARRGGBB.</summary>
    public int PrimaryColorArgb { get; } = primaryColorArgb;

    /// <summary>Symbol shape marking data points.</summary>
    public SymbolType Symbol { get; } = symbol;

    /// <summary>Symbol size (normalized 0-1).</summary>
    public double Size { get; } = size;

    /// <summary>Symbol opacity (normalized 0-1).</summary>
    public double Opacity { get; } = opacity;
}
