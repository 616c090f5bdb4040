using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.DTO.Public;

public enum SpreadSide
{
    Bid = 0,
    Offer = 1
}

/// <summary>
/// A candle of a spread's price in basis points.
/// </summary>
public class SpreadCandleDTO
{
    public DateTime StartDateTimeUTC { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
}

/// <summary>
/// A spread candle with the side, interval and bot it belongs to, as pushed to subscribers.
/// </summary>
public class SpreadCandleDTOExtended : SpreadCandleDTO
{
    public SpreadCandleDTOExtended()
    {
    }

    public SpreadCandleDTOExtended(SpreadCandleDTO candle, SpreadSide side, Interval interval, Guid botGuid)
    {
        StartDateTimeUTC = candle.StartDateTimeUTC;
        Open = candle.Open;
        High = candle.High;
        Low = candle.Low;
        Close = candle.Close;
        Side = side;
        Interval = interval;
        BotGuid = botGuid;
    }

    public SpreadSide Side { get; set; }
    public Interval Interval { get; set; }
    public Guid BotGuid { get; set; }
}
