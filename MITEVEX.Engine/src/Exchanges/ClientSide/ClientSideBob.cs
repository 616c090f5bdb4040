/*
 * Feeds a Bob with market data from a ClientSideMarketDataProvider instead of its own exchange
 * connection. Subscribe calls are forwarded to the provider by SymbolSW, and the provider pushes
 * updates back through the IClientSidePublicPipeline handlers once Init has registered this
 * instance. Each handler returns early after disposal, stores the latest value in a base-class
 * cache keyed by SymbolSW, then notifies that symbol's subscribers. Full order books are rebuilt
 * locally from delta streams: SubscribeToFullOrderBookInternal must create the book before deltas
 * are applied, and each applied update yields a fresh snapshot for subscribers. On Binance,
 * currency converter prices share one dummy upstream symbol.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Engine.Exchanges.Binance;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.ClientSide
{
    public class ClientSideBob : Bob, IClientSidePublicPipeline
    {
        /// <summary>
        /// Supplies the Id passed to the base constructor and the exchange name and site; Dispose
        /// sets it to null.
        /// </summary>
        private BobDTO _apiBob;

        /// <summary>
        /// Casts on each access, so the provider given to the constructor must be a
        /// ClientSideMarketDataProvider or the first use throws InvalidCastException.
        /// </summary>
        private ClientSideMarketDataProvider ClientSideMarketDataProvider => (ClientSideMarketDataProvider)MarketDataProvider;

        /// <summary>
        /// Holds the most recent pushed snapshot per symbol and then per CurrencyType; a later
        /// snapshot for the same pair overwrites the earlier one, and Dispose clears it.
        /// </summary>
        private SWConcDictionary<string, SWConcDictionary<CurrencyType, OrderBookSnapshot>> _fullOrderBookSnapshots = new();

        public ClientSideBob(BobDTO apiBob, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(apiBob.Id, marketDataProvider, exchangeServicePackage)
        {
            _apiBob = apiBob;
        }
        /// <summary>
        /// The null-conditional makes ExchangeName and ExchangeSite return the enum default after
        /// Dispose has set _apiBob to null.
        /// </summary>
        public override ExchangeName ExchangeName => _apiBob?.ExchangeName ?? default;

        public override ExchangeSite ExchangeSite => _apiBob?.ExchangeSite ?? default;


        public override async Task Init()
        {
            await base.Init();
            // The base initialisation runs first; only after this registration can the provider
            // call the pipeline handlers below on this instance.
            ClientSideMarketDataProvider.RegisterClientSidePipeLine(this);
        }

        protected override async Task UpdateSWCurrencies()
        {
            await HandleCurrencies(ClientSideMarketDataProvider.ExchangeCurrencies);
        }

        private async Task HandleCurrencies(List<SWCurrencyDTO> swCurrencies)
        {
            if (_disposed)
            {
                return;
            }
            // A fresh dictionary is built on every call and handed over whole; if two entries
            // share a CurrencySW, TryAdd keeps the first and drops the rest.
            SWConcDictionary<string, SWCurrency> newCurrencies = new();
            swCurrencies.ForEach(x =>
            {
                newCurrencies.TryAdd(x.CurrencySW, new SWCurrency(x));
            });
            await UpdateSWCurrenciesToOnlyAndNotify(newCurrencies);
        }

        protected override async Task UpdateSWInstruments()
        {
            await HandleInstruments(ClientSideMarketDataProvider.ExchangeInstruments);
        }

        private async Task HandleInstruments(List<SWInstrumentDTO> swInstruments)
        {
            if (_disposed)
            {
                return;
            }
            // Same pattern as currencies: a new map keyed by SymbolSW, where the first of any
            // duplicate symbols wins.
            SWConcDictionary<string, SWInstrument> swid = new();
            swInstruments.ForEach(x =>
            {
                swid.TryAdd(x.SymbolSW, new SWInstrument(x));
            });
            await UpdateSWInstrumentsToOnlyAndNotify(swid);
        }


        public override async Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            List<CurrencyConverterPrice> ccps = await ClientSideMarketDataProvider.TryGetAllCurrencyConverterPricesForVolumeMapping(_apiBob.Id);
            // Each returned price overwrites the cached one for its SymbolSW before the DTO list
            // is returned in provider order.
            ccps.ForEach(x => _currencyConverterPrices[x.SymbolSW] = x);
            return ccps.Select(x => x.GetDTO()).ToList();
        }

        public override async Task<CurrencyConverterPriceDTO> GetCurrencyConverterPrice(string symbolSW)
        {
            // A null result leaves the cache untouched and is passed back to the caller as null.
            CurrencyConverterPrice? ccp = await ClientSideMarketDataProvider.GetCurrencyConverterPrice(_apiBob.Id, symbolSW);
            if (ccp != null)
            {
                _currencyConverterPrices[ccp.SymbolSW] = ccp;
                return ccp.GetDTO();
            }
            return null;
        }


        /// <summary>
        /// Nothing is fetched here; this class gets BBO values through HandleBBO.
        /// </summary>
        protected override Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            return Task.CompletedTask;
        }

        public override async Task SubscribeToCurrencyConverterPrice(SWSubscribeType subscribeType, string symbolSW, Func<CurrencyConverterPrice?, Task> callBack)
        {
            // Exchanges other than Binance use the base helper, with
            // SubscribeToCurrencyConverterPriceInternal as the upstream call and the converter
            // price cache.
            if (ExchangeName != ExchangeName.BINANCE)
            {
                await SubscribeToGenericMarketDataTopicWithoutBuffer(_currencyConverterSubscribers, subscribeType, symbolSW, callBack, SubscribeToCurrencyConverterPriceInternal, _currencyConverterPrices);
            }
            else if (subscribeType == SWSubscribeType.SUBSCRIBE)
            {
                // On Binance, the first callback for a symbol creates its set and subscribes
                // upstream to the shared dummy symbol rather than to symbolSW, so each newly seen
                // symbol repeats that dummy subscription.
                if (!_currencyConverterSubscribers.TryGetValue(symbolSW, out ConcurrentHashSet<Func<CurrencyConverterPrice?, Task>>? subscribers))
                {
                    subscribers = new ConcurrentHashSet<Func<CurrencyConverterPrice?, Task>> { callBack };
                    _currencyConverterSubscribers.TryAdd(symbolSW, subscribers);
                    await ClientSideMarketDataProvider.SubscribeToCurrencyConverterPrice(subscribeType, BinanceStatics.DummyCurrencyConverterSymbolSW);
                }
                else if (!subscribers.Contains(callBack))
                {
                    // A later callback is only added locally; if anyone is subscribed to the dummy
                    // symbol itself, every cached price is replayed to those dummy callbacks, not
                    // to the new one, so three cached prices mean three notifications.
                    subscribers.Add(callBack);
                    if (_currencyConverterSubscribers.TryGetValue(BinanceStatics.DummyCurrencyConverterSymbolSW, out ConcurrentHashSet<Func<CurrencyConverterPrice?, Task>>? dummyCallbacks))
                    {
                        foreach (CurrencyConverterPrice? currencyConverterPrice in _currencyConverterPrices.Values)
                        {
                            await NotifyChangedWithoutBuffers(dummyCallbacks, currencyConverterPrice);
                        }
                    }
                }
            }
            else
            {
                // Unsubscribing on Binance only removes the callback and drops the symbol's set
                // once it is empty; no upstream call is made here.
                if (_currencyConverterSubscribers.TryGetValue(symbolSW, out ConcurrentHashSet<Func<CurrencyConverterPrice?, Task>>? subscribers))
                {
                    subscribers.TryRemove(callBack);
                    if (subscribers.Count == 0)
                    {
                        _currencyConverterSubscribers.TryRemove(symbolSW, out _);
                    }
                }
            }
        }

        protected override async Task SubscribeToBobInfoUpstream(SWSubscribeType subscribeType)
        {
            await ClientSideMarketDataProvider.SubscribeToSymbollessChannel(subscribeType, SWChannel.BOB_INFO_SNAPSHOT);
        }

        protected override async Task SubscribeToRestRequestFeedbackUpstream(SWSubscribeType subscribeType)
        {
            await ClientSideMarketDataProvider.SubscribeToSymbollessChannel(subscribeType, SWChannel.REST_REQUEST_FEEDBACK);
        }

        protected override async Task SubscribeToRateLimitUpdatesUpstream(SWSubscribeType subscribeType)
        {
            await ClientSideMarketDataProvider.SubscribeToSymbollessChannel(subscribeType, SWChannel.RATE_LIMIT_UPDATE);
        }

        protected override async Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await ClientSideMarketDataProvider.SubscribeToSWBBO(subscribeType, swInstrument.SymbolSW);
        }

        protected override async Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await ClientSideMarketDataProvider.SubscribeToSWPrices(subscribeType, swInstrument.SymbolSW);
        }

        protected override async Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await ClientSideMarketDataProvider.SubscribeToSWTrades(subscribeType, swInstrument.SymbolSW);
        }

        protected override async Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await ClientSideMarketDataProvider.SubscribeToSWTradeMetadata(subscribeType, swInstrument.SymbolSW);
        }


        protected override async Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // On subscribe, the book is created once per symbol with RefreshFullOrderBook as its
            // refresh hook, but the upstream delta subscription is sent on every call, even when
            // the book already exists.
            if (subscribeType == SWSubscribeType.SUBSCRIBE)
            {
                if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out OrderBookBase? orderBook))
                {
                    orderBook = new DoublyLinkedListDictionaryOrderBook(Id, ExchangeName, ExchangeSite, swInstrument.SymbolExchange, swInstrument.ExchangeInstrumentKind, swInstrument.SymbolSW, swInstrument.DefaultQuantityCurrencyType, true, RefreshFullOrderBook, Logger);
                    _fullOrderBooks.TryAdd(swInstrument.SymbolSW, orderBook);
                }
                await ClientSideMarketDataProvider.SubscribeToSWFullOrderBookDeltas(subscribeType, swInstrument.SymbolSW);
            }
            else
            {
                // Upstream is unsubscribed before the book is removed; after removal, any late
                // deltas are dropped by the book lookup in HandleFullOrderbookDeltas.
                await ClientSideMarketDataProvider.SubscribeToSWFullOrderBookDeltas(subscribeType, swInstrument.SymbolSW);
                _fullOrderBooks.TryRemove(swInstrument.SymbolSW, out _);
            }
        }

        protected override async Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await ClientSideMarketDataProvider.SubscribeToCurrencyConverterPrice(subscribeType, swInstrument.SymbolSW);
        }

        protected override async Task SubscribeToMarketCandlesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription, ExchangeCandleSubscription exchangeCandleSubcription)
        {
            await ClientSideMarketDataProvider.SubscribeToMarketCandles(subscribeType, swInstrument.SymbolSW);
        }

        async Task IClientSidePublicPipeline.HandleBBO(BBODTO bbo)
        {
            if (_disposed)
            {
                return;
            }
            // Replaces the cached BBO for the symbol, then passes the incoming DTO to that
            // symbol's buffered subscribers, if there are any.
            _bbos[bbo.SymbolSW] = new BBO(bbo);
            if (_bboSubscribers.TryGetValue(bbo.SymbolSW, out SWConcDictionary<Func<BBODTO, Task>, SWBuffer<BBODTO>>? subscribers))
            {
                await NotifyChanged(subscribers, bbo);
            }
        }

        async Task IClientSidePublicPipeline.HandleSWPrice(SWPriceDTO swp)
        {
            if (_disposed)
            {
                return;
            }
            // Same cache-then-notify sequence as HandleBBO, applied to prices.
            _swPrices[swp.SymbolSW] = new SWPrice(swp);
            if (_swPriceSubscribers.TryGetValue(swp.SymbolSW, out SWConcDictionary<Func<SWPriceDTO, Task>, SWBuffer<SWPriceDTO>>? subscribers))
            {
                await NotifyChanged(subscribers, swp);
            }
        }

        async Task IClientSidePublicPipeline.HandleSWTrade(SWTradeDTO swt)
        {
            if (_disposed)
            {
                return;
            }
            // Only the latest trade per symbol is kept in the cache; each trade is still passed on
            // to subscribers.
            _swTrades[swt.SymbolSW] = new SWTrade(swt);
            if (_swTradeSubscribers.TryGetValue(swt.SymbolSW, out SWConcDictionary<Func<SWTradeDTO, Task>, SWBuffer<SWTradeDTO>>? subscribers))
            {
                await NotifyChanged(subscribers, swt);
            }
        }

        async Task IClientSidePublicPipeline.HandleSWTradeMetadatum(SWTradeMetadatumDTO tm)
        {
            if (_disposed)
            {
                return;
            }
            // Same cache-then-notify sequence, applied to trade metadata.
            _swTradeMetadata[tm.SymbolSW] = new SWTradeMetadatum(tm);
            if (_swTradeMetadataSubscribers.TryGetValue(tm.SymbolSW, out SWConcDictionary<Func<SWTradeMetadatumDTO, Task>, SWBuffer<SWTradeMetadatumDTO>>? subscribers))
            {
                await NotifyChanged(subscribers, tm);
            }
        }

        async Task IClientSidePublicPipeline.HandleFullOrderbookSnapshots(OrderBookSnapshot obs)
        {
            if (_disposed)
            {
                return;
            }
            // The snapshot is stored even when the instrument is unknown; only the subscriber
            // notification below needs the instrument to be found.
            if (!_fullOrderBookSnapshots.TryGetValue(obs.SymbolSW, out SWConcDictionary<CurrencyType, OrderBookSnapshot>? currencyTypes))
            {
                currencyTypes = [];
                _fullOrderBookSnapshots.TryAdd(obs.SymbolSW, currencyTypes);
            }
            currencyTypes[obs.CurrencyType] = obs;
            if (!TryGetSWInstrumentInternal(obs.SymbolSW, out SWInstrument? swInstrument))
            {
                return;
            }
            await DoOBSConversionsAndNotifySubscribers(swInstrument, obs, _fullOrderBookSubscribers);
        }

        async Task IClientSidePublicPipeline.HandleFullOrderbookDeltas(SWOrderBookUpdate obs)
        {
            if (_disposed)
            {
                return;
            }
            // Deltas are dropped unless a book was created by a subscribe call and the symbol
            // resolves to a known instrument.
            if (!_fullOrderBooks.TryGetValue(obs.SymbolSW, out OrderBookBase? orderBook) || !TryGetSWInstrumentInternal(obs.SymbolSW, out SWInstrument? swInstrument))
            {
                return;
            }
            DateTime nowUtc = SWDateTime.UTCNow;
            // A SNAPSHOT update replaces the book's contents; if bootstrapping reports failure,
            // nothing is sent to subscribers.
            if (obs.OBUpdateType == OrderbookUpdateType.SNAPSHOT)
            {
                if (!await orderBook.BootstrapOrderBookFromFullSnapShot(obs.Bids, obs.Offers, nowUtc))
                {
                    return;
                }
            }
            else
            {
                // In an incremental update, size-zero levels are deletions and run before any
                // inserts, bids before offers. For example, bids at 100 with size 0 and at 101
                // with size 2 delete 100 and then insert or update 101.
                foreach (OrderBookEntry bid in obs.Bids.Where(b => b.Size == 0))
                {
                    await orderBook.DeleteBid(bid, nowUtc);
                }
                foreach (OrderBookEntry offer in obs.Offers.Where(b => b.Size == 0))
                {
                    await orderBook.DeleteOffer(offer, nowUtc);
                }
                foreach (OrderBookEntry bid in obs.Bids.Where(b => b.Size != 0))
                {
                    await orderBook.InsertOrUpdateBid(bid, nowUtc);
                }
                foreach (OrderBookEntry offer in obs.Offers.Where(b => b.Size != 0))
                {
                    await orderBook.InsertOrUpdateOffer(offer, nowUtc);
                }
            }
            // Subscribers receive a snapshot of the whole book after the update, not the delta; a
            // null snapshot ends the call without notifying.
            OrderBookSnapshot? obs1 = await orderBook.GetOrderBookSnapshot();
            if (obs1 == null)
            {
                return;
            }
            await DoOBSConversionsAndNotifySubscribers(swInstrument, obs1, _fullOrderBookSubscribers);
        }

        async Task IClientSidePublicPipeline.HandleCurrencyConverterPrice(CurrencyConverterPrice ccp)
        {
            if (_disposed)
            {
                return;
            }
            // Caches the price, notifies the callbacks for its own symbol, and on Binance also
            // notifies the dummy-symbol callbacks, so those receive every converter price that
            // arrives.
            _currencyConverterPrices[ccp.SymbolSW] = ccp;
            if (_currencyConverterSubscribers.TryGetValue(ccp.SymbolSW, out ConcurrentHashSet<Func<CurrencyConverterPrice?, Task>>? callbacks))
            {
                await NotifyChangedWithoutBuffers(callbacks, ccp);
            }
            if (ExchangeName == ExchangeName.BINANCE && _currencyConverterSubscribers.TryGetValue(BinanceStatics.DummyCurrencyConverterSymbolSW, out ConcurrentHashSet<Func<CurrencyConverterPrice?, Task>>? dummyCallbacks))
            {
                await NotifyChangedWithoutBuffers(dummyCallbacks, ccp);
            }
        }

        async Task IClientSidePublicPipeline.HandleMarketCandle(MarketCandleDTO mc)
        {
            if (_disposed)
            {
                return;
            }
            // Candles are not cached here; each DTO is wrapped in a MarketCandle and handed to the
            // base NotifyCandle.
            await NotifyCandle(new MarketCandle(mc));
        }

        async Task IClientSidePublicPipeline.HandleBobInfo(BobInfoDTO bobInfo)
        {
            if (_disposed)
            {
                return;
            }
            // The DTO is stamped with this node's id before it goes onto the feed.
            await _bobInfoFeed.Publish(bobInfo.Stamp(EngineStatics.NodeId));
        }

        async Task IClientSidePublicPipeline.HandleRestRequestFeedback(List<RestRequestFeedbackDTO> feedback)
        {
            if (_disposed)
            {
                return;
            }
            // Each entry is stamped and published separately, in list order, so an empty list
            // publishes nothing.
            foreach (RestRequestFeedbackDTO feedbackEntry in feedback)
            {
                await _restRequestFeedbackFeed.Publish(feedbackEntry.Stamp(EngineStatics.NodeId));
            }
        }

        async Task IClientSidePublicPipeline.HandleRateLimit(RateLimitSnapshotDTO rateLimit)
        {
            if (_disposed)
            {
                return;
            }
            await _rateLimitFeed.Publish(rateLimit.Stamp(EngineStatics.NodeId));
        }

        private async Task RefreshFullOrderBook(UniqueExchangeSymbol ues)
        {
            // Called by an order book that needs a refresh: the exchange symbol is mapped back to
            // an instrument and a SUBSCRIBE for deltas is sent again; an unknown symbol does
            // nothing.
            if (GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
                await ClientSideMarketDataProvider.SubscribeToSWFullOrderBookDeltas(SWSubscribeType.SUBSCRIBE, swInstrument.SymbolSW);
        }

        public override void Dispose()
        {
            // After this, ExchangeName and ExchangeSite return their defaults; the snapshot cache
            // is cleared before the base class disposes its own state.
            _apiBob = null;
            _fullOrderBookSnapshots.Clear();
            base.Dispose();
        }
    }
}
