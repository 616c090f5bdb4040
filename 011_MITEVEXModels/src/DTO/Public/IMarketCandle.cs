using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// One price candle.
/// </summary>
public interface IMarketCandle
{
    Interval Interval { get; }
    DateTime StartDateTimeUTC { get; }
    decimal Open { get; }
    decimal High { get; }
    decimal Low { get; }
    decimal Close { get; }
    decimal Volume { get; }
    bool? Final { get; }
}
