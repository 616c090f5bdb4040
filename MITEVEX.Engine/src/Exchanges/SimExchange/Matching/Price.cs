namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;

/// <summary>
/// A price on the simulated exchange. It converts to and from decimal, so arithmetic stays plain
/// decimal arithmetic.
/// </summary>
public readonly record struct Price(decimal Value) : IComparable<Price>
{
    public int CompareTo(Price other) => Value.CompareTo(other.Value);

    public static implicit operator Price(decimal value) => new(value);
    public static implicit operator decimal(Price price) => price.Value;

    public static bool operator <(Price left, Price right) => left.Value < right.Value;
    public static bool operator >(Price left, Price right) => left.Value > right.Value;
    public static bool operator <=(Price left, Price right) => left.Value <= right.Value;
    public static bool operator >=(Price left, Price right) => left.Value >= right.Value;

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
