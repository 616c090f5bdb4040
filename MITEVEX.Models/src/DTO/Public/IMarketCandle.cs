/*
 * Contract for one candle: interval, start time, open, high, low, close and volume; Final is
 * nullable, so it may be unset.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// One price candle.
/// </summary>
public interface IMarketCandle
{
    Interval Interval { get; set; }
    DateTime StartDateTimeUTC { get; set; }
    decimal Open { get; set; }
    decimal High { get; set; }
    decimal Low { get; set; }
    decimal Close { get; set; }
    decimal Volume { get; set; }
    bool? Final { get; set; }
}
