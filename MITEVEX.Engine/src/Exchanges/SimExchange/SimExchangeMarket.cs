/*
 * Holds the per-instrument state of the simulated exchange. RecordTrade turns each fill into a
 * trade message and rolls it into one-minute candles, keeping at most 1,440. BookMessage numbers
 * each order book snapshot. Mark price, 24-hour volume and the ticker are derived from the best
 * book levels, the candles and the engine's last market price. The candle list and book sequence
 * are changed here without any locking.
 */
using MITEVEX.Engine.Exchanges.SimExchange.Matching;

namespace MITEVEX.Engine.Exchanges.SimExchange;

/// <summary>
/// The one-minute candle interval, the only one the simulated exchange keeps.
/// </summary>
public static class SimExchangeCandles
{
    public const string OneMinute = "1m";
    /// <summary>
    /// 1,440 one-minute candles cover 24 hours, the window Volume24h and Ticker read.
    /// </summary>
    public const int Kept = 1_440;
}

/// <summary>
/// Everything the simulated exchange keeps for one listed instrument: its matching engine, its
/// simulation, the simulated market maker's resting quotes and the recent candles.
/// </summary>
internal class SimExchangeMarket
{
    /// <summary>
    /// Raised by each BookMessage call, so the first snapshot is 1.
    /// </summary>
    private long _bookSequence;

    public SimExchangeMarket(Instrument instrument, MatchingEngine engine, SimulationEngine simulation)
    {
        Instrument = instrument;
        Engine = engine;
        Simulation = simulation;
    }

    public Instrument Instrument { get; }
    public MatchingEngine Engine { get; }
    public SimulationEngine Simulation { get; }
    public List<SimExchangeOrder> SimulationQuotes { get; } = new();
    public List<SimExchangeCandleMessage> Candles { get; } = new();

    /// <summary>
    /// Makes the trade message of a fill and folds it into the current one-minute candle, closing
    /// the previous candle when a new minute starts.
    /// </summary>
    public SimExchangeTradeMessage RecordTrade(SimExchangeFill fill)
    {
        var trade = new SimExchangeTradeMessage
        {
            Symbol = Instrument.SymbolExchange,
            TradeId = fill.TradeId,
            Price = fill.Price.Value,
            Quantity = fill.Quantity.Value,
            TakerIsBuy = fill.Taker.IsBuy,
            TimestampUTC = fill.ExecutedUTC,
        };
        // Floors the fill time to its minute: 10:37:42.5 becomes 10:37:00.
        var minute = new DateTime(fill.ExecutedUTC.Ticks - fill.ExecutedUTC.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
        var candle = Candles.Count > 0 ? Candles[^1] : null;
        // Any fill whose minute differs from the last candle's, earlier or later, closes that
        // candle and opens a new one at the trade price.
        if (candle == null || candle.StartUTC != minute)
        {
            if (candle != null)
            {
                candle.Final = true;
            }
            candle = new SimExchangeCandleMessage { Symbol = Instrument.SymbolExchange, StartUTC = minute, Open = trade.Price, High = trade.Price, Low = trade.Price };
            Candles.Add(candle);
            // Past 1,440 candles the oldest is dropped, so the list stays oldest first.
            if (Candles.Count > SimExchangeCandles.Kept)
            {
                Candles.RemoveAt(0);
            }
        }
        // Every fill, including the one that opened the candle, updates high, low, close and
        // volume.
        candle.High = Math.Max(candle.High, trade.Price);
        candle.Low = Math.Min(candle.Low, trade.Price);
        candle.Close = trade.Price;
        candle.Volume += trade.Quantity;
        return trade;
    }

    /// <summary>
    /// Each call takes a new sequence even if the book is unchanged. Levels are sent as [price,
    /// quantity] pairs.
    /// </summary>
    public SimExchangeBookMessage BookMessage(int depth) => new()
    {
        Symbol = Instrument.SymbolExchange,
        Sequence = ++_bookSequence,
        TimestampUTC = DateTime.UtcNow,
        Bids = Engine.OrderBook.GetBids(depth).Select(l => new[] { l.Price.Value, l.Quantity.Value }).ToList(),
        Asks = Engine.OrderBook.GetAsks(depth).Select(l => new[] { l.Price.Value, l.Quantity.Value }).ToList(),
    };

    public decimal MarkPrice()
    {
        var bid = Engine.OrderBook.BestBid;
        var ask = Engine.OrderBook.BestAsk;
        // With both sides quoted this is the midpoint: bid 59,990 and ask 60,010 give 60,000.
        // Otherwise it is the engine's last market price.
        return bid is Price b && ask is Price a ? (b.Value + a.Value) / 2 : Engine.MarketPrice.Value;
    }

    public decimal Volume24h()
    {
        var since = DateTime.UtcNow.AddDays(-1);
        // Selects candles by start time within one day of the wall clock, so a candle started just
        // over a day ago is left out.
        return Candles.Where(c => c.StartUTC >= since).Sum(c => c.Volume);
    }

    public SimExchangeTickerMessage Ticker()
    {
        // A side with no levels gives null best price and size.
        var bids = Engine.OrderBook.GetBids(1);
        var asks = Engine.OrderBook.GetAsks(1);
        var since = DateTime.UtcNow.AddDays(-1);
        // Day candles keep the list's oldest-first order, so day[0] is the 24-hour open. With no
        // candles, high, low and open all fall back to the last market price.
        var day = Candles.Where(c => c.StartUTC >= since).ToList();
        return new SimExchangeTickerMessage
        {
            Symbol = Instrument.SymbolExchange,
            BestBid = bids.Count > 0 ? bids[0].Price.Value : null,
            BestBidSize = bids.Count > 0 ? bids[0].Quantity.Value : null,
            BestAsk = asks.Count > 0 ? asks[0].Price.Value : null,
            BestAskSize = asks.Count > 0 ? asks[0].Quantity.Value : null,
            LastPrice = Engine.MarketPrice.Value,
            MarkPrice = MarkPrice(),
            Volume24h = day.Sum(c => c.Volume),
            High24h = day.Count > 0 ? day.Max(c => c.High) : Engine.MarketPrice.Value,
            Low24h = day.Count > 0 ? day.Min(c => c.Low) : Engine.MarketPrice.Value,
            Open24h = day.Count > 0 ? day[0].Open : Engine.MarketPrice.Value,
            TimestampUTC = DateTime.UtcNow,
        };
    }
}
