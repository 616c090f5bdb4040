/*
 * Fits VALR's market data provider into the shared ticker pipeline. Instruments come from the
 * provider's table of pairs, filtered to active SPOT pairs. Prices, best bid and offer, and 24
 * hour figures come from VALR's market summaries, either over REST or from its summary stream.
 * Trades from the trade stream become engine trades and are passed to PublishTrade. Each
 * aggregated book message rebuilds the kept book of its instrument, and RefreshOrderBook reloads
 * that book over REST when the book asks for it.
 */
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using SWInstrument = MITEVEX.Engine.Models.Public.SWInstrument;
using SWTrade = MITEVEX.Models.EngineModels.SWTrade;

namespace MITEVEX.Engine.Exchanges.VALR;

/// <summary>
/// VALR's active spot pairs in the engine's terms, priced by their market summaries, with trades
/// and the aggregated book (the stream sends the whole book each time).
/// </summary>
public class VALRBob : VenueTickerBob
{
    public VALRBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
    {
    }

    /// <summary>
    /// The cast throws if the engine gave this Bob a different provider type.
    /// </summary>
    private VALRMarketDataProvider Provider => (VALRMarketDataProvider)MarketDataProvider;

    protected override Task<List<SWInstrument>> LoadSWInstruments()
    {
        // This reads the provider's pairs table as it stands and makes no call of its own, hence
        // Task.FromResult. A pair needs Active set and a CurrencyPairType of exactly "SPOT" to be
        // listed.
        return Task.FromResult(Provider.Pairs.Values.Where(p => p.Active && p.CurrencyPairType == "SPOT").Select(pair =>
            NewSWInstrument(pair.Symbol, pair.BaseCurrency, pair.QuoteCurrency, ExchangeInstrumentKind.Spot, InstrumentKind.Spot, swInstrument =>
            {
                swInstrument.ExchangeTradingView = "VALR";
                swInstrument.MinQuantity = pair.MinBaseAmount;
                swInstrument.MaxQuantityLimit = pair.MaxBaseAmount;
                swInstrument.MinValue = pair.MinQuoteAmount;
                swInstrument.MinValueCurrency = pair.QuoteCurrency;
                swInstrument.MaxValueLimit = pair.MaxQuoteAmount;
                swInstrument.PriceStepSize = pair.TickSize;
                // For example, 8 base decimal places give 1 / 10^8 = 0.00000001. When the pair has
                // no places, the step size stays null.
                swInstrument.QuantityStepSize = pair.BaseDecimalPlaces is int places ? 1m / (decimal)Math.Pow(10, places) : null;
                swInstrument.PostOnlySupported = true;
            })).ToList());
    }

    /// <summary>
    /// The change from the previous close comes as a percentage: 2.5 is stored as 0.025.
    /// </summary>
    private static VenueTicker ToVenueTicker(VALR_MarketSummary summary) => new()
    {
        Symbol = summary.CurrencyPair ?? summary.CurrencyPairSymbol ?? "",
        Kind = ExchangeInstrumentKind.Spot,
        LastPrice = summary.LastTradedPrice,
        MarkPrice = summary.MarkPrice,
        Bid = summary.BidPrice,
        Ask = summary.AskPrice,
        Volume24h = summary.BaseVolume,
        High24h = summary.HighPrice,
        Low24h = summary.LowPrice,
        Change24h = summary.ChangeFromPrevious / 100,
    };

    protected override async Task<List<VenueTicker>> LoadTickers(SWInstrument? swInstrument)
    {
        // A single instrument's summary is wrapped in a one-element list, so both cases go through
        // the same conversion.
        var summaries = swInstrument == null ? await Provider.GetMarketSummaries() : [await Provider.GetMarketSummary(swInstrument.SymbolExchange)];
        return summaries.Select(ToVenueTicker).ToList();
    }

    /// <summary>
    /// Each ticker from the stream takes the subscribed instrument's symbol, whatever the summary
    /// carried. The cached wrapper belongs to a handler that is bound to one instrument, so the
    /// symbol it captured stays correct.
    /// </summary>
    protected override Task SubscribeToTickers(SWSubscribeType subscribeType, SWInstrument swInstrument, Func<VenueTicker, Task> handler)
        => Provider.SubscribeToMarketSummaries(subscribeType, swInstrument.SymbolExchange, ForVenueTickers<VALR_MarketSummary>(handler, s => { var ticker = ToVenueTicker(s); ticker.Symbol = swInstrument.SymbolExchange; return ticker; }));

    /// <summary>
    /// The trade handler is cached under "trades" for the instrument, so an unsubscription passes
    /// the provider the same delegate.
    /// </summary>
    protected override Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        => Provider.SubscribeToTrades(subscribeType, swInstrument.SymbolExchange, Handler<VALR_Trade>("trades", swInstrument, OnTrade));

    /// <summary>
    /// The kept book is managed by the base helper around the provider's aggregated book
    /// subscription.
    /// </summary>
    protected override Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        => SubscribeToFullOrderBook(subscribeType, swInstrument, RefreshOrderBook, () => Provider.SubscribeToAggregatedOrderBook(subscribeType, swInstrument.SymbolExchange, Handler<VALR_OrderBook>("book", swInstrument, OnBook)));

    private async Task OnTrade(SWInstrument swInstrument, VALR_Trade trade)
    {
        var swTrade = new SWTrade
        {
            BobId = Id,
            ExchangeName = ExchangeName,
            SymbolSW = swInstrument.SymbolSW,
            SymbolExchange = swInstrument.SymbolExchange,
            TradeID = trade.Id,
            DateTimeUTC = trade.TradedAt,
            Price = trade.Price,
            Volume = trade.Quantity,
            BuySell = string.Equals(trade.TakerSide, "buy", StringComparison.OrdinalIgnoreCase) ? BuySell.Buy : BuySell.Sell,
        };
        await PublishTrade(swTrade);
    }

    /// <summary>
    /// Each update is the whole book, so it replaces the book.
    /// </summary>
    private async Task OnBook(SWInstrument swInstrument, VALR_OrderBook book)
    {
        // A message for an instrument that has no kept book is dropped without notice.
        if (_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
        {
            await Bootstrap(orderBook, book);
            await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
        }
    }

    private static Task Bootstrap(OrderBookBase orderBook, VALR_OrderBook book)
        => orderBook.BootstrapOrderBookFromFullSnapShot(
            book.Bids.Select(l => new OrderBookEntry { Price = l.Price, Size = l.Quantity }).ToList(),
            book.Asks.Select(l => new OrderBookEntry { Price = l.Price, Size = l.Quantity }).ToList(),
            book.LastChange ?? DateTime.UtcNow);

    private async Task RefreshOrderBook(UniqueExchangeSymbol ues)
    {
        // This does nothing if the symbol no longer maps to an instrument or the book was removed
        // after an unsubscription.
        if (GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out var swInstrument) && _fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
        {
            await Bootstrap(orderBook, await Provider.GetOrderBook(swInstrument.SymbolExchange));
        }
    }
}
