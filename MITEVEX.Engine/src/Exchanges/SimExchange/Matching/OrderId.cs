namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;

/// <summary>
/// The simulated exchange's own order id. Ids are handed out in increasing order, so a smaller id
/// was accepted earlier.
/// </summary>
public readonly record struct OrderId(long Value)
{
    private static long _last;

    public static OrderId Next() => new(Interlocked.Increment(ref _last));

    public static bool TryParse(string? text, out OrderId orderId)
    {
        bool parsed = long.TryParse(text, out long value);
        orderId = new OrderId(value);
        return parsed;
    }

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
