namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;

/// <summary>
/// The simulated exchange's fee schedule. Tier 0 is the standard tier; an unknown id falls back to
/// it, so every order is charged.
/// </summary>
public class FeeProvider : IFeeProvider
{
    private readonly Dictionary<short, Fee> _fees = new()
    {
        [0] = new Fee(0.0002m, 0.0005m),
        [1] = new Fee(0.0001m, 0.0004m),
        [2] = new Fee(0m, 0.0003m),
    };

    public Fee GetFee(short feeId)
    {
        return _fees.TryGetValue(feeId, out var fee) ? fee : _fees[0];
    }

    public override string ToString() => nameof(FeeProvider);
}
