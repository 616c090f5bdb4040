/*
 * Maps Gate spot market data into the engine's instruments, tickers, trades, order books and
 * candles, on top of the VenueTickerBob base. Instruments come from the provider's currency pairs,
 * and ticker and trade messages are converted one by one and handed to the base class's publishing
 * helpers. Each subscribed book is seeded from a REST snapshot and then kept current from the
 * update stream. _bookUpdateIds holds the last update id applied for each SymbolSW, so a gap can
 * be spotted and the book rebuilt. Candle intervals are read from _intervals, which stays empty
 * until PopulateCandleIntervalMappings runs.
 */
using System.Diagnostics.CodeAnalysis;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using Interval = MITEVEX.Models.EngineModels.Interval;
using SWInstrument = MITEVEX.Engine.Models.Public.SWInstrument;
using SWTrade = MITEVEX.Models.EngineModels.SWTrade;

namespace MITEVEX.Engine.Exchanges.GateIO
{
    /// <summary>
    /// Gate's tradable spot pairs in the engine's terms, with their tickers, trades, books (a REST
    /// snapshot then the 100 ms updates) and candles.
    /// </summary>
    public class GateIOBob : VenueTickerBob
    {
        /// <summary>
        /// Engine interval to Gate's interval text; filled only by PopulateCandleIntervalMappings
        /// and read by every candle method below.
        /// </summary>
        private readonly Dictionary<Interval, string> _intervals = new();
        /// <summary>
        /// The last update id each SymbolSW's book reflects, set by Bootstrap and by each fully
        /// applied update; with no entry, the next update rebuilds the book.
        /// </summary>
        private readonly SWConcDictionary<string, long> _bookUpdateIds = new();

        public GateIOBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {
        }

        /// <summary>
        /// The cast only works when the base was given a GateIOMarketDataProvider; with any other
        /// provider it throws InvalidCastException on first use.
        /// </summary>
        private GateIOMarketDataProvider Provider => (GateIOMarketDataProvider)MarketDataProvider;

        protected override Task<List<SWInstrument>> LoadSWInstruments()
        {
            // Only pairs whose TradeStatus is Tradable become instruments, and their Id, Base and
            // Quote are taken as non-null.
            return Task.FromResult(Provider.CurrencyPairs.Values.Where(p => p.TradeStatus == TradeStatusEnum.Tradable).Select(pair =>
                NewSWInstrument(pair.Id!, pair.Base!, pair.Quote!, ExchangeInstrumentKind.Spot, InstrumentKind.Spot, swInstrument =>
                {
                    swInstrument.ExchangeTradingView = "GATEIO";
                    swInstrument.MinQuantity = pair.MinBaseAmount;
                    swInstrument.MinValue = pair.MinQuoteAmount;
                    swInstrument.MinValueCurrency = pair.Quote;
                    swInstrument.MaxValueLimit = pair.MaxQuoteAmount;
                    // Precision counts decimals, so an AmountPrecision of 4 gives a quantity step
                    // of 0.0001.
                    swInstrument.QuantityStepSize = DecimalsToStepSize(pair.AmountPrecision);
                    swInstrument.PriceStepSize = DecimalsToStepSize(pair.Precision);
                    swInstrument.PostOnlySupported = true;
                    swInstrument.SupportedTimeInForce = [TimeInForce.GoodTillCancel, TimeInForce.ImmediateOrCancel, TimeInForce.FillOrKill];
                })).ToList());
        }

        /// <summary>
        /// 2 decimals give a step of 0.01.
        /// </summary>
        private static decimal DecimalsToStepSize(int decimals) => 1m / (decimal)Math.Pow(10, decimals);

        /// <summary>
        /// BidSize and AskSize are filled only when the ticker is a GateIO_Ticker_Info, so tickers
        /// passed as plain GateIOTicker leave them null. Gate gives the change in percent, so 2.5
        /// becomes 0.025.
        /// </summary>
        private static VenueTicker ToVenueTicker(GateIOTicker ticker) => new()
        {
            Symbol = ticker.CurrencyPair ?? "",
            Kind = ExchangeInstrumentKind.Spot,
            LastPrice = ticker.Last,
            Bid = ticker.HighestBid,
            Ask = ticker.LowestAsk,
            BidSize = (ticker as GateIO_Ticker_Info)?.HighestSize,
            AskSize = (ticker as GateIO_Ticker_Info)?.LowestSize,
            Volume24h = ticker.BaseVolume,
            High24h = ticker.High24h,
            Low24h = ticker.Low24h,
            Change24h = ticker.ChangePercentage / 100,
        };

        protected override async Task<List<VenueTicker>> LoadTickers(SWInstrument? swInstrument)
        {
            // With no instrument every spot ticker is fetched; otherwise the single ticker is
            // wrapped in a one-item list so both paths are mapped the same way.
            var tickers = swInstrument == null ? await Provider.GetAllSpotTickersInfo() : [await Provider.GetSingleSpotTickerInfo(swInstrument.SymbolExchange)];
            return tickers.Select(ToVenueTicker).ToList();
        }

        protected override Task SubscribeToTickers(SWSubscribeType subscribeType, SWInstrument swInstrument, Func<VenueTicker, Task> handler)
            => Provider.SubscribeToSpotTicker(subscribeType, swInstrument.SymbolExchange, ForVenueTickers<GateIOTicker>(handler, ToVenueTicker));

        protected override Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => Provider.SubscribeToSpotTrades(subscribeType, swInstrument.SymbolExchange, Handler<GateIOTrade>("trades", swInstrument, OnTrade));

        protected override async Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await SubscribeToFullOrderBook(subscribeType, swInstrument, RefreshOrderBook, () => Provider.SubscribeToSpotOrderbook100ms(subscribeType, swInstrument.SymbolExchange, Handler<GateIOOrderBookUpdate>("book", swInstrument, OnBookUpdate)));
            // The stored id is dropped on unsubscribe, so a later subscription starts from a fresh
            // snapshot and is not compared against a stale id.
            if (subscribeType == SWSubscribeType.Unsubscribe)
            {
                _bookUpdateIds.TryRemove(swInstrument.SymbolSW, out _);
            }
        }

        private async Task OnTrade(SWInstrument swInstrument, GateIOTrade trade)
        {
            // A null CreateTimeMs gives the Unix epoch, the long cast drops any fractional
            // milliseconds, and any side other than "buy" counts as a sell.
            var swTrade = new SWTrade
            {
                BobId = Id,
                ExchangeName = ExchangeName,
                SymbolSW = swInstrument.SymbolSW,
                SymbolExchange = swInstrument.SymbolExchange,
                TradeID = trade.Id,
                DateTimeUTC = TimeUtils.DateTimeFromMilliseconds((long)(trade.CreateTimeMs ?? 0)),
                Price = trade.Price ?? 0,
                Volume = trade.Amount ?? 0,
                BuySell = trade.Side == "buy" ? BuySell.Buy : BuySell.Sell,
            };
            await PublishTrade(swTrade);
        }

        /// <summary>
        /// The first update, and any update that skips ids, starts the book again from a REST
        /// snapshot; updates the snapshot already holds are dropped.
        /// </summary>
        private async Task OnBookUpdate(SWInstrument swInstrument, GateIOOrderBookUpdate update)
        {
            // Updates for a symbol whose book is not held in _fullOrderBooks are ignored.
            if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
            {
                return;
            }
            // With no stored id, or a first id past the next expected one, updates were missed.
            // With 100 stored, an update starting at 103 triggers a snapshot, while one starting
            // at 101 is applied straight away.
            if (!_bookUpdateIds.TryGetValue(swInstrument.SymbolSW, out long lastUpdateId) || update.FirstUpdateId > lastUpdateId + 1)
            {
                lastUpdateId = await Bootstrap(swInstrument, orderBook);
            }
            // Drops updates that the snapshot or earlier updates already cover. With a snapshot at
            // 110, an update ending at 105 is skipped, while one spanning 108 to 112 is applied in
            // full.
            if (update.LastUpdateId <= lastUpdateId)
            {
                return;
            }
            var timestampUTC = TimeUtils.DateTimeFromMilliseconds(update.Time);
            foreach (var bid in update.Bids.Select(l => new OrderBookEntry { Price = l[0], Size = l[1] }))
            {
                // A size of 0 deletes the level and any other size sets it. If the book rejects a
                // change, the method stops without storing the new id, so the next update's first
                // id lies past the stored id plus one and the book is rebuilt.
                if (!await (bid.Size == 0 ? orderBook.DeleteBid(bid, timestampUTC) : orderBook.InsertOrUpdateBid(bid, timestampUTC))) return;
            }
            foreach (var offer in update.Asks.Select(l => new OrderBookEntry { Price = l[0], Size = l[1] }))
            {
                if (!await (offer.Size == 0 ? orderBook.DeleteOffer(offer, timestampUTC) : orderBook.InsertOrUpdateOffer(offer, timestampUTC))) return;
            }
            // The id is stored only once every level is applied, and only then do subscribers get
            // a snapshot of the changed book.
            _bookUpdateIds[swInstrument.SymbolSW] = update.LastUpdateId;
            await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
        }

        /// <summary>
        /// Replaces the whole book with the REST snapshot, stamped with the snapshot's current
        /// time. It stores the snapshot's id and returns it, so OnBookUpdate can compare the
        /// pending update against it.
        /// </summary>
        private async Task<long> Bootstrap(SWInstrument swInstrument, OrderBookBase orderBook)
        {
            var snapshot = await Provider.GetSpotOrderbookSnapshot(swInstrument.SymbolExchange);
            await orderBook.BootstrapOrderBookFromFullSnapShot(
                snapshot.Bids.Select(l => new OrderBookEntry { Price = l[0], Size = l[1] }).ToList(),
                snapshot.Asks.Select(l => new OrderBookEntry { Price = l[0], Size = l[1] }).ToList(),
                TimeUtils.DateTimeFromMilliseconds(snapshot.Current));
            _bookUpdateIds[swInstrument.SymbolSW] = snapshot.Id;
            return snapshot.Id;
        }

        /// <summary>
        /// Reseeds from REST only when both the instrument and a held book are found for the
        /// symbol; otherwise it does nothing. It is the refresh callback given to
        /// SubscribeToFullOrderBook.
        /// </summary>
        private async Task RefreshOrderBook(UniqueExchangeSymbol ues)
        {
            if (GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out var swInstrument) && _fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
            {
                await Bootstrap(swInstrument, orderBook);
            }
        }

        protected override void PopulateCandleIntervalMappings()
        {
            _intervals[Interval.OneMinute] = "1m";
            _intervals[Interval.FiveMinute] = "5m";
            _intervals[Interval.FifteenMinute] = "15m";
            _intervals[Interval.ThirtyMinute] = "30m";
            _intervals[Interval.OneHour] = "1h";
            _intervals[Interval.FourHours] = "4h";
            _intervals[Interval.EightHours] = "8h";
            _intervals[Interval.OneDay] = "1d";
            // Gate's weekly interval is the text "7d".
            _intervals[Interval.OneWeek] = "7d";
        }

        /// <summary>
        /// Every instrument gets the same list.
        /// </summary>
        public override List<Interval> GetSupportedCandleIntervals(ISWInstrument instrument) => _intervals.Keys.ToList();

        internal override bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval, SWInstrument instrument, [NotNullWhen(true)] out string exchangeSpecificInterval)
        {
            return _intervals.TryGetValue(interval, out exchangeSpecificInterval!);
        }

        /// <summary>
        /// Each row is [start seconds, quote volume, close, high, low, open, base volume, closed].
        /// </summary>
        public override async Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            // An unknown symbol or an interval missing from _intervals throws before any request
            // is sent.
            if (!TryGetSWInstrumentInternal(symbolSW, out var swInstrument))
            {
                throw new Exception($"Could not retrieve SWInstrument from symbolSW {symbolSW} on Exchange {ExchangeName}");
            }
            if (!_intervals.TryGetValue(interval, out var gateInterval))
            {
                throw new NotImplementedException($"{ExchangeName} does not support the interval {interval}.");
            }
            var rows = await Provider.GetCandleStickHistory(swInstrument.SymbolExchange, gateInterval, interval, startDateTimeUtc, endDateTimeUtc);
            return rows.Select(row =>
            {
                var dto = CreateMarketCandleDto(swInstrument, interval);
                // The start is in seconds. row[1], the quote volume, is not used, and Volume takes
                // the base volume at index 6.
                dto.StartDateTimeUTC = TimeUtils.DateTimeFromSeconds(ConversionHelper.ParseInto<long>(row[0]));
                dto.Close = ConversionHelper.ParseInto<decimal>(row[2]);
                dto.High = ConversionHelper.ParseInto<decimal>(row[3]);
                dto.Low = ConversionHelper.ParseInto<decimal>(row[4]);
                dto.Open = ConversionHelper.ParseInto<decimal>(row[5]);
                dto.Volume = ConversionHelper.ParseInto<decimal>(row[6]);
                // Final only when an eighth element exists and is exactly "true"; shorter rows
                // count as not final.
                dto.Final = row.Count > 7 && row[7] == "true";
                return dto;
            }).ToList();
        }
    }
}
