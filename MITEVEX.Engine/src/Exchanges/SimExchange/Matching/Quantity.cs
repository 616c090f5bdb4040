/*
 * Wraps a decimal size with implicit conversions both ways, so decimal expressions such as
 * Quantity.Value minus FilledQuantity.Value can be assigned straight to a Quantity.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;

/// <summary>
/// An order or level size on the simulated exchange, in the instrument's quantity unit.
/// </summary>
public readonly record struct Quantity(decimal Value) : IComparable<Quantity>
{
    public static readonly Quantity Zero = new(0m);

    /// <summary>
    /// Orders by Value, so sorting follows the decimal amount.
    /// </summary>
    public int CompareTo(Quantity other) => Value.CompareTo(other.Value);

    public static implicit operator Quantity(decimal value) => new(value);
    public static implicit operator decimal(Quantity quantity) => quantity.Value;

    public static bool operator <(Quantity left, Quantity right) => left.Value < right.Value;
    public static bool operator >(Quantity left, Quantity right) => left.Value > right.Value;
    public static bool operator <=(Quantity left, Quantity right) => left.Value <= right.Value;
    public static bool operator >=(Quantity left, Quantity right) => left.Value >= right.Value;

    /// <summary>
    /// Uses the invariant culture, so the output is the same on every locale.
    /// </summary>
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
