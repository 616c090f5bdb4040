/*
 * An immutable length that is Pixel, Auto or Star, always holding a finite, non-negative number
 * checked at construction. ToString writes "Auto", "2.5*" or "120", and TryParse accepts those
 * forms plus "star" and a bare "*". Equality treats any two Auto lengths as equal whatever number
 * they store.
 */
using System.Globalization;

namespace VirtualGrid.Common;

/// <summary>
/// Describes a DataGrid column/row length as auto, absolute pixels, or weighted star sizing.
/// </summary>
public readonly struct GridLength : IEquatable<GridLength>
{
    private readonly GridUnitType _type;
    private readonly double _value;

    public GridLength(double value)
        : this(value, GridUnitType.Pixel)
    {
    }

    public GridLength(double value, GridUnitType type)
    {
        // Rejecting negatives, NaN and infinities means every constructed instance holds a usable
        // size.
        if (value < 0 || double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentException("Invalid value", nameof(value));
        }

        // Only underlying values 0 through 2 are accepted, so an arbitrary int cast to
        // GridUnitType throws here.
        if ((int)type < 0 || (int)type > 2)
        {
            throw new ArgumentException("Invalid value", nameof(type));
        }

        _type = type;
        _value = value;
    }

    public static GridLength Auto => new(0, GridUnitType.Auto);

    public static GridLength Star => new(1, GridUnitType.Star);

    public GridUnitType GridUnitType => _type;

    public bool IsAbsolute => _type == GridUnitType.Pixel;

    public bool IsAuto => _type == GridUnitType.Auto;

    public bool IsStar => _type == GridUnitType.Star;

    public double Value => _value;

    /// <summary>
    /// Auto lengths match each other regardless of their stored value; other lengths need the same
    /// unit and an exactly equal number.
    /// </summary>
    public static bool operator ==(GridLength left, GridLength right) =>
        (left.IsAuto && right.IsAuto) ||
        (left._value.Equals(right._value) && left._type == right._type);

    public static bool operator !=(GridLength left, GridLength right) => !(left == right);

    public override bool Equals(object? obj) => obj is GridLength other && Equals(other);

    public bool Equals(GridLength other) => this == other;

    public override int GetHashCode() => HashCode.Combine(_value, _type);

    public override string ToString()
    {
        // Star lengths get a trailing "*" and pixel lengths are written bare, both with the
        // invariant culture; Star with value 2.5 gives "2.5*".
        return _type switch
        {
            GridUnitType.Auto => "Auto",
            GridUnitType.Star => _value.ToString(CultureInfo.InvariantCulture) + "*",
            _ => _value.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Blank text fails. Trimmed "auto" in any case gives Auto, and "star" or "*" gives 1*. A
    /// trailing "*" means a weighted star, and anything else must be a plain number in pixels. For
    /// example " 3* " becomes Star 3, and "abc*" fails without trying pixel parsing.
    /// </summary>
    public static bool TryParse(string? text, out GridLength gridLength)
    {
        gridLength = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (trimmed.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            gridLength = Auto;
            return true;
        }

        if (trimmed.Equals("star", StringComparison.OrdinalIgnoreCase) || trimmed == "*")
        {
            gridLength = Star;
            return true;
        }

        if (trimmed.EndsWith("*", StringComparison.Ordinal))
        {
            if (double.TryParse(
                    trimmed[..^1],
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var starValue))
            {
                gridLength = new GridLength(starValue, GridUnitType.Star);
                return true;
            }

            return false;
        }

        if (double.TryParse(trimmed, NumberStyles.Any, CultureInfo.InvariantCulture, out var absoluteValue))
        {
            gridLength = new GridLength(absoluteValue, GridUnitType.Pixel);
            return true;
        }

        return false;
    }

    public static GridLength Parse(string? text)
    {
        if (TryParse(text, out var parsed))
        {
            return parsed;
        }

        // Unlike TryParse, this throws FormatException and quotes the rejected text.
        throw new FormatException("Unable to parse grid length from '" + text + "'.");
    }
}
