/*
 * Immutable styling for drawn points: two integer colors, a size, a symbol shape and an opacity,
 * set only through the constructors.
 */
namespace TEMImage.Features.Map.Domain.Entities;

public class CustomizationOptions
{
    public int PrimaryColor { get; }
    public int SecondaryColor { get; }
    public double Size { get; }
    public SymbolType Symbol { get; }

    public double Opacity { get; }

    /// <summary>
    /// Leaves out opacity and chains to the full constructor with 1.0.
    /// </summary>
    public CustomizationOptions(
        int primaryColor,
        int secondaryColor,
        double size,
        SymbolType symbol)
        : this(primaryColor, secondaryColor, size, symbol, 1.0)
    {
    }

    /// <summary>
    /// Stores every value as given with no range checks, so an opacity outside 0 to 1 or a negative
    /// size is kept.
    /// </summary>
    public CustomizationOptions(
        int primaryColor,
        int secondaryColor,
        double size,
        SymbolType symbol,
        double opacity)
    {
        PrimaryColor = primaryColor;
        SecondaryColor = secondaryColor;
        Size = size;
        Symbol = symbol;
        Opacity = opacity;
    }

    /// <summary>
    /// Nested, so callers refer to it as CustomizationOptions.SymbolType.
    /// </summary>
    public enum SymbolType
    {
        Ellipse,
        Rectangle,
        Triangle,
        Star,
        Circle,
    }
}
