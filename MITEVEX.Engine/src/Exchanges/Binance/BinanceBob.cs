/*
 * Maps Binance's listings, tickers, trades and book streams onto the engine's instruments and
 * subscriptions. LoadSWInstruments builds instruments from the provider's Symbols, which the
 * provider fills in Init, so Init must run first. Tickers come over REST, either for one
 * instrument or for every loaded market. Streams go through the provider's SubscribeToStream under
 * lowercase symbol names. Each depth event rebuilds the whole book from its 20 levels instead of
 * applying deltas, and a REST refresh does the same. A dummy converter symbol shares one
 * all-market mini ticker stream among its subscribers, and each ticker from that stream also
 * reaches that symbol's own subscribers.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using SWInstrument = MITEVEX.Engine.Models.Public.SWInstrument;
using SWTrade = MITEVEX.Models.EngineModels.SWTrade;

namespace MITEVEX.Engine.Exchanges.Binance;

/// <summary>
/// Binance's trading spot pairs, USDⓈ-M perpetuals and COIN-M perpetuals in the engine's terms,
/// priced by their 24 hour tickers, with trades and the top 20 levels of the book (each stream
/// event is the whole top of the book).
/// </summary>
public class BinanceBob : VenueTickerBob
{
    public BinanceBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
    {
    }

    /// <summary>
    /// Casts to the Binance provider, so it throws if the bob was built with another provider type.
    /// </summary>
    private BinanceMarketDataProvider Provider => (BinanceMarketDataProvider)MarketDataProvider;

    /// <summary>
    /// Anything other than the two future kinds maps to the spot market, and KindOf is its inverse
    /// for the three markets.
    /// </summary>
    private static Binance_Market MarketOf(ExchangeInstrumentKind kind) => kind switch
    {
        ExchangeInstrumentKind.USDTMarginedFuture => Binance_Market.UsdtFutures,
        ExchangeInstrumentKind.CoinMarginedFuture => Binance_Market.CoinFutures,
        _ => Binance_Market.Spot,
    };

    private static ExchangeInstrumentKind KindOf(Binance_Market market) => market switch
    {
        Binance_Market.UsdtFutures => ExchangeInstrumentKind.USDTMarginedFuture,
        Binance_Market.CoinFutures => ExchangeInstrumentKind.CoinMarginedFuture,
        _ => ExchangeInstrumentKind.Spot,
    };

    protected override Task<List<SWInstrument>> LoadSWInstruments()
    {
        var instruments = new List<SWInstrument>();
        // Only markets whose exchangeInfo loaded in Init have an entry, so a failed market yields
        // no instruments.
        foreach (var (market, symbols) in Provider.Symbols)
        {
            // Keeps only symbols with Trading set. On the futures markets it also drops every
            // contract type other than PERPETUAL.
            foreach (var symbol in symbols.Values.Where(s => s.Trading && (market == Binance_Market.Spot || s.ContractType == "PERPETUAL")))
            {
                bool spot = market == Binance_Market.Spot;
                bool coinMargined = market == Binance_Market.CoinFutures;
                instruments.Add(NewSWInstrument(symbol.Symbol, symbol.BaseAsset, symbol.QuoteAsset, KindOf(market), spot ? InstrumentKind.Spot : InstrumentKind.Perpetual, swInstrument =>
                {
                    swInstrument.ExchangeTradingView = "BINANCE";
                    // Spot has no settlement currency, and perpetuals settle in the symbol's
                    // margin asset.
                    swInstrument.SettlementCurrency = spot ? null : symbol.MarginAsset;
                    // COIN-M quantities default to the quote currency, and the other markets
                    // default to the base currency.
                    swInstrument.DefaultQuantityCurrencyType = coinMargined ? CurrencyType.Quote : CurrencyType.Base;
                    // A missing filter leaves its step size or limit null instead of failing.
                    swInstrument.PriceStepSize = symbol.Filter("PRICE_FILTER")?.TickSize;
                    swInstrument.MinQuantity = symbol.Filter("LOT_SIZE")?.MinQty;
                    swInstrument.MaxQuantityLimit = symbol.Filter("LOT_SIZE")?.MaxQty;
                    swInstrument.QuantityStepSize = symbol.Filter("LOT_SIZE")?.StepSize;
                    // NOTIONAL is tried first, then MIN_NOTIONAL. Within the chosen filter,
                    // MinNotional is used, falling back to Notional.
                    var notional = symbol.Filter("NOTIONAL") ?? symbol.Filter("MIN_NOTIONAL");
                    swInstrument.MinValue = notional?.MinNotional ?? notional?.Notional;
                    // The minimum value is counted in the quote asset.
                    swInstrument.MinValueCurrency = symbol.QuoteAsset;
                    swInstrument.PostOnlySupported = true;
                }));
            }
        }
        return Task.FromResult(instruments);
    }

    /// <summary>
    /// The 24 hour change comes as a percentage: 2.5 is stored as 0.025.
    /// </summary>
    private static VenueTicker ToVenueTicker(Binance_Ticker ticker, Binance_Market market) => new()
    {
        Symbol = ticker.Symbol,
        Kind = KindOf(market),
        LastPrice = ticker.LastPrice,
        Bid = ticker.BidPrice,
        BidSize = ticker.BidQty,
        Ask = ticker.AskPrice,
        AskSize = ticker.AskQty,
        Volume24h = ticker.Volume,
        High24h = ticker.HighPrice,
        Low24h = ticker.LowPrice,
        Change24h = ticker.PriceChangePercent / 100,
    };

    protected override async Task<List<VenueTicker>> LoadTickers(SWInstrument? swInstrument)
    {
        // With an instrument, one ticker is fetched from its own market. Without one, each loaded
        // market's full 24 hour list is fetched in turn and concatenated.
        if (swInstrument != null)
        {
            var market = MarketOf(swInstrument.ExchangeInstrumentKind);
            return [ToVenueTicker(await Provider.GetTicker(market, swInstrument.SymbolExchange), market)];
        }
        var tickers = new List<VenueTicker>();
        foreach (var market in Provider.Symbols.Keys)
        {
            tickers.AddRange((await Provider.GetTickers(market)).Select(t => ToVenueTicker(t, market)));
        }
        return tickers;
    }

    /// <summary>
    /// Builds the stream name as the lowercase exchange symbol, '@' and a suffix on the
    /// instrument's market. For example, BTCUSDT with "ticker" gives "btcusdt@ticker".
    /// </summary>
    private Task Stream<T>(SWSubscribeType subscribeType, SWInstrument swInstrument, string stream, Func<T, Task> callBack)
        => Provider.SubscribeToStream(subscribeType, MarketOf(swInstrument.ExchangeInstrumentKind), swInstrument.SymbolExchange.ToLowerInvariant() + "@" + stream, callBack);

    protected override Task SubscribeToTickers(SWSubscribeType subscribeType, SWInstrument swInstrument, Func<VenueTicker, Task> handler)
        => Stream(subscribeType, swInstrument, "ticker", ForVenueTickers<Binance_Ticker>(handler, t => ToVenueTicker(t, MarketOf(swInstrument.ExchangeInstrumentKind))));

    /// <summary>
    /// Spot streams raw trades, while the futures markets stream aggregated trades.
    /// </summary>
    protected override Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        => Stream(subscribeType, swInstrument, swInstrument.ExchangeInstrumentKind == ExchangeInstrumentKind.Spot ? "trade" : "aggTrade", Handler<Binance_Trade>("trades", swInstrument, OnTrade));

    /// <summary>
    /// Hands the base RefreshOrderBook as the REST snapshot loader, together with a subscription to
    /// the top 20 levels every 100 ms.
    /// </summary>
    protected override Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        => SubscribeToFullOrderBook(subscribeType, swInstrument, RefreshOrderBook, () => Stream(subscribeType, swInstrument, "depth20@100ms", Handler<Binance_Depth>("book", swInstrument, OnDepth)));

    /// <summary>
    /// The buyer being the maker means the taker sold.
    /// </summary>
    private async Task OnTrade(SWInstrument swInstrument, Binance_Trade trade)
    {
        // Raw trades fill TradeId and aggregated ones fill AggregateTradeId, so whichever is
        // present becomes the id. TradeTime is in epoch milliseconds.
        var swTrade = new SWTrade
        {
            BobId = Id,
            ExchangeName = ExchangeName,
            SymbolSW = swInstrument.SymbolSW,
            SymbolExchange = swInstrument.SymbolExchange,
            TradeID = (trade.TradeId ?? trade.AggregateTradeId)?.ToString(),
            DateTimeUTC = TimeUtils.DateTimeFromMilliseconds(trade.TradeTime),
            Price = trade.Price,
            Volume = trade.Quantity,
            BuySell = trade.BuyerIsMaker ? BuySell.Sell : BuySell.Buy,
        };
        await PublishTrade(swTrade);
    }

    private async Task OnDepth(SWInstrument swInstrument, Binance_Depth depth)
    {
        // Events are dropped for symbols that have no book in _fullOrderBooks.
        if (_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
        {
            // The event replaces the book wholesale, and only then is a snapshot sent to
            // subscribers.
            await Bootstrap(orderBook, depth);
            await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
        }
    }

    /// <summary>
    /// Each level is a [price, size] pair. The time stamp is the local receipt time, not the
    /// exchange's.
    /// </summary>
    private static Task Bootstrap(OrderBookBase orderBook, Binance_Depth depth)
        => orderBook.BootstrapOrderBookFromFullSnapShot(
            depth.Bids.Select(l => new OrderBookEntry { Price = l[0], Size = l[1] }).ToList(),
            depth.Asks.Select(l => new OrderBookEntry { Price = l[0], Size = l[1] }).ToList(),
            DateTime.UtcNow);

    /// <summary>
    /// A subscription under BinanceStatics.DummyCurrencyConverterSymbolSW gets every spot pair's
    /// converter price, from the all-market mini ticker stream; other symbols are subscribed one by
    /// one.
    /// </summary>
    public override async Task SubscribeToCurrencyConverterPrice(SWSubscribeType subscribeType, string symbolSW, Func<CurrencyConverterPrice, Task> callBack)
    {
        // Any real symbol is handled one by one by the base.
        if (symbolSW != BinanceStatics.DummyCurrencyConverterSymbolSW)
        {
            await base.SubscribeToCurrencyConverterPrice(subscribeType, symbolSW, callBack);
            return;
        }
        var subscribers = _currencyConverterSubscribers.GetOrAdd(symbolSW, _ => new ConcurrentHashSet<Func<CurrencyConverterPrice, Task>>());
        // The shared stream is closed only when the last dummy subscriber leaves; removing an
        // unknown callback does nothing.
        if (subscribeType == SWSubscribeType.Unsubscribe)
        {
            if (subscribers.TryRemove(callBack) && subscribers.IsEmpty)
            {
                await Provider.SubscribeToStream<List<Binance_MiniTicker>>(SWSubscribeType.Unsubscribe, Binance_Market.Spot, "!miniTicker@arr", OnMiniTickers);
            }
            return;
        }
        // A new callback first receives every price already known, so it does not wait for the
        // next event. Duplicate callbacks are ignored.
        if (subscribers.Add(callBack))
        {
            foreach (var price in _currencyConverterPrices.Values)
            {
                await NotifyChangedWithoutBuffers([callBack], price);
            }
            // A count of one means this was the first subscriber, so the shared stream opens now.
            if (subscribers.Count == 1)
            {
                await Provider.SubscribeToStream<List<Binance_MiniTicker>>(SWSubscribeType.Subscribe, Binance_Market.Spot, "!miniTicker@arr", OnMiniTickers);
            }
        }
    }

    private async Task OnMiniTickers(List<Binance_MiniTicker> tickers)
    {
        // If there are no dummy subscribers, allSubscribers stays null and only per-symbol
        // subscribers are told.
        _currencyConverterSubscribers.TryGetValue(BinanceStatics.DummyCurrencyConverterSymbolSW, out var allSubscribers);
        foreach (var ticker in tickers)
        {
            // Mini ticker symbols are matched as spot only, and unknown ones are skipped.
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(new UniqueExchangeSymbol(ticker.Symbol, ExchangeInstrumentKind.Spot), out var swInstrument))
            {
                continue;
            }
            var price = GetOrAddCurrencyConverterPrice(swInstrument);
            price.LastPrice = ticker.Close;
            // Close becomes the last price, and volume keeps its previous value when the event
            // omits it.
            price.BaseCurrency24HrVolume = ticker.Volume ?? price.BaseCurrency24HrVolume;
            if (allSubscribers != null)
            {
                // Each ticker notifies both the dummy set and the symbol's own set, so a callback
                // in both hears it twice.
                await NotifyChangedWithoutBuffers(allSubscribers, price);
            }
            if (_currencyConverterSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChangedWithoutBuffers(subscribers, price);
            }
        }
    }

    private async Task RefreshOrderBook(UniqueExchangeSymbol ues)
    {
        // Fetches a 20-level REST snapshot and rebuilds the book, but only when both the
        // instrument and its book exist.
        if (GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out var swInstrument) && _fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
        {
            await Bootstrap(orderBook, await Provider.GetDepth(MarketOf(swInstrument.ExchangeInstrumentKind), swInstrument.SymbolExchange));
        }
    }
}
