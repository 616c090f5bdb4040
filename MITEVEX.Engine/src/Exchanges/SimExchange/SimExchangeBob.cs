/*
 * Turns the in-process simulated exchange into the engine's common market-data model.
 * UpdateSWInstruments reads the provider's instrument list and publishes its currencies, then one
 * SWInstrument per listing. The socket handlers map each message's exchange symbol back to one of
 * those SWInstruments, update the cached book, trade, price, BBO, metadatum, converter price or
 * candle, and notify that symbol's subscribers. The REST methods fetch the same data on request
 * through the provider. The developer-tool methods pass listing changes straight on to the
 * SimExchangeServer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.WebService.Models;
using BBO = MITEVEX.Engine.Models.Public.BBO;
using Interval = MITEVEX.Models.EngineModels.Interval;
using SWCurrency = MITEVEX.Engine.EngineModels.Public.SWCurrency;
using SWInstrument = MITEVEX.Engine.Models.Public.SWInstrument;
using SWTrade = MITEVEX.Models.EngineModels.SWTrade;
using SWTradeMetadatum = MITEVEX.Models.EngineModels.SWTradeMetadatum;

namespace MITEVEX.Engine.Exchanges.SimExchange
{
    /// <summary>
    /// The simulated exchange's market data in the engine's terms: its listing as currencies and
    /// instruments, and its books, trades, tickers and one-minute candles as full order books,
    /// BBOs, trades, prices, trade metadata, currency-converter prices and market candles. It also
    /// changes the exchange's listing for the developer tools.
    /// </summary>
    public class SimExchangeBob : Bob
    {
        /// <summary>
        /// Maps each engine interval to the exchange's interval string.
        /// PopulateCandleIntervalMappings fills in only one minute; the candle handlers, the socket
        /// lookup and GetMarketCandleHistory all read this map.
        /// </summary>
        private readonly Dictionary<Interval, string> _intervals = new();

        public SimExchangeBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {
        }

        /// <summary>
        /// Cast on every use, so a provider of any other type throws InvalidCastException here.
        /// </summary>
        private SimExchangeMarketDataProvider Provider => (SimExchangeMarketDataProvider)MarketDataProvider;

        /// <summary>
        /// The listing changes at the end of the class go to this server object.
        /// </summary>
        private SimExchangeServer Server => Provider.Server;

        #region Listing

        /// <summary>
        /// Currencies first, so the instruments below find theirs.
        /// </summary>
        protected override async Task UpdateSWInstruments()
        {
            // Copies the values into a list, so later changes to the provider's dictionary don't
            // affect this pass.
            var instruments = Provider.Instruments.Values.ToList();

            var currencies = new SWConcDictionary<string, SWCurrency>();
            // Spot instruments have no settlement currency, so empty names are skipped; Distinct
            // keeps a currency shared by several instruments to one entry.
            foreach (var currency in instruments.SelectMany(i => new[] { i.BaseCurrency, i.QuoteCurrency, i.SettlementCurrency }).Where(c => !string.IsNullOrEmpty(c)).Distinct())
            {
                // The exchange uses the same code as the engine, so both names are set to it.
                currencies.TryAdd(currency, new SWCurrency { BobId = Id, CurrencySW = currency, CurrencyExchange = currency });
            }
            // Published before the instruments, which refer to these currencies.
            await UpdateSWCurrenciesToOnlyAndNotify(currencies);

            var newSWInstruments = new SWConcDictionary<string, SWInstrument>();
            foreach (var info in instruments)
            {
                try
                {
                    // A failure here is logged and skips only this instrument.
                    var swInstrument = CreateSWInstrument(info);
                    // On a clash, the first instrument keeps the SymbolSW and later ones are
                    // dropped with a warning.
                    if (!newSWInstruments.TryAdd(swInstrument.SymbolSW, swInstrument))
                    {
                        await Logger.Warn($"There is a duplicate symbolSW {swInstrument.SymbolSW} in Bob on {ExchangeName}.");
                    }
                }
                catch (Exception ex)
                {
                    await Logger.LogDebugMessageOnce(ex.Message);
                    await Logger.LogWarningMessageOnce($"Could not create SWInstrument for {info.Symbol} on {ExchangeName}. Any data associated with this instrument will be unavailable.");
                }
            }
            // Runs after the loop so that every derivative is handed the complete set of new
            // instruments.
            foreach (var derivative in newSWInstruments.Values.Where(i => i.InstrumentKind != InstrumentKind.Spot).ToList())
            {
                await SetDerivativeDisplayBaseCurrency(newSWInstruments, derivative);
            }
            // Replaces the published list with exactly these instruments.
            await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
        }

        private SWInstrument CreateSWInstrument(SimExchangeInstrumentInfo info)
        {
            // Quantities are always in the base currency, and the BBO comes from ticker messages
            // rather than from the order book.
            var swInstrument = new SWInstrument
            {
                BobId = Id,
                ExchangeName = ExchangeName.SimExchange,
                ExchangeSite = ExchangeSite,
                ExchangeTradingView = "SIMEXCHANGE",
                SymbolExchange = info.Symbol,
                BaseCurrency = info.BaseCurrency,
                QuoteCurrency = info.QuoteCurrency,
                InstrumentKind = info.IsPerpetual ? InstrumentKind.Perpetual : InstrumentKind.Spot,
                ExchangeInstrumentKind = info.IsPerpetual ? ExchangeInstrumentKind.Perpetual : ExchangeInstrumentKind.Spot,
                DefaultQuantityCurrencyType = CurrencyType.Base,
                ExposureCurrencyType = CurrencyType.Base,
                SWInstrumentTradeable = info.Tradeable,
                MinQuantity = info.MinQuantity,
                MaxQuantityLimit = info.MaxQuantityLimit,
                MaxQuantityMarket = info.MaxQuantityMarket,
                PriceStepSize = info.PriceStepSize,
                QuantityStepSize = info.QuantityStepSize,
                PostOnlySupported = info.PostOnlySupported,
                MarketOrdersSupported = info.MarketOrdersSupported,
                CanDoNativeAmendOrder = info.CanDoNativeAmendOrder,
                CanCancelAdvancedOrder = info.CanCancelAdvancedOrder,
                MarginModeRequired = info.MarginModeRequired,
                ReduceOnlyMarketSupported = info.ReduceOnlyMarketSupported,
                SupportedTimeInForce = info.SupportedTimeInForce.ToList(),
                NotifyBBOFromOrderBook = false,
            };
            // Only perpetuals get a settlement currency, and reduce-only is allowed with each time
            // in force they support; a spot instrument leaves both unset.
            if (info.IsPerpetual)
            {
                swInstrument.SettlementCurrency = info.SettlementCurrency;
                swInstrument.ReduceOnlyTIFSupported = info.SupportedTimeInForce.ToList();
            }
            // Sets SymbolSW, which is copied to the TradingView symbol below, so this call must
            // come first.
            SetSymbolSW(swInstrument);
            SetDisplayCurrenciesAndMultiplier(swInstrument, swInstrument.BaseCurrency, swInstrument.QuoteCurrency);
            swInstrument.SymbolTradingView = swInstrument.SymbolSW;
            return swInstrument;
        }

        #endregion

        #region Subscriptions

        /// <summary>
        /// Prices, BBO, trade metadata and converter prices all come from the same ticker stream,
        /// each through its own handler.
        /// </summary>
        protected override Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => Provider.SubscribeToTicker(subscribeType, swInstrument.SymbolExchange, OnTickerForPrices);

        protected override Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => Provider.SubscribeToTicker(subscribeType, swInstrument.SymbolExchange, OnTickerForBBO);

        protected override Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => Provider.SubscribeToTicker(subscribeType, swInstrument.SymbolExchange, OnTickerForTradeMetadata);

        protected override Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => Provider.SubscribeToTicker(subscribeType, swInstrument.SymbolExchange, OnTickerForCurrencyConverter);

        protected override Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => Provider.SubscribeToTrades(subscribeType, swInstrument.SymbolExchange, OnTrade);

        /// <summary>
        /// The book is created before the subscription, so the first snapshot has somewhere to land,
        /// and removed after the unsubscription, so late updates find none and are dropped.
        /// </summary>
        protected override async Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // TryAdd keeps a book that already exists for this SymbolSW. RefreshOrderBook is
                // handed to the book so it can be refilled from REST.
                _fullOrderBooks.TryAdd(swInstrument.SymbolSW, new DoublyLinkedListDictionaryOrderBook(Id, ExchangeName, ExchangeSite, swInstrument.SymbolExchange, swInstrument.ExchangeInstrumentKind, swInstrument.SymbolSW,
                    swInstrument.DefaultQuantityCurrencyType, false, RefreshOrderBook, Logger));
                await Provider.SubscribeToOrderBook(subscribeType, swInstrument.SymbolExchange, OnBook);
            }
            else
            {
                await Provider.SubscribeToOrderBook(subscribeType, swInstrument.SymbolExchange, OnBook);
                _fullOrderBooks.TryRemove(swInstrument.SymbolSW, out _);
            }
        }

        protected override Task SubscribeToMarketCandlesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription, ExchangeCandleSubscription exchangeCandleSubcription)
            => Provider.SubscribeToCandles(subscribeType, exchangeCandleSubcription, OnCandle);

        protected override void PopulateCandleIntervalMappings()
        {
            // One minute is the only interval mapped, so it is the only one reported as supported.
            _intervals[Interval.OneMinute] = SimExchangeCandles.OneMinute;
        }

        public override List<Interval> GetSupportedCandleIntervals(ISWInstrument instrument) => _intervals.Keys.ToList();

        /// <summary>
        /// False for any interval other than one minute.
        /// </summary>
        internal override bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval, SWInstrument instrument, [NotNullWhen(true)] out string exchangeSpecificInterval)
        {
            return _intervals.TryGetValue(interval, out exchangeSpecificInterval!);
        }

        #endregion

        #region Handlers

        private bool TryGetInstrument(string symbolExchange, [NotNullWhen(true)] out SWInstrument? swInstrument)
        {
            // The same exchange symbol is looked up under a different kind for perpetuals and for
            // spot, so the provider's listing decides which kind to use. A symbol the provider
            // doesn't know is tried as spot.
            swInstrument = Provider.Instruments.TryGetValue(symbolExchange, out var info) && info.IsPerpetual
                ? FindInstrument(symbolExchange, ExchangeInstrumentKind.Perpetual)
                : FindInstrument(symbolExchange, ExchangeInstrumentKind.Spot);
            // False when this Bob has no such instrument, for example one whose creation failed;
            // every handler then drops the message.
            return swInstrument != null;
        }

        private SWInstrument? FindInstrument(string symbolExchange, ExchangeInstrumentKind kind)
        {
            return GetSWInstrumentFromUniqueExchangeSymbolInternal(new UniqueExchangeSymbol(symbolExchange, kind), out var swInstrument) ? swInstrument : null;
        }

        private async Task OnBook(SimExchangeBookMessage book)
        {
            // Also drops messages for a symbol whose full book isn't subscribed, since no book
            // exists for it.
            if (!TryGetInstrument(book.Symbol, out var swInstrument) || !_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
            {
                return;
            }
            // Each level is a pair: index 0 is the price and index 1 the size.
            var bids = book.Bids.Select(level => new OrderBookEntry { Price = level[0], Size = level[1] }).ToList();
            var offers = book.Asks.Select(level => new OrderBookEntry { Price = level[0], Size = level[1] }).ToList();
            // Every message is treated as a full snapshot that rebuilds the book; subscribers are
            // told only when the rebuild reports success.
            if (await orderBook.BootstrapOrderBookFromFullSnapShot(bids, offers, book.TimestampUTC))
            {
                await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
            }
        }

        private async Task RefreshOrderBook(UniqueExchangeSymbol ues)
        {
            // A REST snapshot goes through the same path as a socket one.
            await OnBook(await Provider.GetOrderBook(ues.SymbolExchange));
        }

        private async Task OnTrade(SimExchangeTradeMessage trade)
        {
            if (!TryGetInstrument(trade.Symbol, out var swInstrument))
            {
                return;
            }
            // The side is the taker's, so a buyer lifting an offer is recorded as Buy.
            var swTrade = new SWTrade
            {
                BobId = Id,
                ExchangeName = ExchangeName,
                SymbolSW = swInstrument.SymbolSW,
                SymbolExchange = trade.Symbol,
                TradeID = trade.TradeId.ToString(),
                DateTimeUTC = trade.TimestampUTC,
                Price = trade.Price,
                Volume = trade.Quantity,
                BuySell = trade.TakerIsBuy ? BuySell.Buy : BuySell.Sell,
            };
            // The latest trade is cached even when nobody subscribes.
            _swTrades[swInstrument.SymbolSW] = swTrade;
            if (_swTradeSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChanged(subscribers, swTrade.GetDTO());
            }
        }

        private async Task OnTickerForPrices(SimExchangeTickerMessage ticker)
        {
            if (!TryGetInstrument(ticker.Symbol, out var swInstrument))
            {
                return;
            }
            var price = _swPrices.GetOrAdd(swInstrument.SymbolSW, _ => new SWPrice(ExchangeName, ExchangeSite, Id) { SymbolSW = swInstrument.SymbolSW });
            // Zero means the ticker lacks this value, so the previous one is kept.
            if (ticker.LastPrice != 0)
            {
                price.LastPrice = ticker.LastPrice;
            }
            if (ticker.MarkPrice != 0)
            {
                price.MarkPrice = ticker.MarkPrice;
                // No separate index price is given, so the mark price fills both.
                price.IndexPrice = ticker.MarkPrice;
            }
            // Notifies only when the price is dirty and has subscribers. The flag is cleared
            // before sending and stays set while nobody subscribes.
            if (price.IsDirty && _swPriceSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                price.IsDirty = false;
                await NotifyChanged(subscribers, price.GetDTO());
            }
        }

        private async Task OnTickerForBBO(SimExchangeTickerMessage ticker)
        {
            if (!TryGetInstrument(ticker.Symbol, out var swInstrument))
            {
                return;
            }
            var bbo = UpdateBBO(swInstrument, ticker);
            // Every ticker is sent on to subscribers, whether or not the BBO changed.
            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChanged(subscribers, bbo.GetDTO());
            }
        }

        private BBO UpdateBBO(SWInstrument swInstrument, SimExchangeTickerMessage ticker)
        {
            // One BBO per SymbolSW, created on first use and then updated in place.
            var bbo = _bbos.GetOrAdd(swInstrument.SymbolSW, _ => new BBO(ExchangeName, ExchangeSite, Id)
            {
                SymbolSW = swInstrument.SymbolSW,
                SymbolExchange = swInstrument.SymbolExchange,
                ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind,
                SizeCurrencyType = swInstrument.DefaultQuantityCurrencyType,
            });
            // A ticker without a timestamp is stamped with the current time.
            bbo.DateTimeUTC = ticker.TimestampUTC == default ? SWDateTime.UTCNow : ticker.TimestampUTC;
            bbo.Bid = ticker.BestBid;
            bbo.BidSize = ticker.BestBidSize;
            bbo.Offer = ticker.BestAsk;
            bbo.OfferSize = ticker.BestAskSize;
            return bbo;
        }

        private async Task OnTickerForTradeMetadata(SimExchangeTickerMessage ticker)
        {
            if (!TryGetInstrument(ticker.Symbol, out var swInstrument))
            {
                return;
            }
            var metadatum = _swTradeMetadata.GetOrAdd(swInstrument.SymbolSW, _ => new SWTradeMetadatum(ExchangeName, ExchangeSite, Id) { SymbolSW = swInstrument.SymbolSW });
            metadatum.Volume24HrInDefaultCurrency = ticker.Volume24h;
            metadatum.High24Hr = ticker.High24h;
            metadatum.Low24Hr = ticker.Low24h;
            // A fraction, as the other venues give it: last 105 against a 24 h open of 100 gives 0.05.
            metadatum.Change24Hr = ticker.Open24h != 0 ? ticker.LastPrice / ticker.Open24h - 1 : null;
            if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChangedForTradeMetadatumWithCurrencyConversions(subscribers, metadatum.GetDTO());
            }
        }

        private async Task OnTickerForCurrencyConverter(SimExchangeTickerMessage ticker)
        {
            // Tickers with a zero last price are ignored entirely, volume included.
            if (!TryGetInstrument(ticker.Symbol, out var swInstrument) || ticker.LastPrice == 0)
            {
                return;
            }
            var price = GetOrAddCurrencyConverterPrice(swInstrument);
            price.BaseCurrency24HrVolume = ticker.Volume24h;
            // Volume is updated on every ticker, but subscribers hear only of a changed last
            // price.
            if (price.LastPrice != ticker.LastPrice)
            {
                price.LastPrice = ticker.LastPrice;
                if (_currencyConverterSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
                {
                    await NotifyChangedWithoutBuffers(subscribers, price);
                }
            }
        }

        private CurrencyConverterPrice GetOrAddCurrencyConverterPrice(SWInstrument swInstrument)
        {
            // Shared with GetCurrencyConverterPrice, so the socket and REST paths update the same
            // object.
            return _currencyConverterPrices.GetOrAdd(swInstrument.SymbolSW, _ => new CurrencyConverterPrice
            {
                BobId = Id,
                SymbolSW = swInstrument.SymbolSW,
                BaseCurrency = swInstrument.BaseCurrency,
                QuoteCurrency = swInstrument.QuoteCurrency,
            });
        }

        private async Task OnCandle(SimExchangeCandleMessage message)
        {
            if (!TryGetInstrument(message.Symbol, out var swInstrument))
            {
                return;
            }
            // A reverse lookup from the exchange's interval string. An unmapped string gives the
            // default Interval, because FirstOrDefault returns a default pair.
            var interval = _intervals.FirstOrDefault(kvp => kvp.Value == message.Interval).Key;
            var subscription = new SWCandleSubscription { SymbolSW = swInstrument.SymbolSW, Interval = interval };
            // One live candle per symbol and interval, overwritten by every message.
            var candle = _swMarketCandles.GetOrAdd(subscription, _ => CreateMarketCandle(swInstrument, interval));
            Fill(candle, message);
            // Subscribers are told only when the candle reports a change.
            if (candle.IsDirty)
            {
                await NotifyCandle(candle);
            }
        }

        /// <summary>
        /// Copies every field, Final included, so the candle always matches the latest message.
        /// </summary>
        private static void Fill(MarketCandle candle, SimExchangeCandleMessage message)
        {
            candle.StartDateTimeUTC = message.StartUTC;
            candle.Open = message.Open;
            candle.High = message.High;
            candle.Low = message.Low;
            candle.Close = message.Close;
            candle.Volume = message.Volume;
            candle.Final = message.Final;
        }

        /// <summary>
        /// The same copy, for the DTOs built from history.
        /// </summary>
        private static void Fill(MarketCandleDTO candle, SimExchangeCandleMessage message)
        {
            candle.StartDateTimeUTC = message.StartUTC;
            candle.Open = message.Open;
            candle.High = message.High;
            candle.Low = message.Low;
            candle.Close = message.Close;
            candle.Volume = message.Volume;
            candle.Final = message.Final;
        }

        #endregion

        #region REST

        protected override async Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            // Uses the same BBO object and notification as the socket path, fed by a REST ticker
            // instead.
            var bbo = UpdateBBO(swInstrument, await Provider.GetTicker(swInstrument.SymbolExchange));
            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChanged(subscribers, bbo.GetDTO());
            }
        }

        public override async Task<CurrencyConverterPriceDTO> GetCurrencyConverterPrice(string symbolSW)
        {
            // An unknown symbol throws rather than returning a placeholder.
            if (!TryGetSWInstrumentInternal(symbolSW, out var swInstrument))
            {
                throw new Exception($"Could not retrieve SWInstrument from symbolSW {symbolSW} on Exchange {ExchangeName}");
            }
            var ticker = await Provider.GetTicker(swInstrument.SymbolExchange);
            var price = GetOrAddCurrencyConverterPrice(swInstrument);
            // Unlike the socket handler, this stores the REST value even when it is zero and
            // notifies nobody.
            price.LastPrice = ticker.LastPrice;
            price.BaseCurrency24HrVolume = ticker.Volume24h;
            return price.GetDTO();
        }

        public override async Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            var prices = new List<CurrencyConverterPriceDTO>();
            // Spot only, with one REST call at a time; an exception for any instrument ends the
            // whole call.
            foreach (var swInstrument in GetSWInstrumentsInternal().Where(i => i.InstrumentKind == InstrumentKind.Spot))
            {
                prices.Add(await GetCurrencyConverterPrice(swInstrument.SymbolSW));
            }
            return prices;
        }

        public override async Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            if (!TryGetSWInstrumentInternal(symbolSW, out var swInstrument))
            {
                throw new Exception($"Could not retrieve SWInstrument from symbolSW {symbolSW} on Exchange {ExchangeName}");
            }
            // Only a mapped interval gets past this check. The provider call takes no interval, so
            // the history comes back as one-minute candles.
            if (!_intervals.ContainsKey(interval))
            {
                throw new NotImplementedException($"{ExchangeName} does not support the interval {interval}.");
            }
            var candles = await Provider.GetCandles(swInstrument.SymbolExchange, startDateTimeUtc, endDateTimeUtc);
            return candles.Select(message =>
            {
                // Each message gets its own new DTO.
                var dto = CreateMarketCandleDto(swInstrument, interval);
                Fill(dto, message);
                return dto;
            }).ToList();
        }

        /// <summary>
        /// The simulated exchange runs in this process, so its data is stable while it answers.
        /// </summary>
        protected override async Task QueryBobStabilityAndUpdateBobInfo()
        {
            try
            {
                // Any ticker call that answers counts as stable; with no instruments listed, the
                // probe uses an empty symbol.
                await Provider.GetTicker(Provider.Instruments.Keys.FirstOrDefault() ?? string.Empty);
                // Both flags are set on success.
                _bobInfo.PublicRestDataIsStable = true;
                _bobInfo.PublicSocketDataIsStable = true;
            }
            catch (Exception)
            {
                // Only the REST flag is lowered on failure; the socket flag keeps its last value.
                _bobInfo.PublicRestDataIsStable = false;
            }
        }

        #endregion

        #region Listing changes (developer tools)

        /// <summary>
        /// Returns the configuration the server holds now.
        /// </summary>
        public SimExchangeConfig GetCurrentSimExchangeConfig() => Server.GetConfig();

        /// <summary>
        /// These methods pass their calls straight to the server and update none of this Bob's
        /// caches.
        /// </summary>
        public Task AddNewInstrumentToSimExchange(SimulationConfiguration simulationConfiguration, SimExchangeInstrumentConfiguration instrumentConfiguration)
            => Server.AddInstrument(simulationConfiguration, instrumentConfiguration);

        public Task UpdateInstrumentMetadataOnSimExchange(string symbolExchange, SimExchangeInstrumentConfiguration instrumentConfiguration)
            => Server.UpdateInstrumentMetadata(symbolExchange, instrumentConfiguration);

        public Task SetInstrumentTradeableOnSimExchange(string symbolExchange, bool tradeable)
            => Server.SetInstrumentTradeable(symbolExchange, tradeable);

        public Task DelistInstrumentFromSimExchange(string symbolExchange)
            => Server.DelistInstrument(symbolExchange);

        /// <summary>
        /// Stops or restarts the simulated market's own trading on an instrument; accounts' orders
        /// still match against its resting quotes.
        /// </summary>
        public Task SetSimulationTradingHaltedOnSimExchange(string symbolExchange, bool halted)
            => Server.SetTradingHalted(symbolExchange, halted);

        /// <summary>
        /// Exposes the persistence layer's serialiser options, so outside callers can use the same
        /// settings.
        /// </summary>
        public static JsonSerializerOptions GetPersistenceJsonOptions() => SimExchangePersistence.GetJsonOptions();

        #endregion
    }
}
