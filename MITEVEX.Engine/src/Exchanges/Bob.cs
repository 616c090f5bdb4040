/*
 * Bob is an abstract per-exchange hub that turns a market data provider's instrument and currency
 * lists into keyed SWInstrument and SWCurrency tables. It also fans live market data (BBO, prices,
 * trades, trade metadata, candles, orderbook snapshots and deltas, converter prices) out to
 * subscriber callbacks, mostly through one buffer per callback. Init must run first: it creates
 * the buffers and feeds, hooks the provider's events, initialises the provider and the exchange
 * currency converter, and starts a self-rearming stability timer. Subscriptions are counted per
 * symbol: the first callback starts the exchange-side subscription, later ones are replayed the
 * cached last value, and the last unsubscribe tears it down. Orderbook snapshots are converted
 * between currency types on the way out, and delta streams come from timers that diff successive
 * snapshots. Dispose sets _disposed, which stops every Notify method, and then releases buffers,
 * timers, feeds and event handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ConcurrentCollections;
using NuGet.Versioning;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;
using ExchangeSite = MITEVEX.WebService.Models.ExchangeSite;
using ExchangeName = MITEVEX.WebService.Models.ExchangeName;
using SWCurrency = MITEVEX.Engine.EngineModels.Public.SWCurrency;
using SWInstrument = MITEVEX.Engine.Models.Public.SWInstrument;
using SWTrade = MITEVEX.Models.EngineModels.SWTrade;
using SWTradeMetadatum = MITEVEX.Models.EngineModels.SWTradeMetadatum;
using Interval = MITEVEX.Models.EngineModels.Interval;
using BBO = MITEVEX.Engine.Models.Public.BBO;
using MITEVEX.Engine.Components;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// Subclasses must supply UpdateSWInstruments and ForceBBOUpdateViaRest_Internal, and may
    /// override the virtual Subscribe...Internal hooks. The base versions of those hooks only log a
    /// one-time warning, so a topic that a subclass does not override accepts subscribers but never
    /// produces data for them.
    /// </summary>
    public abstract class Bob : IEngineBob
    {
        /// <summary>
        /// Set only by Dispose and never reset. NotifyChanged, NotifyChangedWithoutBuffers and the
        /// delta timer all check it, so once it is true nothing more is enqueued or invoked and the
        /// instance cannot be brought back into service.
        /// </summary>
        protected bool _disposed;
        protected ILogger Logger;
        /// <summary>
        /// Created in Init with PassAlongCurrenciesUpdated as its consumer. It is null until then,
        /// so UpdateSWCurrenciesToOnlyAndNotify needs Init to have run first.
        /// </summary>
        protected SWSingleActionBuffer<SWCurrencyNotification> _swCurrenciesUpdatedBuffer;
        protected SWSingleActionBuffer<SWInstrumentsNotification> _swInstrumentsUpdatedBuffer;
        /// <summary>
        /// Holds the Id, exchange name and site, and PublicSocketDataIsStable. Its IsDirty flag
        /// decides whether NotifyBobInfoChanged publishes anything.
        /// </summary>
        protected BobInfo _bobInfo;
        protected readonly IEngineExchangeServicePackage _exchangeServicePackage;
        /// <summary>
        /// The three origin-scoped feeds are built in Init and are null before it.
        /// SubscribeToBobInfo and SubscribeToRateLimitUpdates return false while their feed is
        /// still null.
        /// </summary>
        protected OriginScopedFeed<RestRequestFeedbackDTO> _restRequestFeedbackFeed;
        protected OriginScopedFeed<RateLimitSnapshotDTO> _rateLimitFeed;
        protected OriginScopedFeed<BobInfoDTO> _bobInfoFeed;

        public int Id => _bobInfo.Id;
        /// <summary>
        /// Virtual so a subclass can report a different name. The value also selects the converter
        /// in GetExchangeCurrencyConverter and appears in every buffer name and log message.
        /// </summary>
        public virtual ExchangeName ExchangeName => _bobInfo.ExchangeName;
        public virtual ExchangeSite ExchangeSite => _bobInfo.ExchangeSite;
        public IEngineMarketDataProviderBase MarketDataProvider { get; private set; }
        /// <summary>
        /// Assigned in Init only after MarketDataProvider.Init has completed. Instruments added
        /// before that point skip TryAddSingleExchangeRateNode because that call is made through a
        /// null-conditional.
        /// </summary>
        public ExchangeCurrencyConverter ExchangeCurrencyConverter { get; protected set; }

        /// <summary> Contains all SWCurrencies </summary>
        private SWConcDictionary<string, SWCurrency> _swCurrencies { get; set; } = new();
        /// <summary> All Exchange specific currencies to their respective mapping to a SWCurrency </summary>
        private SWConcDictionary<string, SWCurrency> _exchangeCurrency_to_SWCurrency { get; set; } = new();

        /// <summary> Contains all SWInstruments </summary>
        private SWConcDictionary<string, SWInstrument> _swInstruments { get; set; } = new();
        /// <summary> Unique key to make lookup for SWInstruments </summary>
        private SWConcDictionary<UniqueExchangeSymbol, SWInstrument> _uniqueExchangeSymbol_SWInstruments { get; set; } = new();

        /// <summary> Key: symbolSW, Value: (Key callback, Value BBO Buffer) </summary>
        protected SWConcDictionary<string, SWConcDictionary<Func<BBODTO, Task>, SWBuffer<BBODTO>>> _bboSubscribers = new();
        /// <summary> Key: symbolSW, Value: BBO </summary>
        protected SWConcDictionary<string, BBO> _bbos = new();

        /// <summary> Key: currency or Key: currency + dataCurrency, Value: CurrencyConverter callback </summary>
        protected SWConcDictionary<string, ConcurrentHashSet<Func<CurrencyConverterPrice, Task>>> _currencyConverterSubscribers = new();
        /// <summary> Key: currency or Key: currency + dataCurrency, Value: CurrencyConverterPrice </summary>
        protected SWConcDictionary<string, CurrencyConverterPrice> _currencyConverterPrices = new();

        /// <summary> Key: symbolSW, Value: (Key callback, Value Buffer) </summary>
        protected SWConcDictionary<string, SWConcDictionary<Func<SWPriceDTO, Task>, SWBuffer<SWPriceDTO>>> _swPriceSubscribers = new();
        /// <summary> Key: symbolSW, Value: SWPrice </summary>
        protected SWConcDictionary<string, SWPrice> _swPrices = new();

        /// <summary> Key: symbolSW, Value: (Key callback, Value Buffer) </summary>
        protected SWConcDictionary<string, SWConcDictionary<Func<SWTradeDTO, Task>, SWBuffer<SWTradeDTO>>> _swTradeSubscribers = new();
        /// <summary> Key: symbolSW, Value: SWTrade </summary>
        protected SWConcDictionary<string, SWTrade> _swTrades = new();

        /// <summary> Key: symbolSW, Value: (Key callback, Value Buffer) </summary>
        protected SWConcDictionary<string, SWConcDictionary<Func<SWTradeMetadatumDTO, Task>, SWBuffer<SWTradeMetadatumDTO>>> _swTradeMetadataSubscribers = new();
        /// <summary> Key: symbolSW, Value: SWTradeMetadatum </summary>
        protected SWConcDictionary<string, SWTradeMetadatum> _swTradeMetadata = new();

        /// <summary> Key: symbolSW, Value: (Key callback, Value Buffer) </summary>
        protected SWConcDictionary<string, SWConcDictionary<SWOrderBookSubscription, SWBuffer<OrderBookSnapshot>>> _fullOrderBookSubscribers = new();
        /// <summary> Key: symbolSW, Value: Orderbook </summary>
        protected SWConcDictionary<string, OrderBookBase> _fullOrderBooks = new();

        /// <summary> Key: symbolSW, Value: (Key callback, Value Buffer) </summary>
        protected SWConcDictionary<string, SWConcDictionary<SWOrderBookDeltasSubscription, SWBuffer<SWOrderBookUpdate>>> _fullOrderBookDeltasSubscribers = new();

        /// <summary> Key: SWCandleSubscription, Value: (Key callback, Value Buffer) </summary>
        protected SWConcDictionary<
            SWCandleSubscription,
            SWConcDictionary<Func<MarketCandleDTO, Task>, SWBuffer<MarketCandleDTO>>> _swMarketCandleSubscribers = new();
        /// <summary> Key: SWCandleSubscription, Value: MarketCandle </summary>
        protected SWConcDictionary<SWCandleSubscription, MarketCandle> _swMarketCandles = new();

        /// <summary>
        /// Callbacks for currency-set changes, run one after another by PassAlongCurrenciesUpdated
        /// from the all-items buffer. Because this is a set, subscribing the same delegate twice
        /// keeps a single entry.
        /// </summary>
        protected ConcurrentHashSet<Func<SWCurrencyNotification, Task>> _swCurrenciesUpdatedSubscribers = new();
        /// <summary>
        /// Same role as the currency subscriber set, but for instrument-set notifications delivered
        /// by PassAlongInstrumentsUpdated.
        /// </summary>
        protected ConcurrentHashSet<Func<SWInstrumentsNotification, Task>> _swInstrumentsUpdatedSubscribers = new();

        /// <summary>
        /// Base currencies listed here skip prefix and suffix display derivation.
        /// SetDerivativeDisplayBaseCurrency copies base and quote unchanged and returns early for
        /// them. The match uses the HashSet's default comparer, which is exact and case-sensitive.
        /// </summary>
        HashSet<string> _manualOverrideDisplayCurrencies = new() { "1000X" };

        /// <summary>
        /// Filled by SetupMultiplierPrefixesForDisplay during Init. Each key is the prefix text and
        /// each value is its display multiplier. HandlePrefixes walks the entries from the largest
        /// multiplier down.
        /// </summary>
        public Dictionary<string, int> MultiplierPrefixesForDisplay { get; set; } = new();
        /// <summary>
        /// Empty by default and never filled in this class. HandleSuffixes only has an effect if a
        /// subclass adds entries, each with the same text-to-multiplier meaning as the prefixes.
        /// </summary>
        public Dictionary<string, int> MultiplierSuffixesForDisplay { get; set; } = new();
        /// <summary>
        /// Maps an upper-cased raw base currency to the display base chosen for it. Entries are
        /// added with TryAdd, so the first mapping recorded for a base wins and later, different
        /// ones are ignored.
        /// </summary>
        public Dictionary<string, string> BaseToDisplayBaseCurrencyMapping { get; set; } = new();

        /// <summary>
        /// The only timeIntervalMilliseconds values the generic CreateSWBuffer accepts; any other
        /// value, for example 500, throws. Orderbook, delta and candle buffers are built by other
        /// overloads and bypass this check.
        /// </summary>
        private HashSet<int> _supportedSubscriptionTimeIntervalsMs = new() { 0, 100, 1_000 };

        /// <summary>
        /// One stream state per delta subscription. The dictionary is keyed by the subscription
        /// object itself, so the equality of SWOrderBookDeltasSubscription decides whether two
        /// subscribe calls share a timer and baseline.
        /// </summary>
        private SWConcDictionary<SWOrderBookDeltasSubscription, DeltaStreamState> _deltaStreams = new();
        /// <summary>
        /// Delay between stability ticks. SetupBobStabilityTimer reads it when arming the timer and
        /// every tick reads it again when rearming, so a subclass that changes it affects the next
        /// rearm.
        /// </summary>
        protected int _bobStabilityIntervalMilliseconds = 10_000;

        /// <summary>
        /// The provider may be null when computing name and site, which then fall back to their
        /// defaults, but Init dereferences MarketDataProvider and so needs a real provider. The
        /// service package is dereferenced immediately to obtain the logger.
        /// </summary>
        public Bob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage)
        {
            _bobInfo = new(id, marketDataProvider?.ExchangeName ?? default, marketDataProvider?.ExchangeSite ?? default);
            MarketDataProvider = marketDataProvider;
            _exchangeServicePackage = exchangeServicePackage;
            Logger = exchangeServicePackage.Logger;
        }

        /// <summary>
        /// The order of steps matters. Buffers and feeds are created before the provider's events
        /// are hooked, so a handler fired during MarketDataProvider.Init finds them. The events are
        /// hooked before that Init call, so updates raised while it runs still reach Bob. The
        /// converter is created only after the provider is initialised. The stability timer starts
        /// afterwards, and the final step publishes BobInfo if it is dirty.
        /// </summary>
        public virtual async Task Init()
        {
            await Logger.Debug($"Initializing Bob for {ExchangeName.ToString()} {ExchangeSite.ToString()}");
            // Runs before the event hooks, so the prefix table is already filled when the first
            // instrument update can trigger display-currency derivation.
            SetupMultiplierPrefixesForDisplay();
            PopulateCandleIntervalMappings();
            // Both change-notification buffers are all-items buffers, unlike the last-item buffers
            // used for BBO and prices, so each add, update or delete batch reaches subscribers.
            _swCurrenciesUpdatedBuffer = _exchangeServicePackage.BufferManager.CreateAllItemsBuffer<SWCurrencyNotification>(PassAlongCurrenciesUpdated, $"Bob|{ExchangeName}|SWCurrenciesUpdated");
            _swInstrumentsUpdatedBuffer = _exchangeServicePackage.BufferManager.CreateAllItemsBuffer<SWInstrumentsNotification>(PassAlongInstrumentsUpdated, $"Bob|{ExchangeName}|SWInstrumentsUpdated");

            // This feed receives a snapshot function and a cache key by Id, and the rate-limit
            // feed receives the equivalents. The rest-request feedback feed below gets neither,
            // since it has no current state to report.
            _bobInfoFeed = new OriginScopedFeed<BobInfoDTO>(
                subscribeToUpstreamChannel: SubscribeToBobInfoUpstream,
                bufferManager: _exchangeServicePackage.BufferManager,
                bufferName: $"Bob|{ExchangeName}|BobInfoUpdated",
                logger: Logger,
                getSnapshot: GetBobInfoSnapshot,
                getUpstreamCacheKey: x => x.Id.ToString()
            );

            _restRequestFeedbackFeed = new OriginScopedFeed<RestRequestFeedbackDTO>(
                subscribeToUpstreamChannel: SubscribeToRestRequestFeedbackUpstream,
                bufferManager: _exchangeServicePackage.BufferManager,
                bufferName: $"Bob|{ExchangeName}|RestRequestFeedback",
                logger: Logger
            );

            _rateLimitFeed = new OriginScopedFeed<RateLimitSnapshotDTO>(
                subscribeToUpstreamChannel: SubscribeToRateLimitUpdatesUpstream,
                bufferManager: _exchangeServicePackage.BufferManager,
                bufferName: $"Bob|{ExchangeName}|RateLimitsUpdated",
                logger: Logger,
                getSnapshot: GetRateLimitSnapshots,
                getUpstreamCacheKey: x => x.RateLimitModelUniqueId
            );

            // Each handler attached here is async void and catches its own exceptions, because
            // nothing thrown inside it could reach the provider that raises the event.
            MarketDataProvider.ExchangeInstrumentsUpdated += this._marketDataProvider_ExchangeInstrumentsUpdated;
            MarketDataProvider.ExchangeCurrenciesUpdated += this._marketDataProvider_ExchangeCurrenciesUpdated;
            MarketDataProvider.BosSocketStabilityReport += OnBosSocketStabilityReport;
            MarketDataProvider.OnRestRequestFeedback += MarketDataProvider_OnRestRequestFeedback;
            // SyncContext is reached through the provider's Requestor and may be null. In that
            // case no rate-limit changes are forwarded, and GetRateLimitSnapshots returns an empty
            // list.
            if (SyncContext != null)
            {
                SyncContext.OnRateLimitChanged += SyncContext_OnRateLimitChanged;
            }

            await this.MarketDataProvider.Init();

            // The converter is chosen by ExchangeName. A name without a case throws
            // NotImplementedException here, which aborts Init before the stability timer is
            // started.
            this.ExchangeCurrencyConverter = GetExchangeCurrencyConverter()!;
            await this.ExchangeCurrencyConverter.Init();
            SetupBobStabilityTimer();
            await Logger.Debug($"Initialized Bob for {ExchangeName.ToString()} {ExchangeSite.ToString()}");
            // Publishes only when _bobInfo.IsDirty is set.
            await NotifyBobInfoChanged();
        }

        /// <summary>
        /// Called from the provider's ExchangeInstrumentsUpdated handler.
        /// UpdateSWInstrumentsToOnlyAndNotify is the base helper that replaces the instrument table
        /// and notifies subscribers.
        /// </summary>
        protected abstract Task UpdateSWInstruments();

        public abstract Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping();

        /// <summary>
        /// Callbacks are awaited one at a time. A callback that throws ends the loop for that
        /// notification, and the exception propagates to the buffer that invoked this method.
        /// </summary>
        private async Task PassAlongInstrumentsUpdated(SWInstrumentsNotification args)
        {
            foreach (var callback in _swInstrumentsUpdatedSubscribers)
            {
                await callback(args);
            }
        }
        private async Task PassAlongCurrenciesUpdated(SWCurrencyNotification args)
        {
            foreach (var callback in _swCurrenciesUpdatedSubscribers)
            {
                await callback(args);
            }
        }

        #region Public SWCurrency methods

        /// <summary>
        /// Builds a fresh DTO for each stored currency on every call.
        /// </summary>
        public List<SWCurrencyDTO> GetSWCurrencies()
        {
            return _swCurrencies.Select(x => x.Value.GetDTO()).ToList();
        }

        /// <summary>
        /// swCurrency is set to null when the key is absent.
        /// </summary>
        public bool TryGetSWCurrency(string currencySW, out SWCurrencyDTO swCurrency)
        {
            swCurrency = null;
            if (_swCurrencies.TryGetValue(currencySW, out var sWCurrency))
            {
                swCurrency = sWCurrency.GetDTO();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any subscribeType other than Subscribe is treated as an unsubscribe. Removing a callback
        /// that was never added does nothing.
        /// </summary>
        public void SubscribeToSWCurrenciesDeltas(
            SWSubscribeType subscribeType,
            Func<SWCurrencyNotification, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                _swCurrenciesUpdatedSubscribers.Add(callback);
            }
            else
            {
                _swCurrenciesUpdatedSubscribers.TryRemove(callback);
            }
        }

        #endregion

        #region Private SWCurrency methods

        /// <summary>
        /// An async void event handler, so every exception must be caught here. A failure while
        /// logging is swallowed as well, so the handler never throws back into the provider.
        /// </summary>
        protected async void _marketDataProvider_ExchangeCurrenciesUpdated(object sender, EventArgs e)
        {
            try
            {
                await UpdateSWCurrencies();
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(_marketDataProvider_ExchangeCurrenciesUpdated));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Empty by default. A subclass overrides it to build the complete currency set and pass it
        /// to UpdateSWCurrenciesToOnlyAndNotify.
        /// </summary>
        protected virtual async Task UpdateSWCurrencies()
        {
        }

        /// <summary>
        /// The argument is the complete desired set, and anything missing from it is deleted. The
        /// table is updated first, then the exchange-to-SW lookup is rebuilt from it, and only then
        /// is the notification enqueued, so subscribers react after the lookups already reflect the
        /// new set.
        /// </summary>
        protected async Task UpdateSWCurrenciesToOnlyAndNotify(SWConcDictionary<string, SWCurrency> newSWCurrencies)
        {
            var notification = UpdateSWCurrenciesDictionaryAndReturnNotification(newSWCurrencies);
            await UpdateSWCurrencyLookupList();
            await _swCurrenciesUpdatedBuffer.Enqueue(notification);
        }

        /// <summary>
        /// Example: the table holds BTC and ETH and the new set holds a changed BTC and SOL. BTC is
        /// updated in place, so the existing object is kept, and it is reported only if Update left
        /// it dirty. SOL is inserted and reported. ETH is removed and listed in Deleted. Unchanged
        /// entries are not reported at all.
        /// </summary>
        private SWCurrencyNotification UpdateSWCurrenciesDictionaryAndReturnNotification(SWConcDictionary<string, SWCurrency> newSWCurrencies)
        {
            var notification = new SWCurrencyNotification();
            // Create and Update
            foreach (var kvp in newSWCurrencies)
            {
                if (_swCurrencies.TryGetValue(kvp.Key, out var currentSWInstrument))
                {
                    currentSWInstrument.Update(kvp.Value);
                    if (currentSWInstrument.IsDirty)
                    {
                        currentSWInstrument.IsDirty = false;
                        notification.AddedOrUpdated.Add(currentSWInstrument.GetDTO());
                    }
                }
                else
                {
                    // The incoming object itself becomes the live table entry. Its IsDirty flag is
                    // cleared so the next merge reports it only if it changes.
                    _swCurrencies[kvp.Key] = kvp.Value;
                    kvp.Value.IsDirty = false;
                    notification.AddedOrUpdated.Add(kvp.Value.GetDTO());
                }
            }

            // Remove Only
            foreach (var kvp in _swCurrencies.Where(kvp => !newSWCurrencies.ContainsKey(kvp.Key)).ToList())
            {
                // The Where is materialised with ToList before anything is removed, so the table
                // is not being enumerated while entries are taken out of it.
                _swCurrencies.TryRemove(kvp.Key, out _);
                notification.Deleted.Add(kvp.Value.GetDTO());
            }

            return notification;
        }


        /// <summary>
        /// Rebuilds the lookup from the whole table, keyed by CurrencyExchange. When two currencies
        /// share an exchange code, the first one enumerated is kept and a warning is logged. The
        /// finished map is applied with a single UpdateToOnly call rather than entry by entry.
        /// </summary>
        private async Task UpdateSWCurrencyLookupList()
        {
            var newLookups = new SWConcDictionary<string, SWCurrency>();
            foreach (var changedSWInstrument in _swCurrencies.Values)
            {
                if (!newLookups.TryAdd(changedSWInstrument.CurrencyExchange, changedSWInstrument))
                {
                    await Logger.Warn($"There is a duplicate currencyExchange {changedSWInstrument.CurrencyExchange} in Bob for {ExchangeName.ToString()}. You might want to look at how to ensure uniqueness to the lookup.");
                }
            }
            _exchangeCurrency_to_SWCurrency.UpdateToOnly(newLookups);
        }

        /// <summary>
        /// Finds only the exchange codes that were present at the last lookup rebuild, which
        /// happens inside UpdateSWCurrenciesToOnlyAndNotify.
        /// </summary>
        public bool TryGetSWCurrencyFromExchangeCurrency(string exchangeCurrency, out SWCurrencyDTO swCurrency)
        {
            swCurrency = null;
            if (_exchangeCurrency_to_SWCurrency.TryGetValue(exchangeCurrency, out var sWCurrency))
            {
                swCurrency = sWCurrency.GetDTO();
                return true;
            }
            return false;
        }

        #endregion

        #region Public SWInstrument methods

        public bool HasSWInstruments => !_swInstruments.IsEmpty;

        /// <summary>
        /// Returns DTOs, whereas GetSWInstrumentsInternal returns the stored SWInstrument objects
        /// themselves.
        /// </summary>
        public List<SWInstrumentDTO> GetSWInstruments()
        {
            return _swInstruments.Select(x => x.Value.GetDTO()).ToList();
        }

        public List<SWInstrument> GetSWInstrumentsInternal()
        {
            return _swInstruments.Select(x => x.Value).ToList();
        }

        /// <summary>
        /// swInstrument is set to null when symbolSW is not in the table.
        /// </summary>
        public bool TryGetSWInstrument(string symbolSW, out SWInstrumentDTO swInstrument)
        {
            if (_swInstruments.TryGetValue(symbolSW, out var sWInstrument))
            {
                swInstrument = sWInstrument.GetDTO();
                return true;
            }
            swInstrument = null;
            return false;
        }

        /// <summary>
        /// The lookup every subscribe path uses first. An unknown symbolSW makes those paths throw,
        /// even when the call is an unsubscribe.
        /// </summary>
        public bool TryGetSWInstrumentInternal(string symbolSW, out SWInstrument swInstrument)
        {
            return _swInstruments.TryGetValue(symbolSW, out swInstrument);
        }

        /// <summary>
        /// Any subscribeType other than Subscribe removes the callback, and removing an absent
        /// callback is a no-op.
        /// </summary>
        public void SubscribeToSWInstrumentDeltas(
            SWSubscribeType subscribeType,
            Func<SWInstrumentsNotification, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                _swInstrumentsUpdatedSubscribers.Add(callback);
            }
            else
            {
                _swInstrumentsUpdatedSubscribers.TryRemove(callback);
            }
        }

        #endregion

        #region Private SWInstrument methods

        /// <summary>
        /// Same error-containment pattern as the currency handler: it is async void, so every
        /// exception is caught and logged, and a logging failure is swallowed.
        /// </summary>
        protected async void _marketDataProvider_ExchangeInstrumentsUpdated(object sender, EventArgs e)
        {
            try
            {
                await UpdateSWInstruments();
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(_marketDataProvider_ExchangeInstrumentsUpdated));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The instrument counterpart of UpdateSWCurrenciesToOnlyAndNotify. It merges the table,
        /// rebuilds the lookup by unique exchange symbol, then enqueues the notification.
        /// </summary>
        protected async Task UpdateSWInstrumentsToOnlyAndNotify(SWConcDictionary<string, SWInstrument> newSWInstruments)
        {
            var notification = UpdateSWInstrumentsDictionaryAndReturnNotification(newSWInstruments);
            await UpdateSWInstrumentLookupList();
            await _swInstrumentsUpdatedBuffer.Enqueue(notification);
        }

        /// <summary>
        /// Merges exactly as the currency version does. The extra step is that newly inserted
        /// instruments are also registered with the exchange currency converter, while instruments
        /// that are only updated are not registered again.
        /// </summary>
        private SWInstrumentsNotification UpdateSWInstrumentsDictionaryAndReturnNotification(SWConcDictionary<string, SWInstrument> newSWInstruments)
        {
            var notification = new SWInstrumentsNotification();
            // Create and Update
            foreach (var kvp in newSWInstruments)
            {
                if (_swInstruments.TryGetValue(kvp.Key, out var currentSWInstrument))
                {
                    currentSWInstrument.Update(kvp.Value);
                    if (currentSWInstrument.IsDirty)
                    {
                        currentSWInstrument.IsDirty = false;
                        notification.AddedOrUpdated.Add(currentSWInstrument.GetDTO());
                    }
                }
                else
                {
                    _swInstruments[kvp.Key] = kvp.Value;
                    kvp.Value.IsDirty = false;

                    // Uses a null-conditional because the converter is assigned late in Init. An
                    // instrument inserted before that point gets no exchange rate node from this
                    // call.
                    this.ExchangeCurrencyConverter?.TryAddSingleExchangeRateNode(kvp.Value);

                    notification.AddedOrUpdated.Add(kvp.Value.GetDTO());
                }
            }

            // Remove Only
            foreach (var kvp in _swInstruments.Where(kvp => !newSWInstruments.ContainsKey(kvp.Key)).ToList())
            {
                _swInstruments.TryRemove(kvp.Key, out _);
                notification.Deleted.Add(kvp.Value.GetDTO());
            }

            return notification;
        }

        /// <summary>
        /// The key pairs SymbolExchange with ExchangeInstrumentKind, so the same exchange symbol
        /// string can be stored separately for different instrument kinds. swInstrument ends up
        /// holding TryGetValue's result, which is the default value when no entry is found.
        /// </summary>
        public bool GetSWInstrumentFromUniqueExchangeSymbolInternal(UniqueExchangeSymbol ues, out SWInstrument swInstrument)
        {
            swInstrument = new SWInstrument() { BobId = Id };
            return _uniqueExchangeSymbol_SWInstruments.TryGetValue(ues, out swInstrument);
        }

        /// <summary>
        /// Rebuilt from the whole instrument table on every update. When two instruments share both
        /// SymbolExchange and kind, the first one enumerated keeps the slot and a warning is
        /// logged.
        /// </summary>
        private async Task UpdateSWInstrumentLookupList()
        {
            var newLookups = new SWConcDictionary<UniqueExchangeSymbol, SWInstrument>();
            foreach (var changedSWInstrument in _swInstruments.Values)
            {
                var ues = new UniqueExchangeSymbol(changedSWInstrument.SymbolExchange, changedSWInstrument.ExchangeInstrumentKind);
                if (!newLookups.TryAdd(ues, changedSWInstrument))
                {
                    await Logger.Warn($"There is a duplicate symbolExchange {changedSWInstrument.SymbolExchange} in Bob for {ExchangeName.ToString()}. You might want to look at how to ensure uniqueness to the lookup.");
                }
            }
            _uniqueExchangeSymbol_SWInstruments.UpdateToOnly(newLookups);
        }

        /// <summary>
        /// Announces instruments that a subclass marked IsDirty after editing them in place, and
        /// clears each flag inside the Select. ToList makes that Select run exactly once. Deleted
        /// is left empty because nothing is removed here.
        /// </summary>
        public void InvokeSWInstrumentsUpdated()
        {
            var notification = new SWInstrumentsNotification()
            {
                // Create and Update
                AddedOrUpdated = _swInstruments.Values.Where(x => x.IsDirty).Select(x => { x.IsDirty = false; return x.GetDTO(); }).ToList(),
            };
            _swInstrumentsUpdatedBuffer.Enqueue(notification);
        }

        /// <summary>
        /// The keys are the decimal powers of ten from 100 to 10,000,000, written as text. TryAdd
        /// keeps any entry already present under the same key.
        /// </summary>
        private void SetupMultiplierPrefixesForDisplay()
        {
            // Eg 1000PEPE (on Binance) --> PEPE with multiplier of 1000
            MultiplierPrefixesForDisplay.TryAdd("100", 100);
            MultiplierPrefixesForDisplay.TryAdd("1000", 1000);
            MultiplierPrefixesForDisplay.TryAdd("10000", 10000);
            MultiplierPrefixesForDisplay.TryAdd("100000", 100000);
            MultiplierPrefixesForDisplay.TryAdd("1000000", 1000000);
            MultiplierPrefixesForDisplay.TryAdd("10000000", 10000000);

        }

        /// <summary>
        /// For this exchange, for this Derivative:
        ///     - Finds the corresponding spot 
        ///     - Sets the SWDisplayBaseCurrency on both to a derived value
        ///     - Sets the SWDisplayQuoteCurrency on both to the Quote
        ///     - Sets the multiplier for display.
        ///
        /// Gotcha: This assumption is wrong for instruments with Inverse payoff kinds (since their quotes will focus on SettlementCurrency) and I've not implemented the converse to work on inverse payoff as yet.
        /// 
        /// </summary>
        /// <returns></returns>
        protected virtual async Task SetDerivativeDisplayBaseCurrency(SWConcDictionary<string, SWInstrument> newSWInstruments, SWInstrument deriv, bool logMessage = false)
        {
            // The defaults are set first, so every early return leaves the derivative showing its
            // own base and quote.
            deriv.SWDisplayBaseCurrency = deriv.BaseCurrency;
            deriv.SWDisplayQuoteCurrency = deriv.QuoteCurrency;
            if (_manualOverrideDisplayCurrencies.Contains(deriv.BaseCurrency)) { return; }

            // Upper-cased only for matching and for building the spot key without the prefix. The
            // stripped display base is cut from the original-case BaseCurrency.
            string baseSpotCurrency = deriv.BaseCurrency.ToUpper();
            var quoteCurrency = deriv.QuoteCurrency;

            // Prefixes are tried before suffixes. Suffixes are consulted only when no prefix led
            // to a matching spot instrument.
            if (await HandlePrefixes(newSWInstruments, deriv, baseSpotCurrency, quoteCurrency, logMessage))
            {
                return;
            }
            if (await HandleSuffixes(newSWInstruments, deriv, baseSpotCurrency, quoteCurrency, logMessage))
            {
                return;
            }
        }

        /// <summary>
        /// Example with base 1000PEPE and quote USDT. Multipliers are tried largest first, and
        /// 10000 does not match, so 1000 is tried before 100. With prefix 1000, baseExPrefix is
        /// PEPE, and if PEPEUSDT exists the derivative displays PEPE/USDT with multiplier 1000. If
        /// a spot 1000PEPEUSDT exists, it gets the same display too. If neither spot exists, the
        /// loop moves on to prefix 100, whose stripped base is 0PEPE.
        /// </summary>
        private async Task<bool> HandlePrefixes(SWConcDictionary<string, SWInstrument> newSWInstruments, SWInstrument deriv, string baseCurrency, string quoteCurrency, bool logMessage)
        {
            foreach (var (prefix, multiplier) in MultiplierPrefixesForDisplay.OrderByDescending(x => x.Value))
            {
                if (baseCurrency.StartsWith(prefix.ToUpper()))
                {
                    // The prefix length is taken from the original-case base, which has the same
                    // length as the upper-cased copy that matched.
                    var baseExPrefix = deriv.BaseCurrency.Substring(prefix.Length);
                    var spotWithPrefix = baseExPrefix + quoteCurrency;
                    var spotWithPrefixFound = false;
                    // The spot key is the stripped base followed by the quote, the same shape
                    // CreateSpotSymbolSW produces for spot instruments.
                    if (newSWInstruments.TryGetValue(spotWithPrefix, out var spotCoin))
                    {
                        SetDisplayCurrenciesAndMultiplier(deriv, baseExPrefix, quoteCurrency, multiplier);
                        BaseToDisplayBaseCurrencyMapping.TryAdd(baseCurrency, baseExPrefix);
                        if (logMessage)
                        {
                            await Logger.LogInfoMessageOnce($"---------- Set derivative base currency for display to {baseExPrefix} for {deriv.SymbolSW} on {ExchangeName}.");
                        }
                        spotWithPrefixFound = true;
                    }
                    // This second lookup finds a spot listed under the full prefixed name. When
                    // found, both the spot and the derivative are relabelled to the stripped base
                    // and multiplier.
                    var spotWithoutPrefix = baseCurrency + quoteCurrency;
                    if (newSWInstruments.TryGetValue(spotWithoutPrefix, out SWInstrument spotCoinWithoutPrefix))
                    {
                        SetDisplayCurrenciesAndMultiplier(deriv, baseExPrefix, quoteCurrency, multiplier);
                        if (logMessage)
                        {
                            await Logger.LogInfoMessageOnce($"---------- Set derivative base currency for display to {baseExPrefix} for {deriv.SymbolSW} on {ExchangeName}.");
                        }
                        SetDisplayCurrenciesAndMultiplier(spotCoinWithoutPrefix, baseExPrefix, quoteCurrency, multiplier);
                        if (logMessage)
                        {
                            await Logger.LogInfoMessageOnce($"---------- Set spot base currency for display to {baseExPrefix} for {deriv.SymbolSW} on {ExchangeName}.");
                        }
                        BaseToDisplayBaseCurrencyMapping.TryAdd(baseCurrency, baseExPrefix);
                        spotWithPrefixFound = true;
                    }
                    // Stops at the first prefix for which either spot lookup succeeded. A prefix
                    // that matches the text but has no spot on either key falls through to shorter
                    // prefixes.
                    if (spotWithPrefixFound)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Mirrors HandlePrefixes using EndsWith and the suffix table. For instance, if a subclass
        /// added suffix K with multiplier 1000, base PEPEK would be stripped to PEPE and looked up
        /// as PEPE plus the quote.
        /// </summary>
        private async Task<bool> HandleSuffixes(SWConcDictionary<string, SWInstrument> newSWInstruments, SWInstrument deriv, string baseCurrency, string quoteCurrency, bool logMessage)
        {
            foreach (var (suffix, multiplier) in MultiplierSuffixesForDisplay.OrderByDescending(x => x.Value))
            {
                if (baseCurrency.EndsWith(suffix.ToUpper()))
                {
                    // The range [..^n] drops the last n characters, where n is the suffix length.
                    var baseExSuffix = deriv.BaseCurrency[..^suffix.Length];
                    var spotWithSuffix = baseExSuffix + quoteCurrency;
                    var spotWithSuffixFound = false;
                    if (newSWInstruments.TryGetValue(spotWithSuffix, out var spotCoin))
                    {
                        SetDisplayCurrenciesAndMultiplier(deriv, baseExSuffix, quoteCurrency, multiplier);
                        BaseToDisplayBaseCurrencyMapping.TryAdd(baseCurrency, baseExSuffix);
                        if (logMessage)
                        {
                            await Logger.LogInfoMessageOnce($"---------- Set derivative base currency for display to {baseExSuffix} for {deriv.SymbolSW} on {ExchangeName}.");
                        }
                        spotWithSuffixFound = true;
                    }

                    var spotWithoutSuffix = baseCurrency + quoteCurrency;
                    if (newSWInstruments.TryGetValue(spotWithoutSuffix, out SWInstrument spotCoinWithoutSuffix))
                    {
                        SetDisplayCurrenciesAndMultiplier(deriv, baseExSuffix, quoteCurrency, multiplier);
                        if (logMessage)
                        {
                            await Logger.LogInfoMessageOnce($"---------- Set derivative base currency for display to {baseExSuffix} for {deriv.SymbolSW} on {ExchangeName}.");
                        }
                        SetDisplayCurrenciesAndMultiplier(spotCoinWithoutSuffix, baseExSuffix, quoteCurrency, multiplier);
                        if (logMessage)
                        {
                            await Logger.LogInfoMessageOnce($"---------- Set spot base currency for display to {baseExSuffix} for {deriv.SymbolSW} on {ExchangeName}.");
                        }
                        BaseToDisplayBaseCurrencyMapping.TryAdd(baseCurrency, baseExSuffix);
                        spotWithSuffixFound = true;
                    }
                    if (spotWithSuffixFound)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null multiplier leaves the existing SWDisplayMultiplier unchanged. The prefix and
        /// suffix paths always pass a value.
        /// </summary>
        protected void SetDisplayCurrenciesAndMultiplier(
            SWInstrument instrument,
            string baseCurrency,
            string quoteCurrency,
            int? multiplier = null)
        {
            instrument.SWDisplayBaseCurrency = baseCurrency;
            instrument.SWDisplayQuoteCurrency = quoteCurrency;
            if (multiplier != null)
            {
                instrument.SWDisplayMultiplier = multiplier;
            }
        }
        #endregion

        /// <summary>
        /// Reads the last cached converter price. This class never writes _currencyConverterPrices;
        /// it only reads the cache here and clears it on the last unsubscribe or on Dispose.
        /// </summary>
        public bool TryGetCurrencyConverterPrice(string symbolSW, out CurrencyConverterPriceDTO ccPrice)
        {
            ccPrice = null;
            if (_currencyConverterPrices.TryGetValue(symbolSW, out var ccPriceResult))
            {
                ccPrice = ccPriceResult.GetDTO();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an empty list unless a subclass overrides it.
        /// </summary>
        public virtual List<Interval> GetSupportedCandleIntervals(ISWInstrument instrument)
        {
            return new List<Interval>();
        }

        /// <summary>
        /// Called once from Init before any subscription is possible. It is the place for a
        /// subclass to fill whatever tables
        /// TryGetExchangeSpecificCandleIntervalForSocketSubscription reads.
        /// </summary>
        protected virtual void PopulateCandleIntervalMappings() { }

        /// <summary>
        /// Returns false by default, so SubscribeToSWMarketCandles throws for every interval until
        /// a subclass overrides this method.
        /// </summary>
        internal virtual bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval, SWInstrument instrument, [NotNullWhen(true)] out string exchangeSpecificInterval)
        {
            exchangeSpecificInterval = null;
            return false;
        }

        #region abstract methods

        /// <summary>
        /// These three history and conversion queries throw NotImplementedException unless a
        /// subclass overrides them.
        /// </summary>
        public virtual Task<CurrencyConverterPriceDTO> GetCurrencyConverterPrice(string symbolsSW) { throw new NotImplementedException($"{GetType().Name} does not implement the method GetCurrencyConverterPrices yet. Please log a feature request."); }

        public virtual Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc) { throw new NotImplementedException($"{GetType().Name} does not implement the method GetMarketCandleHistory yet. Please log a feature request."); }
        //funding rates
        public virtual Task<List<SWHistoricalFundingRateDTO>> GetHistoricalFundingRates(string symbolSW, DateTime startDateTimeUtc, DateTime endDateTimeUtc) { throw new NotImplementedException($"{GetType().Name} does not implement the method GetHistoricalFundingRates yet. Please log a feature request."); }

        /// <summary>
        /// Public entry point over the abstract protected hook, which each exchange implements.
        /// </summary>
        public Task ForceBBOUpdateViaRest(SWInstrument swInstrument) { return ForceBBOUpdateViaRest_Internal(swInstrument); }

        protected abstract Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument);

        #endregion

        #region Public Subscription Methods

        /// <summary>
        /// Returns a DTO of the cached last price, or null with false when none is stored for that
        /// symbol.
        /// </summary>
        public bool TryGetSWPrice(string symbolSW, out SWPriceDTO swPrice)
        {
            if (_swPrices.TryGetValue(symbolSW, out var swPriceResult))
            {
                swPrice = swPriceResult.GetDTO();
                return true;
            }
            swPrice = null;
            return false;
        }

        /// <summary>
        /// The dictionary is keyed by SWCandleSubscription. NotifyCandle builds a new key object
        /// for its lookups, so a match relies on that type comparing by symbol and interval rather
        /// than by reference.
        /// </summary>
        internal bool TryGetSWMarketCandle(SWCandleSubscription candleSubscription, out MarketCandleDTO candle)
        {
            candle = null;
            if (_swMarketCandles.TryGetValue(candleSubscription, out var candleResult))
            {
                candle = candleResult.GetDTO();
                return true;
            }
            return false;
        }

        #endregion

        #region Setup Subscriptions on Exchange

        /// <summary>
        /// Converter prices skip buffers altogether. Callbacks are invoked directly in memory
        /// through NotifyChangedWithoutBuffers.
        /// </summary>
        public virtual Task SubscribeToCurrencyConverterPrice(SWSubscribeType subscribeType, string symbolSW, Func<CurrencyConverterPrice, Task> callBack)
        {
            return SubscribeToGenericMarketDataTopicWithoutBuffer(_currencyConverterSubscribers, subscribeType, symbolSW, callBack, SubscribeToCurrencyConverterPriceInternal, _currencyConverterPrices);
        }

        /// <summary>
        /// The default interval of 0 is one of the three accepted values, 0, 100 and 1000
        /// milliseconds.
        /// </summary>
        public Task SubscribeToSWBBO(
            SWSubscribeType subscribeType, string symbolSW, Func<BBODTO, Task> callBack, int timeIntervalMilliseconds = 0)
        {
            return SubscribeToGenericMarketDataTopic(_bboSubscribers, subscribeType, symbolSW, callBack, SubscribeToBBOInternal, _bbos, timeIntervalMilliseconds);
        }

        /// <summary>
        /// Virtual so an exchange can replace how full-book subscriptions are routed.
        /// </summary>
        public virtual Task SubscribeToSWFullOrderBook(
            SWSubscribeType subscribeType, string symbolSW, SWOrderBookSubscription swOrderBookSubscription)
        {
            return SubscribeToGenericOrderBook(_fullOrderBooks, _fullOrderBookSubscribers, subscribeType, symbolSW, swOrderBookSubscription, SubscribeToFullOrderBookInternal);
        }
        /// <summary>
        /// Both the instrument lookup and the interval translation run before the
        /// subscribe/unsubscribe branch. An unsubscribe for a symbol that has since been removed,
        /// or for an interval that can no longer be mapped, therefore throws instead of being
        /// ignored.
        /// </summary>
        public async Task SubscribeToSWMarketCandles(
            SWSubscribeType subscribeType, SWCandleSubscription swCandleSubscription, Func<MarketCandleDTO, Task> callBack)
        {
            if (!TryGetSWInstrumentInternal(swCandleSubscription.SymbolSW, out var swInstrument))
            {
                throw new Exception("Could not retrieve SWInstrument from symbolSW " + swCandleSubscription.SymbolSW + " on Exchange " + ExchangeName.ToString());
            }
            var success = TryGetExchangeSpecificCandleIntervalForSocketSubscription(swCandleSubscription.Interval, swInstrument, out var exchangeSpecificInterval);
            if (!success)
            {
                throw new Exception($"Interval {swCandleSubscription.Interval} not supported for symbolSW {swCandleSubscription.SymbolSW} on Exchange " + ExchangeName.ToString());
            }
            // Built for both directions, because the exchange hook receives it on the first
            // subscribe and again on the last unsubscribe.
            var exchangeCandleSubscription = new ExchangeCandleSubscription()
            {
                SymbolExchange = swInstrument.SymbolExchange,
                ExchangeSpecificInterval = exchangeSpecificInterval,
            };
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // First subscriber for this symbol and interval: it gets a new buffer and the
                // exchange subscription is made. If another thread wins the TryAdd, this caller
                // adopts the winner's callback dictionary.
                if (!_swMarketCandleSubscribers.TryGetValue(swCandleSubscription, out var subscribersAndBuffers))
                {
                    subscribersAndBuffers = new();
                    var buffer = CreateSWBuffer(swCandleSubscription, callBack);
                    if (!_swMarketCandleSubscribers.TryAdd(swCandleSubscription, subscribersAndBuffers))
                    {
                        _swMarketCandleSubscribers.TryGetValue(swCandleSubscription, out subscribersAndBuffers);
                    }
                    subscribersAndBuffers.TryAdd(callBack, buffer);
                    await SubscribeToMarketCandlesInternal(subscribeType, swInstrument, swCandleSubscription, exchangeCandleSubscription);
                }
                else
                {
                    // A later subscriber gets its own buffer. If a candle is cached, only this new
                    // callback is sent it, through a one-entry dictionary, so existing subscribers
                    // see no duplicate.
                    if (!subscribersAndBuffers.ContainsKey(callBack))
                    {
                        var buffer = CreateSWBuffer(swCandleSubscription, callBack);
                        subscribersAndBuffers.TryAdd(callBack, buffer);
                        if (_swMarketCandles != null && _swMarketCandles.TryGetValue(swCandleSubscription, out var candle))
                        {
                            var mycallbacksAndBuffers = new Dictionary<Func<MarketCandleDTO, Task>, SWBuffer<MarketCandleDTO>>();
                            mycallbacksAndBuffers.TryAdd(callBack, buffer);
                            await this.NotifyChanged<MarketCandleDTO, IGetDTO<MarketCandleDTO>>(mycallbacksAndBuffers, candle);
                        }
                    }
                }
            }
            else
            {
                // An unsubscribe for a subscription with no subscriber entry returns quietly.
                if (!_swMarketCandleSubscribers.TryGetValue(swCandleSubscription, out var subscribersAndBuffers))
                {
                    return;
                }
                if (subscribersAndBuffers.TryRemove(callBack, out var buffer))
                {
                    _exchangeServicePackage.BufferManager.DisposeOfBuffer(buffer);
                }
                // When the last callback leaves, the cached candle is dropped as well, so a future
                // first subscriber never receives a stale candle, and the exchange subscription is
                // ended.
                if (subscribersAndBuffers.Count == 0)
                {
                    _swMarketCandleSubscribers.TryRemove(swCandleSubscription, out var result);
                    _swMarketCandles.TryRemove(swCandleSubscription, out var x);
                    await SubscribeToMarketCandlesInternal(subscribeType, swInstrument, swCandleSubscription, exchangeCandleSubscription);
                }
            }
        }
        /// <summary>
        /// Delta subscriptions share the full-orderbook exchange hook with snapshot subscriptions;
        /// SubscribeToGenericOrderBookDeltas decides when it actually runs.
        /// </summary>
        public Task SubscribeToSWFullOrderBookDeltas(
            SWSubscribeType subscribeType, string symbolSW, SWOrderBookDeltasSubscription swOrderBookSubscription)
        {
            return SubscribeToGenericOrderBookDeltas(_fullOrderBookDeltasSubscribers, subscribeType, symbolSW, swOrderBookSubscription, SubscribeToFullOrderBookInternal);
        }

        public Task SubscribeToSWPrices(
            SWSubscribeType subscribeType, string symbolSW, Func<SWPriceDTO, Task> callBack, int timeIntervalMilliseconds = 0)
        {
            return SubscribeToGenericMarketDataTopic(_swPriceSubscribers, subscribeType, symbolSW, callBack, SubscribeToPricesInternal, _swPrices, timeIntervalMilliseconds);
        }
        public Task SubscribeToSWTradeMetadata(
            SWSubscribeType subscribeType, string symbolSW, Func<SWTradeMetadatumDTO, Task> callBack, int timeIntervalMilliseconds = 0)
        {
            return SubscribeToGenericMarketDataTopic(_swTradeMetadataSubscribers, subscribeType, symbolSW, callBack, SubscribeToTradeMetadataInternal, _swTradeMetadata, timeIntervalMilliseconds);
        }

        /// <summary>
        /// Trades always request interval 0. Their buffers are all-items buffers, and that branch
        /// of CreateSWBuffer does not use the interval.
        /// </summary>
        public Task SubscribeToSWTrades(
            SWSubscribeType subscribeType, string symbolSW, Func<SWTradeDTO, Task> callBack)
        {
            return SubscribeToGenericMarketDataTopic(_swTradeSubscribers, subscribeType, symbolSW, callBack, SubscribeToTradesInternal, _swTrades, 0);
        }

        /* Buffer here is a core class variable. It is passed from dictionary for only those invocations for which 
         * it is available. Many features of Bob will also notify subscribers. Not all of them will have a buffer 
         * though because we don't replicate every update to the subscriber manually, e.g. if both a tradeMetadata
         * feed and a currencyConverter feed are active, and an update for the tradeMetadata buffer is caused, it 
         * is replicated for this update via the buffer only (and not maintained on bob as a class variable) because
         * the tradeMetadata buffer is what provides the backpressure mechanism. The currencyConverterUpdates don't need 
         * this. Hence they are left to take care of this in another way.
         * 
         * So if there is no backpressure, there will be no class variable on bob. Because the update can be sent in 
         * memory immediately.*/

        #endregion

        /// <param name="subscriberDictionary">The subscriber based dictionary that needs updating on bob</param>
        /// <exception cref="Exception"></exception>
        protected async Task SubscribeToGenericMarketDataTopic<TDTO, TInternal>(
            SWConcDictionary<string, SWConcDictionary<Func<TDTO, Task>, SWBuffer<TDTO>>> subscriberDictionary,
            SWSubscribeType subscribeType,
            string symbolSW,
            Func<TDTO, Task> callBack,
            Func<SWSubscribeType, SWInstrument,
            Task> methodToMakeSubscription,
            SWConcDictionary<string, TInternal> dataDictionary,
            int timeIntervalMillseconds)
            where TInternal : IGetDTO<TDTO>
        {
            // Shared subscribe and unsubscribe logic for buffered per-symbol topics. Every
            // callback gets its own buffer. The exchange hook runs when a symbol goes from zero
            // callbacks to one and from one back to zero. Callbacks joining later are replayed the
            // cached value from dataDictionary.
            if (!TryGetSWInstrumentInternal(symbolSW, out var swInstrument))
            {
                // The message includes the exchange site, the subscribe type, whether Bob is
                // disposed, the instrument count and whether the callback is still registered,
                // which helps tell a removed instrument apart from a disposed Bob.
                throw new Exception("Could not retrieve SWInstrument from symbolSW " + symbolSW + " on Exchange " + ExchangeName.ToString() + ". " +
                    $"ExchangeSite={ExchangeSite}, SubscribeType={subscribeType}, Disposed={_disposed}, InstrumentCount={_swInstruments.Count}, " +
                    $"CallbackRegistered={subscriberDictionary.TryGetValue(symbolSW, out var diag) && diag.ContainsKey(callBack)}");
            }

            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // No entry for this symbol means this callback is the first one.
                if (!subscriberDictionary.TryGetValue(symbolSW, out var subscribersAndBuffers))
                {
                    subscribersAndBuffers = new();
                    var buffer = CreateSWBuffer(symbolSW, callBack, timeIntervalMillseconds);
                    if (!subscriberDictionary.TryAdd(symbolSW, subscribersAndBuffers))
                    {
                        if (subscriberDictionary.TryGetValue(symbolSW, out subscribersAndBuffers))
                        {
                            subscribersAndBuffers.TryAdd(callBack, buffer);
                        }
                    }
                    subscribersAndBuffers.TryAdd(callBack, buffer);
                    // The exchange hook runs only on this zero-to-one transition, never for later
                    // subscribers to the same symbol.
                    await methodToMakeSubscription(subscribeType, swInstrument);
                }
                else
                {
                    // Re-subscribing the same delegate is ignored: no second buffer and no replay.
                    // Delegates with the same target and method compare as equal, so a fresh
                    // delegate to the same method on the same object also counts as a duplicate.
                    if (!subscribersAndBuffers.ContainsKey(callBack))
                    {
                        var buffer = CreateSWBuffer(symbolSW, callBack, timeIntervalMillseconds);
                        subscribersAndBuffers.TryAdd(callBack, buffer);
                        // Replays the cached value to the new subscriber only. A first subscriber
                        // finds nothing here, because the cache entry is deleted whenever the last
                        // subscriber leaves.
                        if (dataDictionary != null && dataDictionary.TryGetValue(symbolSW, out var item))
                        {
                            var mycallbacksAndBuffers = new Dictionary<Func<TDTO, Task>, SWBuffer<TDTO>>();
                            mycallbacksAndBuffers.TryAdd(callBack, buffer);
                            await this.NotifyChanged<TDTO, IGetDTO<TDTO>>(mycallbacksAndBuffers, item);
                        }
                    }
                }
            }
            else
            {
                if (!subscriberDictionary.TryGetValue(symbolSW, out var subscribersAndBuffers))
                {
                    return;
                }

                // Only a callback that was actually registered has a buffer to dispose. An unknown
                // callback still leads to the count check below.
                if (subscribersAndBuffers.TryRemove(callBack, out var buffer))
                {
                    _exchangeServicePackage.BufferManager.DisposeOfBuffer(buffer);
                }

                if (subscribersAndBuffers.Count == 0)
                {
                    subscriberDictionary.TryRemove(symbolSW, out var result);
                    // The cached value is discarded along with the last subscriber, so a later
                    // first subscriber starts from fresh data. Unlike the subscribe path, this
                    // line requires dataDictionary to be non-null.
                    dataDictionary.TryRemove(symbolSW, out var x);
                    await methodToMakeSubscription(subscribeType, swInstrument);
                }
            }
        }

        /// <summary>
        /// Same counting scheme as SubscribeToGenericMarketDataTopic, but subscribers are plain
        /// delegates in a concurrent set, and a replay invokes the callback directly and awaits it.
        /// </summary>
        protected async Task SubscribeToGenericMarketDataTopicWithoutBuffer<T>(
            SWConcDictionary<string, ConcurrentHashSet<Func<T, Task>>> subscriberDictionary,
            SWSubscribeType subscribeType,
            string symbolSW,
            Func<T, Task> callBack,
            Func<SWSubscribeType, SWInstrument, Task> methodToMakeSubscription,
            SWConcDictionary<string, T> dataDictionary)
        {
            //No Buffer needed
            if (!TryGetSWInstrumentInternal(symbolSW, out var swInstrument))
            {
                throw new Exception("Could not retrieve SWInstrument from symbolSW " + symbolSW + " on Exchange " + ExchangeName.ToString());
            }

            if (subscribeType == SWSubscribeType.Subscribe)
            {
                if (!subscriberDictionary.TryGetValue(symbolSW, out var subscribers))
                {
                    // The callback is added before the set is published. If another thread
                    // publishes first, the callback is added to the winning set, and adding it
                    // twice to a set is harmless.
                    subscribers = new();
                    subscribers.Add(callBack);
                    if (!subscriberDictionary.TryAdd(symbolSW, subscribers))
                    {
                        if (subscriberDictionary.TryGetValue(symbolSW, out subscribers))
                        {
                            subscribers.Add(callBack);
                        }
                    }
                    await methodToMakeSubscription(subscribeType, swInstrument);
                }
                else
                {
                    // A delegate already present gets no second entry and no replay.
                    if (!subscribers.Contains(callBack))
                    {
                        subscribers.Add(callBack);
                        if (dataDictionary != null && dataDictionary.TryGetValue(symbolSW, out var item))
                        {
                            await this.NotifyChangedWithoutBuffers(new List<Func<T, Task>> { callBack }, item);
                        }
                    }
                }
            }
            else
            {
                if (!subscriberDictionary.TryGetValue(symbolSW, out var subscribers))
                {
                    return;
                }

                // Removing a callback that is not present leaves the set as it was.
                if (subscribers.Contains(callBack))
                {
                    subscribers.TryRemove(callBack);
                }

                // When the set becomes empty, it and its cached value are removed and the exchange
                // hook unsubscribes.
                if (subscribers.Count == 0)
                {
                    subscriberDictionary.TryRemove(symbolSW, out var result);
                    dataDictionary.TryRemove(symbolSW, out var x);
                    await methodToMakeSubscription(subscribeType, swInstrument);
                }
            }
        }

        /// <summary>
        /// Snapshot subscribers are keyed by SWOrderBookSubscription, which carries the callback
        /// and the desired currency type. The full-orderbook exchange subscription is shared with
        /// delta subscribers: it is started only if no delta subscribers exist for the symbol, and
        /// stopped only when neither kind remains.
        /// </summary>
        protected async Task SubscribeToGenericOrderBook(
            SWConcDictionary<string, OrderBookBase> orderbooks,
            SWConcDictionary<string, SWConcDictionary<SWOrderBookSubscription, SWBuffer<OrderBookSnapshot>>> orderBookSubscribers,
            SWSubscribeType subscribeType,
            string symbolSW,
            SWOrderBookSubscription swOrderBookSubscription,
            Func<SWSubscribeType, SWInstrument, Task> methodToMakeSubscription)
        {
            if (!TryGetSWInstrumentInternal(symbolSW, out var swInstrument))
            {
                throw new Exception("Could not retrieve SWInstrument from symbolSW " + symbolSW + " on Exchange " + ExchangeName.ToString());
            }

            if (subscribeType == SWSubscribeType.Subscribe)
            {
                SWBuffer<OrderBookSnapshot>? buffer = null;
                if (!orderBookSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribersAndBuffers))
                {
                    subscribersAndBuffers = new();
                    buffer = CreateSWBuffer(swInstrument.SymbolSW, swOrderBookSubscription);
                    if (!orderBookSubscribers.TryAdd(swInstrument.SymbolSW, subscribersAndBuffers))
                    {
                        if (orderBookSubscribers.TryGetValue(swInstrument.SymbolSW, out subscribersAndBuffers))
                        {
                            subscribersAndBuffers.TryAdd(swOrderBookSubscription, buffer);
                        }
                    }
                    subscribersAndBuffers.TryAdd(swOrderBookSubscription, buffer);

                    // If delta subscribers already exist for this symbol, the exchange feed is
                    // already running for them, so it is not started a second time.
                    if (!_fullOrderBookDeltasSubscribers.TryGetValue(swInstrument.SymbolSW, out var x))
                    {
                        await methodToMakeSubscription(subscribeType, swInstrument);
                    }
                }
                else
                {
                    // A later subscriber is bootstrapped from the current book.
                    // CreateGenericOrderbookSnapshotAndNotifySubscribers sends the snapshot to
                    // every snapshot subscriber of the symbol, and also to BBO subscribers when
                    // the instrument sources its BBO from the book.
                    if (!subscribersAndBuffers.ContainsKey(swOrderBookSubscription))
                    {
                        buffer = CreateSWBuffer(swInstrument.SymbolSW, swOrderBookSubscription);
                        subscribersAndBuffers.TryAdd(swOrderBookSubscription, buffer);
                        if (!orderbooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
                        {
                            // A missing book is logged once and the new subscriber waits for the
                            // next regular update.
                            await Logger.LogWarningMessageOnce($"Could not find orderBook to bootstrap for subscription with currency type {swOrderBookSubscription.CurrencyType} and symbolSW {swInstrument.SymbolSW}.");
                        }
                        else
                        {
                            await CreateGenericOrderbookSnapshotAndNotifySubscribers(orderBookSubscribers, swInstrument, orderBook);
                        }
                    }
                }
            }
            else
            {
                // An unsubscribe for a symbol without snapshot subscribers returns without
                // touching the exchange feed.
                if (!orderBookSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribersAndBuffers))
                {
                    return;
                }
                if (subscribersAndBuffers.TryRemove(swOrderBookSubscription, out var buffer))
                {
                    _exchangeServicePackage.BufferManager.DisposeOfBuffer(buffer);
                }

                if (subscribersAndBuffers.Count == 0)
                {
                    orderBookSubscribers.TryRemove(swInstrument.SymbolSW, out var result);
                    // The exchange feed stays alive while any delta subscriber still needs the
                    // book.
                    if (!_fullOrderBookDeltasSubscribers.TryGetValue(swInstrument.SymbolSW, out var x))
                    {
                        await methodToMakeSubscription(subscribeType, swInstrument);
                    }
                }
            }
        }

        /// <summary>
        /// Default exchange hooks. Each one logs a one-time warning and returns normally, so the
        /// public subscribe call succeeds and the subscriber simply never receives data until a
        /// subclass overrides the hook.
        /// </summary>
        protected virtual async Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => await Logger.LogWarningMessageOnce(ExchangeName.ToString() + " does not implement the method SubscribeToPricesInternal yet. Please log a feature request.");
        protected virtual async Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => await Logger.LogWarningMessageOnce(ExchangeName.ToString() + " does not implement the method SubscribeToTradesInternal yet. Please log a feature request.");
        protected virtual async Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => await Logger.LogWarningMessageOnce(ExchangeName.ToString() + " does not implement the method SubscribeToBBOInternal yet. Please log a feature request.");
        protected virtual async Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => await Logger.LogWarningMessageOnce(ExchangeName.ToString() + " does not implement the method SubscribeToCurrencyConverterPricesInternal yet. Please log a feature request.");
        protected virtual async Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => await Logger.LogWarningMessageOnce(ExchangeName.ToString() + " does not implement the method SubscribeToTradeMetadataInternal yet. Please log a feature request.");
        protected virtual async Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => await Logger.LogWarningMessageOnce(ExchangeName.ToString() + " does not implement the method SubscribeToFullOrderBookInternal yet. Please log a feature request.");
        protected virtual async Task SubscribeToMarketCandlesInternal(
            SWSubscribeType subscribeType, SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription, ExchangeCandleSubscription exchangeCandleSubcription)
            => await Logger.LogWarningMessageOnce(ExchangeName.ToString() + " does not implement the method SubscribeToMarketCandlesInternal yet. Please log a feature request.");

        #region Create Buffers

        /// <summary>
        /// Validates the interval, then chooses the buffer kind by the DTO type's name. Trades get
        /// an all-items buffer. BBO, converter prices and trade metadata get last-item buffers at
        /// the requested interval. Prices use the requested interval unless the callback belongs to
        /// an SWExchangeBase subclass. Any other type throws. The buffer name records exchange,
        /// type, symbol and the callback's class and method for diagnostics.
        /// </summary>
        protected SWBuffer<T> CreateSWBuffer<T>(string symbolSW, Func<T, Task> callBack, int timeIntervalMilliseconds)
        {
            if (!_supportedSubscriptionTimeIntervalsMs.Contains(timeIntervalMilliseconds))
            {
                throw new Exception("Subscription time interval not supported. Valid intervals are: " +
                    string.Join(", ", _supportedSubscriptionTimeIntervalsMs) + " milliseconds.");
            }

            // Target is null for static-method delegates, and the name then reads null.
            var callBackClassName = callBack.Target?.GetType().Name ?? "null";
            var callBackMethodname = callBack.Method.Name;
            var typeName = typeof(T).Name;
            var invocationType = callBack.Target?.GetType();

            switch (typeName)
            {
                case nameof(SWTradeDTO):
                    return _exchangeServicePackage.BufferManager.CreateAllItemsBuffer<T>(callBack, 
                        $"Bob|{ExchangeName.ToString()}|{typeName}|{symbolSW} -> {callBackClassName}|{callBackMethodname}");
                case nameof(BBODTO):
                case nameof(CurrencyConverterPriceDTO):
                case nameof(SWTradeMetadatumDTO):
                    return _exchangeServicePackage.BufferManager.CreateLastItemBuffer<T>(callBack, timeIntervalMilliseconds, 
                        $"Bob|{ExchangeName.ToString()}|{typeName}|{symbolSW} -> {callBackClassName}|{callBackMethodname}");
                // This guarded case has to come before the plain SWPriceDTO case, otherwise it
                // could never be reached. For example, a price subscription at 0 ms from an
                // SWExchangeBase subclass still gets a 1000 ms buffer.
                case nameof(SWPriceDTO) when invocationType is not null && invocationType.IsSubclassOf(typeof(SWExchangeBase)):
                    return _exchangeServicePackage.BufferManager.CreateLastItemBuffer<T>(callBack, 1000,
                        $"Bob|{ExchangeName.ToString()}|{typeName}|{symbolSW} -> {callBackClassName}|{callBackMethodname}");
                case nameof(SWPriceDTO):
                    return _exchangeServicePackage.BufferManager.CreateLastItemBuffer<T>(callBack, timeIntervalMilliseconds,
                        $"Bob|{ExchangeName.ToString()}|{typeName}|{symbolSW} -> {callBackClassName}|{callBackMethodname}");
                default:
                    throw new Exception("The type " + typeName + " has not been set up with a specific SWBuffer behaviour (all or last) inside Bob. Developer to fix this.");
            }
        }

        /// <summary>
        /// Snapshots use a last-item buffer with interval 0, keyed by currency type in its name.
        /// Each snapshot is complete, so a newer one can replace an older one.
        /// </summary>
        private SWBuffer<OrderBookSnapshot> CreateSWBuffer(string symbolSW, SWOrderBookSubscription swOrderBookSubscription)
        {
            var callBackClassName = swOrderBookSubscription.CallBack.Target?.GetType().Name ?? "null";
            var callBackMethodname = swOrderBookSubscription.CallBack.Method.Name;
            return _exchangeServicePackage.BufferManager.CreateLastItemBuffer<OrderBookSnapshot>(swOrderBookSubscription.CallBack, 0,
                $"Bob|{ExchangeName.ToString()}|OrderbookSnapshot|{symbolSW}|{swOrderBookSubscription.CurrencyType.ToString()} -> {callBackClassName}|{callBackMethodname}");
        }
        /// <summary>
        /// Deltas use an all-items buffer, because each update is computed against the previous one
        /// and receivers need every update to stay in step.
        /// </summary>
        private SWBuffer<SWOrderBookUpdate> CreateSWBuffer(string symbolSW, SWOrderBookDeltasSubscription swOrderBookSubscription)
        {
            var callBackClassName = swOrderBookSubscription.CallBack.Target?.GetType().Name ?? "null";
            var callBackMethodname = swOrderBookSubscription.CallBack.Method.Name;
            return _exchangeServicePackage.BufferManager.CreateAllItemsBuffer<SWOrderBookUpdate>(swOrderBookSubscription.CallBack,
                $"Bob|{ExchangeName.ToString()}|OrderbookDeltas|{symbolSW}|{swOrderBookSubscription.Frequency.ToString()}|{swOrderBookSubscription.CurrencyType.ToString()} -> {callBackClassName}|{callBackMethodname}");
        }

        /// <summary>
        /// Candle buffers are all-items and skip the interval validation of the generic overload.
        /// </summary>
        private SWBuffer<MarketCandleDTO> CreateSWBuffer(SWCandleSubscription swCandleSubscription, Func<MarketCandleDTO, Task> callBack)
        {
            var callBackClassName = callBack.Target?.GetType().Name ?? "null";
            var callBackMethodname = callBack.Method.Name;
            return _exchangeServicePackage.BufferManager.CreateAllItemsBuffer<MarketCandleDTO>(callBack,
                $"Bob|{ExchangeName.ToString()}|MarketCandles|{swCandleSubscription.SymbolSW} -> {callBackClassName}|{callBackMethodname}");
        }

        #endregion

        /// <summary>
        /// Copies IsConnected into PublicSocketDataIsStable, then publishes through
        /// NotifyBobInfoChanged, which only sends when IsDirty is set.
        /// </summary>
        private async void OnBosSocketStabilityReport(object sender, BosSocketStabilityEventArgs e)
        {
            try
            {
                if (!e.IsConnected)
                {
                    _bobInfo.PublicSocketDataIsStable = false;
                }
                else
                {
                    _bobInfo.PublicSocketDataIsStable = true;
                }
                await NotifyBobInfoChanged();
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(OnBosSocketStabilityReport));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Passes straight to the feed along with the caller's origin scope. The feed is created in
        /// Init.
        /// </summary>
        public Task<bool> SubscribeToRestRequestFeedback(SWSubscribeType subscribeType, Func<RestRequestFeedbackDTO, Task> callback, SWOriginScope originScope)
        {
            return _restRequestFeedbackFeed.Subscribe(subscribeType, callback, originScope);
        }

        /// <summary>
        /// Upstream hook the feed calls on subscription changes. It is a no-op unless a subclass
        /// overrides it.
        /// </summary>
        protected virtual Task SubscribeToRestRequestFeedbackUpstream(SWSubscribeType subscribeType)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stamps this Bob's Id onto the provider's event object itself before publishing it.
        /// </summary>
        private async void MarketDataProvider_OnRestRequestFeedback(object? sender, RestRequestFeedbackDTO e)
        {
            try
            {
                e.BobId = Id;
                await _restRequestFeedbackFeed.Publish(e);
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(MarketDataProvider_OnRestRequestFeedback));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Recomputed on every access through the provider's Requestor, so Init and Dispose each
        /// read whatever sync context is current at that moment.
        /// </summary>
        private IEngineSyncContext? SyncContext => MarketDataProvider?.Requestor?.SyncContext;

        public Task<bool> SubscribeToRateLimitUpdates(
            SWSubscribeType subscribeType,
            Func<RateLimitSnapshotDTO, Task> callback,
            SWOriginScope originScope)
        {
            // Returns false when the feed has not been created yet, that is, before Init.
            return _rateLimitFeed?.Subscribe(subscribeType, callback, originScope) ?? Task.FromResult(false);
        }

        protected virtual Task SubscribeToRateLimitUpdatesUpstream(SWSubscribeType subscribeType)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Without a sync context the snapshot is an empty list, so new subscribers receive nothing
        /// initially.
        /// </summary>
        private Task<List<RateLimitSnapshotDTO>> GetRateLimitSnapshots()
        {
            return SyncContext?.GetBobRateLimitSnapshots() ?? Task.FromResult(new List<RateLimitSnapshotDTO>());
        }

        private async void SyncContext_OnRateLimitChanged(object? sender, RateLimitSnapshotDTO? e)
        {
            try
            {
                // Only snapshots with Bob scope are forwarded. Null events and events of other
                // scopes are ignored.
                if (e == null || e.Scope != RateLimitScope.Bob)
                {
                    return;
                }

                await _rateLimitFeed.Publish(e);
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(SyncContext_OnRateLimitChanged));
                }
                catch (Exception)
                {
                }
            }
        }

        #region Subscriptions management
        /// <summary>
        /// A diagnostic inventory of every registered callback across all channels, built from the
        /// same dictionaries and feeds the subscribe methods maintain.
        /// </summary>
        public List<SWSubscription> GetSWSubscriptions()
        {
            var subscriptions = new List<SWSubscription>();
            if (!_swCurrenciesUpdatedSubscribers.IsNullOrEmpty())
            {
                subscriptions.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.SWCurrenciesUpdated.ToString(), _swCurrenciesUpdatedSubscribers));
            }
            if (!_swInstrumentsUpdatedSubscribers.IsNullOrEmpty())
            {
                subscriptions.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.SWInstrumentsUpdated.ToString(), _swInstrumentsUpdatedSubscribers));
            }

            subscriptions.AddRange(ExchangeUtils
                .GetSimpleSWSubscriptionsWithoutBuffers(SWChannel.CurrencyConverterPriceUpdated.ToString(), _currencyConverterSubscribers));

            subscriptions.AddRange(ExchangeUtils
                .GetSimpleSWSubscriptions(SWChannel.BBOUpdated.ToString(), _bboSubscribers));

            subscriptions.AddRange(this
                .GetOrderbookSubscriptions(SWChannel.FullOrderbookUpdated.ToString(), _fullOrderBookSubscribers));

            subscriptions.AddRange(this
                .GetOrderbookSubscriptions(SWChannel.FullOrderbookDeltasUpdated.ToString(), _fullOrderBookDeltasSubscribers));

            subscriptions.AddRange(ExchangeUtils
                .GetSimpleSWSubscriptions(SWChannel.PriceUpdated.ToString(), _swPriceSubscribers));

            subscriptions.AddRange(ExchangeUtils
                .GetSimpleSWSubscriptions(SWChannel.TradeMetadatumUpdated.ToString(), _swTradeMetadataSubscribers));

            subscriptions.AddRange(ExchangeUtils
                .GetSimpleSWSubscriptions(SWChannel.TradeUpdated.ToString(), _swTradeSubscribers));

            subscriptions.AddRange(this
                .GetMarketCandleSubscriptions(null));

            subscriptions.AddRange(ExchangeUtils
                .GetBasicSWSubscriptions(SWChannel.BobInfoUpdated.ToString(), _bobInfoFeed?.GetSubscriberCallbacks() ?? Array.Empty<Delegate>()));

            subscriptions.AddRange(ExchangeUtils
                .GetBasicSWSubscriptions(SWChannel.RestRequestFeedbackUpdated.ToString(), _restRequestFeedbackFeed?.GetSubscriberCallbacks() ?? Array.Empty<Delegate>()));

            subscriptions.AddRange(ExchangeUtils
                .GetBasicSWSubscriptions(SWChannel.RateLimitsUpdated.ToString(), _rateLimitFeed?.GetSubscriberCallbacks() ?? Array.Empty<Delegate>()));

            return subscriptions;
        }

        /// <summary>
        /// Passing null lists every candle callback. Otherwise only callbacks whose Target is that
        /// exact object are listed.
        /// </summary>
        private List<SWSubscription> GetMarketCandleSubscriptions(object? invocationTargetClass)
        {
            var subscriptions = new List<SWSubscription>();
            foreach (var candleSubscriptionAndCallBacks in _swMarketCandleSubscribers)
            {
                foreach (var callBack in candleSubscriptionAndCallBacks.Value.Keys)
                {
                    // Target is typed as object, so == here is reference equality.
                    if (invocationTargetClass == null || callBack.Target == invocationTargetClass)
                    {
                        subscriptions.Add(new SWSubscription()
                        {
                            Channel = SWChannel.MarketCandleUpdated.ToString(),
                            SymbolSW = candleSubscriptionAndCallBacks.Key.SymbolSW,
                            Interval = candleSubscriptionAndCallBacks.Key.Interval.ToString(),
                            InvocationTargetClassName = callBack.Target?.GetType().Name ?? "null",
                            InvocationTargetMethodName = callBack.Method.Name
                        });
                    }
                }
            }
            return subscriptions;
        }

        /// <summary>
        /// Lists snapshot subscribers. The overload below does the same for delta subscribers,
        /// because the two dictionaries have different value types.
        /// </summary>
        private List<SWSubscription> GetOrderbookSubscriptions(string channelName, SWConcDictionary<string,
            SWConcDictionary<SWOrderBookSubscription, SWBuffer<OrderBookSnapshot>>> subscriberDictionary)
        {
            var subscriptions = new List<SWSubscription>();
            foreach (var symbolOrderBookAndSubscription in subscriberDictionary)
            {
                foreach (var sub in symbolOrderBookAndSubscription.Value.Keys)
                {
                    var swSub = new SWSubscription();
                    swSub.Channel = channelName;
                    swSub.SymbolSW = symbolOrderBookAndSubscription.Key;
                    swSub.CurrencyType = sub.CurrencyType.ToString();
                    swSub.InvocationTargetClassName = sub.CallBack?.Target?.GetType().Name ?? "null";
                    swSub.InvocationTargetMethodName = sub.CallBack?.Method.Name ?? "null";
                    subscriptions.Add(swSub);
                }
            }
            return subscriptions;
        }

        private List<SWSubscription> GetOrderbookSubscriptions(string channelName, SWConcDictionary<string,
            SWConcDictionary<SWOrderBookDeltasSubscription, SWBuffer<SWOrderBookUpdate>>> subscriberDictionary)
        {
            var subscriptions = new List<SWSubscription>();
            foreach (var symbolOrderBookAndSubscription in subscriberDictionary)
            {
                foreach (var sub in symbolOrderBookAndSubscription.Value.Keys)
                {
                    var swSub = new SWSubscription();
                    swSub.Channel = channelName;
                    swSub.SymbolSW = symbolOrderBookAndSubscription.Key;
                    swSub.CurrencyType = sub.CurrencyType.ToString();
                    swSub.InvocationTargetClassName = sub.CallBack?.Target?.GetType().Name ?? "null";
                    swSub.InvocationTargetMethodName = sub.CallBack?.Method.Name ?? "null";
                    subscriptions.Add(swSub);
                }
            }
            return subscriptions;
        }

        /// <summary>
        /// Unlike the candle helper, a null target here returns an empty list instead of every
        /// subscription.
        /// </summary>
        public List<SWSubscription> GetSWSubscriptions(object invocationTargetClass)
        {
            var subscriptions = new List<SWSubscription>();
            if (invocationTargetClass == null) return subscriptions;

            if (!_swCurrenciesUpdatedSubscribers.IsNullOrEmpty())
            {
                subscriptions.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.SWCurrenciesUpdated.ToString(), _swCurrenciesUpdatedSubscribers, invocationTargetClass));
            }
            if (!_swInstrumentsUpdatedSubscribers.IsNullOrEmpty())
            {
                subscriptions.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.SWInstrumentsUpdated.ToString(), _swInstrumentsUpdatedSubscribers, invocationTargetClass));
            }

            subscriptions.AddRange(ExchangeUtils
                .GetSimpleSWSubscriptionsWithoutBuffers(SWChannel.CurrencyConverterPriceUpdated.ToString(), _currencyConverterSubscribers, invocationTargetClass));

            subscriptions.AddRange(ExchangeUtils
                .GetSimpleSWSubscriptions(SWChannel.BBOUpdated.ToString(), _bboSubscribers, invocationTargetClass));

            subscriptions.AddRange(this
                .GetOrderbookSubscriptions(SWChannel.FullOrderbookUpdated.ToString(), _fullOrderBookSubscribers, invocationTargetClass));

            subscriptions.AddRange(this
                .GetOrderbookSubscriptions(SWChannel.FullOrderbookDeltasUpdated.ToString(), _fullOrderBookDeltasSubscribers, invocationTargetClass));

            subscriptions.AddRange(ExchangeUtils
                .GetSimpleSWSubscriptions(SWChannel.PriceUpdated.ToString(), _swPriceSubscribers, invocationTargetClass));

            subscriptions.AddRange(ExchangeUtils
                .GetSimpleSWSubscriptions(SWChannel.TradeMetadatumUpdated.ToString(), _swTradeMetadataSubscribers, invocationTargetClass));

            subscriptions.AddRange(ExchangeUtils
                .GetSimpleSWSubscriptions(SWChannel.TradeUpdated.ToString(), _swTradeSubscribers, invocationTargetClass));

            subscriptions.AddRange(this
                .GetMarketCandleSubscriptions(invocationTargetClass));

            subscriptions.AddRange(ExchangeUtils
                .GetBasicSWSubscriptions(SWChannel.BobInfoUpdated.ToString(), _bobInfoFeed?.GetSubscriberCallbacks() ?? Array.Empty<Delegate>(), invocationTargetClass));

            subscriptions.AddRange(ExchangeUtils
                .GetBasicSWSubscriptions(SWChannel.RestRequestFeedbackUpdated.ToString(), _restRequestFeedbackFeed?.GetSubscriberCallbacks() ?? Array.Empty<Delegate>(), invocationTargetClass));

            subscriptions.AddRange(ExchangeUtils
                .GetBasicSWSubscriptions(SWChannel.RateLimitsUpdated.ToString(), _rateLimitFeed?.GetSubscriberCallbacks() ?? Array.Empty<Delegate>(), invocationTargetClass));

            return subscriptions;
        }

        private List<SWSubscription> GetOrderbookSubscriptions(string channelName, SWConcDictionary<string,
            SWConcDictionary<SWOrderBookSubscription, SWBuffer<OrderBookSnapshot>>> subscriberDictionary,
            object invocationTargetClass)
        {
            var subscriptions = new List<SWSubscription>();
            foreach (var symbolOrderBookAndSubscription in subscriberDictionary)
            {
                foreach (var sub in symbolOrderBookAndSubscription.Value.Keys)
                {
                    // Reference comparison against the requested object, so a callback bound to a
                    // different instance of the same class is not listed.
                    if (sub.CallBack?.Target == invocationTargetClass)
                    {
                        var swSub = new SWSubscription();
                        swSub.Channel = channelName;
                        swSub.SymbolSW = symbolOrderBookAndSubscription.Key;
                        swSub.CurrencyType = sub.CurrencyType.ToString();
                        swSub.InvocationTargetClassName = sub.CallBack?.Target?.GetType().Name ?? "null";
                        swSub.InvocationTargetMethodName = sub.CallBack?.Method.Name ?? "null";
                        subscriptions.Add(swSub);
                    }
                }
            }
            return subscriptions;
        }

        private List<SWSubscription> GetOrderbookSubscriptions(string channelName, SWConcDictionary<string,
            SWConcDictionary<SWOrderBookDeltasSubscription, SWBuffer<SWOrderBookUpdate>>> subscriberDictionary,
            object invocationTargetClass)
        {
            var subscriptions = new List<SWSubscription>();
            foreach (var symbolOrderBookAndSubscription in subscriberDictionary)
            {
                foreach (var sub in symbolOrderBookAndSubscription.Value.Keys)
                {
                    if (sub.CallBack?.Target == invocationTargetClass)
                    {
                        var swSub = new SWSubscription();
                        swSub.Channel = channelName;
                        swSub.SymbolSW = symbolOrderBookAndSubscription.Key;
                        swSub.CurrencyType = sub.CurrencyType.ToString();
                        swSub.InvocationTargetClassName = sub.CallBack?.Target?.GetType().Name ?? "null";
                        swSub.InvocationTargetMethodName = sub.CallBack?.Method.Name ?? "null";
                        subscriptions.Add(swSub);
                    }
                }
            }
            return subscriptions;
        }

        /// <summary>
        /// Looks subscribers up by a freshly built symbol-and-interval key. The candle's IsDirty
        /// flag is cleared whether or not anyone was listening.
        /// </summary>
        protected async Task NotifyCandle(MarketCandle candle)
        {
            var subscription = new SWCandleSubscription()
            {
                SymbolSW = candle.SymbolSW,
                Interval = candle.Interval,
            };
            if (_swMarketCandleSubscribers.TryGetValue(subscription, out var callBacksAndBuffers))
            {
                await this.NotifyChanged<MarketCandleDTO, MarketCandle>(callBacksAndBuffers, candle);
            }
            candle.IsDirty = false;
        }

        #endregion

        #region Notification methods

        /// <summary>
        /// Converts the item to a DTO once and enqueues that same DTO into every buffer. Entries
        /// with a null callback or buffer are skipped. A failing enqueue is logged and the loop
        /// moves on to the remaining buffers.
        /// </summary>
        protected async Task NotifyChanged<TDTO, TInternal>(IDictionary<Func<TDTO, Task>, SWBuffer<TDTO>> callBacksAndBuffers, IGetDTO<TDTO> item)
        {
            if (_disposed)
            {
                return;
            }

            var dto = item.GetDTO();
            foreach (var callBackAndBuffer in callBacksAndBuffers)
            {
                if (callBackAndBuffer.Key != null && callBackAndBuffer.Value != null)
                {
                    try
                    {
                        await callBackAndBuffer.Value.Enqueue(dto);
                    }
                    catch (Exception ex)
                    {
                        await Logger.Error(ex, nameof(NotifyChanged));
                    }
                }
            }
        }

        /// <summary>
        /// Same as the overload above, except the item is already the outgoing type and is enqueued
        /// as it is.
        /// </summary>
        protected async Task NotifyChanged<T>(IDictionary<Func<T, Task>, SWBuffer<T>> callBacksAndBuffers, T item)
        {
            if (_disposed)
            {
                return;
            }
            foreach (var callBackAndBuffer in callBacksAndBuffers)
            {
                if (callBackAndBuffer.Key != null && callBackAndBuffer.Value != null)
                {
                    try
                    {
                        await callBackAndBuffer.Value.Enqueue(item);
                    }
                    catch (Exception ex)
                    {
                        await Logger.Error(ex, nameof(NotifyChanged));
                    }
                }
            }
        }

        /// <summary>
        /// Calls subscribers directly and awaits each in turn, so a slow callback delays the ones
        /// after it. mySubscribers must not be null even though the signature allows it, because
        /// the foreach would throw.
        /// </summary>
        protected async Task NotifyChangedWithoutBuffers<T>(IEnumerable<Func<T, Task>>? mySubscribers, T item)
        {
            if (_disposed)
            {
                return;
            }

            foreach (var mySubscriber in mySubscribers)
            {
                if (mySubscriber != null)
                {
                    try
                    {
                        await mySubscriber(item);
                    }
                    catch (Exception ex)
                    {
                        await Logger.Error(ex, nameof(NotifyChangedWithoutBuffers));
                    }
                }
            }
        }

        /// <summary>
        /// The DTO is filled in with user-currency values before it is enqueued, so every
        /// subscriber sees the converted fields.
        /// </summary>
        protected async Task NotifyChangedForTradeMetadatumWithCurrencyConversions(
            IDictionary<Func<SWTradeMetadatumDTO, Task>, SWBuffer<SWTradeMetadatumDTO>> callBacksAndBuffers, SWTradeMetadatumDTO item)
        {
            await UpdateUserCurrencyValuesOnSingleTradeMetadatum(item);
            await this.NotifyChanged(callBacksAndBuffers, item);
        }

        /// <summary>
        /// Converts one unit of the default quantity currency to the user currency; for contract
        /// instruments it converts one unit of the multiplier currency and scales by Multiplier.
        /// Example: Multiplier 0.01 and a rate of 60,000 give a factor of 600, so open interest of
        /// 1,500 contracts becomes 900,000. If the instrument or the rate is missing, a warning is
        /// logged and the fields are left as they were.
        /// </summary>
        private async Task UpdateUserCurrencyValuesOnSingleTradeMetadatum(SWTradeMetadatumDTO tradeMetadatum)
        {
            var userCurrency = _exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency();

            SWInstrumentDTO? swi;
            if (!TryGetSWInstrument(tradeMetadatum.SymbolSW, out swi))
            {
                Logger?.LogWarningMessageOnce("Could not look up SWInstrumentDTO " + tradeMetadatum.SymbolSW + " on Exchange " + ExchangeName.ToString() + " to calculate open interest or 24H volume in user currency.");
                return;
            }

            var defaultQuantityCurrency = swi.DefaultQuantityCurrencyType == CurrencyType.Contract ? swi.GetMultiplierCurrency() : swi.GetDefaultQuantityCurrency();
            var convertedToUserCurrency = await _exchangeServicePackage.TheCurrencyConverter.ConvertCurrency(defaultQuantityCurrency, userCurrency, decimal.One, ExchangeName, ExchangeSite);

            if (convertedToUserCurrency.ReturnedValue is null)
            {
                Logger?.LogWarningMessageOnce("Could not perform a currency conversion on a SWTradeMetadatum for " + tradeMetadatum.SymbolSW + " on Exchange " + ExchangeName.ToString() + "  to calculate open interest or 24H volume in user currency.");
                return;
            }

            var converted = convertedToUserCurrency.ReturnedValue.Value;
            // A null Multiplier counts as 1.
            var multiplier = swi.Multiplier ?? decimal.One;
            var factor = swi.DefaultQuantityCurrencyType == CurrencyType.Contract ? converted * multiplier : converted;

            tradeMetadatum.OpenInterestInUserCurrency = tradeMetadatum.OpenInterestInDefaultCurrency * factor;
            tradeMetadatum.Volume24HrInUserCurrency = tradeMetadatum.Volume24HrInDefaultCurrency * factor;
        }

        /// <summary>
        /// The snapshot is taken once and shared. A null snapshot skips both the BBO update and the
        /// orderbook notification.
        /// </summary>
        protected async Task CreateGenericOrderbookSnapshotAndNotifySubscribers(
            SWConcDictionary<string, SWConcDictionary<SWOrderBookSubscription, SWBuffer<OrderBookSnapshot>>> orderBookSubscribers,
            SWInstrument swInstrument,
            OrderBookBase orderBook)
        {
            OrderBookSnapshot obs = await orderBook.GetOrderBookSnapshot();
            if (obs is null)
            {
                return;
            }

            // Check if we need to update BBOs if BBOs weren't given by the exchange's orderbook
            if (swInstrument.NotifyBBOFromOrderBook)
            {
                // The BBO comes from the snapshot, and SymbolSW is stamped onto it before it goes
                // to the buffered BBO subscribers.
                if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribersAndBuffers))
                {
                    var bboSnapshot = obs.GetBBO();
                    if (bboSnapshot != null)
                    {
                        bboSnapshot.SymbolSW = swInstrument.SymbolSW;
                        await this.NotifyChanged(subscribersAndBuffers, bboSnapshot);
                    }
                }
            }

            await DoOBSConversionsAndNotifySubscribers(swInstrument, obs, orderBookSubscribers);
        }

        /// <summary>
        /// The distinct target currency types are converted once each. Every subscriber then gets
        /// the version for its own type, and a subscriber whose type could not be produced receives
        /// nothing this round.
        /// </summary>
        protected async Task DoOBSConversionsAndNotifySubscribers(SWInstrument swInstrument, OrderBookSnapshot initialObs, SWConcDictionary<string, SWConcDictionary<SWOrderBookSubscription, SWBuffer<OrderBookSnapshot>>> subscriberDictionary)
        {
            if (subscriberDictionary.TryGetValue(swInstrument.SymbolSW, out var subscribersAndBuffers))
            {
                var toCurrencyTypes = subscribersAndBuffers
                    .Select(s => s.Key.CurrencyType)
                    .ToHashSet();
                var mappings = await GetMappingsAndSpecificCurrencyOrderbooks(swInstrument, initialObs, toCurrencyTypes);
                foreach (var subscription in subscribersAndBuffers)
                {
                    if (mappings.TryGetValue(subscription.Key.CurrencyType, out OrderBookSnapshot obsWithCurrency))
                    {
                        await subscription.Value.Enqueue(obsWithCurrency);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one snapshot per requested currency type. The original is reused when the type,
        /// or the currency string behind it, matches the source. Contract books need a Multiplier.
        /// Base and Quote convert to each other via each level's price, and either can be converted
        /// to the user currency through the converter. Any other combination produces no entry.
        /// </summary>
        private async Task<Dictionary<CurrencyType, OrderBookSnapshot>> GetMappingsAndSpecificCurrencyOrderbooks(SWInstrument swInstrument, OrderBookSnapshot initialObs, HashSet<CurrencyType> toCurrencyTypes)
        {
            var mappings = new Dictionary<CurrencyType, OrderBookSnapshot>();
            // Convert currency
            foreach (var toCurrencyType in toCurrencyTypes)
            {
                OrderBookSnapshot obs = initialObs;
                CurrencyType fromCurrencyType = initialObs.CurrencyType;
                // The same type needs no conversion, and the original snapshot is shared.
                if (fromCurrencyType == toCurrencyType)
                {
                    if (!mappings.ContainsKey(toCurrencyType))
                    {
                        mappings.Add(toCurrencyType, obs);
                    }
                    continue;
                }

                string fromCurrency = swInstrument.GetCurrencyString(fromCurrencyType);
                string toCurrency = swInstrument.GetCurrencyString(toCurrencyType);

                // Different types that name the same currency, such as Quote and UserCurrency both
                // resolving to one code, also reuse the original.
                if (fromCurrency == toCurrency)
                {
                    if (!mappings.ContainsKey(toCurrencyType))
                    {
                        mappings.Add(toCurrencyType, obs);
                    }
                    continue;
                }

                // Without a Multiplier, contract sizes cannot be converted and this target type
                // gets no snapshot.
                if (fromCurrencyType == CurrencyType.Contract)
                {
                    if (swInstrument.Multiplier == null)
                    {
                        await Logger.LogWarningMessageOnce("Multiplier not set for OrderBookSnapshot conversion from contracts.");
                        continue;
                    }
                    obs = await ConvertOrderBookSnapshotFromContractsToToCurrency(obs, swInstrument, toCurrencyType);
                    // For UserCurrency, the contract conversion already priced the multiplier in
                    // the user currency, so that result is stored directly.
                    if (toCurrencyType == CurrencyType.UserCurrency)
                    {
                        if (mappings.ContainsKey(toCurrencyType))
                        {
                            continue;
                        }
                        mappings.Add(toCurrencyType, obs);
                        continue;
                    }
                    // At this point fromCurrencyType is still Contract, so it is set to the target
                    // and the contract-converted snapshot is stored unchanged by the equality
                    // branch below.
                    if (fromCurrencyType is not CurrencyType.Base and not CurrencyType.Quote)
                    {
                        fromCurrencyType = toCurrencyType;
                    }
                }

                if (fromCurrencyType == toCurrencyType)
                {
                    if (!mappings.ContainsKey(toCurrencyType))
                    {
                        mappings.Add(toCurrencyType, obs);
                    }
                }
                else if (fromCurrencyType == CurrencyType.Quote && toCurrencyType == CurrencyType.Base)
                {
                    if (!mappings.ContainsKey(toCurrencyType))
                    {
                        mappings.Add(toCurrencyType, ConvertOrderBookSnapshotFromQuoteToBase(obs));
                    }
                }
                else if (fromCurrencyType == CurrencyType.Base && toCurrencyType == CurrencyType.Quote)
                {
                    if (!mappings.ContainsKey(toCurrencyType))
                    {
                        mappings.Add(toCurrencyType, ConvertOrderBookSnapshotFromBaseToQuote(obs));
                    }
                }
                else if ((fromCurrencyType is CurrencyType.Base or CurrencyType.Quote) && toCurrencyType == CurrencyType.UserCurrency)
                {
                    // Base books convert through the quote currency and Quote books through the
                    // base currency. Each path first turns sizes into the other leg of the pair,
                    // then applies the rate to the user currency.
                    var userCurrency = _exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency();
                    OrderBookSnapshot convertedToUserCurrency = fromCurrencyType switch
                    {
                        CurrencyType.Base => await ConvertOrderBookSnapshotFromBaseUsingCC(obs, swInstrument.GetCurrencyString(CurrencyType.Quote), userCurrency, toCurrencyType),
                        CurrencyType.Quote => await ConvertOrderBookSnapshotFromQuoteUsingCC(obs, swInstrument.GetCurrencyString(CurrencyType.Base), userCurrency, toCurrencyType),
                        _ => throw new Exception($"Cannot convert to User currency with fromCurrency {fromCurrencyType}. Code path should not get here please send to a dev."),
                    };
                    if (!mappings.ContainsKey(toCurrencyType))
                    {
                        mappings.Add(toCurrencyType, convertedToUserCurrency);
                    }
                }
            }

            return mappings;
        }

        /// <summary>
        /// Prices stay the same and each size is multiplied by the contract multiplier. Example:
        /// multiplier 0.001 in the base currency with target Base turns 250 contracts into 0.25. If
        /// the target differs from the multiplier's currency, the multiplier is converted first, so
        /// 0.001 BTC at 60,000 becomes 60 and sizes are multiplied by 60.
        /// </summary>
        private async Task<OrderBookSnapshot> ConvertOrderBookSnapshotFromContractsToToCurrency(OrderBookSnapshot obs, SWInstrument swInstrument, CurrencyType toCurrencyType)
        {
            if (swInstrument.Multiplier == null)
            {
                await Logger.LogWarningMessageOnce("Multiplier not set for OrderBookSnapshot conversion from contracts.");
                return obs;
            }

            var convertedObs = new OrderBookSnapshot()
            {
                BobId = Id,
                ExchangeName = obs.ExchangeName,
                ExchangeSite = obs.ExchangeSite,
                SymbolExchange = obs.SymbolExchange,
                ExchangeInstrumentKind = obs.ExchangeInstrumentKind,
                SymbolSW = obs.SymbolSW,
                OrderBookSize = obs.OrderBookSize,
                CurrencyType = toCurrencyType,
                DateTimeUTC = obs.DateTimeUTC,
            };

            var currencyConverter = _exchangeServicePackage.TheCurrencyConverter;
            decimal multiplierValue = swInstrument.Multiplier.Value;
            if (toCurrencyType != swInstrument.MultiplierCurrencyType)
            {
                var toCurrency = toCurrencyType == CurrencyType.UserCurrency
                    ? _exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency()
                    : swInstrument.GetCurrencyString(toCurrencyType);
                var conversion = await currencyConverter.ConvertCurrency(swInstrument.GetCurrencyString(swInstrument.MultiplierCurrencyType), toCurrency, multiplierValue, swInstrument.ExchangeName, swInstrument.ExchangeSite);
                // If the conversion yields no value, the unconverted multiplier is used, so sizes
                // stay in the multiplier's currency while the snapshot is labelled with the target
                // type.
                if (conversion.ReturnedValue != null)
                {
                    multiplierValue = conversion.ReturnedValue.Value;
                }
            }

            convertedObs.Bids = new List<OrderBookEntry>();
            foreach (var bid in obs.Bids)
            {
                convertedObs.Bids.Add(new OrderBookEntry() { Price = bid.Price, Size = bid.Size * multiplierValue });
            }
            convertedObs.Offers = new List<OrderBookEntry>();
            foreach (var offer in obs.Offers)
            {
                convertedObs.Offers.Add(new OrderBookEntry() { Price = offer.Price, Size = offer.Size * multiplierValue });
            }
            // The non-null counts are recomputed from the new lists, which have the same number of
            // levels as the source.
            convertedObs.NonNullBids = convertedObs.Bids.Count(b => b.Price.HasValue);
            convertedObs.NonNullOffers = convertedObs.Offers.Count(o => o.Price.HasValue);
            return convertedObs;
        }

        /// <summary>
        /// Divides each size by its price to get base units. A level with a null or zero price is
        /// kept with size 0, so the number of levels does not change.
        /// </summary>
        private OrderBookSnapshot ConvertOrderBookSnapshotFromQuoteToBase(OrderBookSnapshot obs)
        {
            var convertedObs = new OrderBookSnapshot()
            {
                BobId = Id,
                ExchangeName = obs.ExchangeName,
                ExchangeSite = obs.ExchangeSite,
                SymbolExchange = obs.SymbolExchange,
                ExchangeInstrumentKind = obs.ExchangeInstrumentKind,
                SymbolSW = obs.SymbolSW,
                OrderBookSize = obs.OrderBookSize,
                CurrencyType = CurrencyType.Base,
                DateTimeUTC = obs.DateTimeUTC,
            };

            convertedObs.Bids = new List<OrderBookEntry>();
            foreach (var bid in obs.Bids)
            {
                decimal size = 0;
                if (bid.Price != null && bid.Price != 0)
                {
                    size = bid.Size / bid.Price.Value;
                }
                convertedObs.Bids.Add(new OrderBookEntry() { Price = bid.Price, Size = size });
            }
            convertedObs.Offers = new List<OrderBookEntry>();
            foreach (var offer in obs.Offers)
            {
                decimal size = 0;
                if (offer.Price != null && offer.Price != 0)
                {
                    size = offer.Size / offer.Price.Value;
                }
                convertedObs.Offers.Add(new OrderBookEntry() { Price = offer.Price, Size = size });
            }
            convertedObs.NonNullBids = convertedObs.Bids.Count(b => b.Price.HasValue);
            convertedObs.NonNullOffers = convertedObs.Offers.Count(o => o.Price.HasValue);
            return convertedObs;
        }

        /// <summary>
        /// Multiplies each size by its price to get quote units. A null or zero price gives size 0,
        /// but the level is still kept.
        /// </summary>
        private OrderBookSnapshot ConvertOrderBookSnapshotFromBaseToQuote(OrderBookSnapshot obs)
        {
            var convertedObs = new OrderBookSnapshot()
            {
                BobId = Id,
                ExchangeName = obs.ExchangeName,
                ExchangeSite = obs.ExchangeSite,
                SymbolExchange = obs.SymbolExchange,
                ExchangeInstrumentKind = obs.ExchangeInstrumentKind,
                SymbolSW = obs.SymbolSW,
                OrderBookSize = obs.OrderBookSize,
                CurrencyType = CurrencyType.Quote,
                DateTimeUTC = obs.DateTimeUTC,
            };

            convertedObs.Bids = new List<OrderBookEntry>();
            foreach (var bid in obs.Bids)
            {
                decimal size = 0;
                if (bid.Price != null && bid.Price != 0)
                {
                    size = bid.Size * bid.Price.Value;
                }
                convertedObs.Bids.Add(new OrderBookEntry() { Price = bid.Price, Size = size });
            }
            convertedObs.Offers = new List<OrderBookEntry>();
            foreach (var offer in obs.Offers)
            {
                decimal size = 0;
                if (offer.Price != null && offer.Price != 0)
                {
                    size = offer.Size * offer.Price.Value;
                }
                convertedObs.Offers.Add(new OrderBookEntry() { Price = offer.Price, Size = size });
            }
            convertedObs.NonNullBids = convertedObs.Bids.Count(b => b.Price.HasValue);
            convertedObs.NonNullOffers = convertedObs.Offers.Count(o => o.Price.HasValue);
            return convertedObs;
        }

        /// <summary>
        /// Turns a quote-sized book into user currency: the size divided by the price gives base
        /// units, which are then multiplied by the rate of one base unit in the user currency.
        /// Example: 50,000 at 25,000 gives 2, and at a rate of 24,000 that becomes 48,000. Levels
        /// with a null or zero price are dropped.
        /// </summary>
        private async Task<OrderBookSnapshot> ConvertOrderBookSnapshotFromQuoteUsingCC(OrderBookSnapshot obs, string baseCurrency, string toCurrency, CurrencyType toCurrencyType)
        {
            var convertedObs = new OrderBookSnapshot()
            {
                BobId = Id,
                ExchangeName = obs.ExchangeName,
                ExchangeSite = obs.ExchangeSite,
                SymbolExchange = obs.SymbolExchange,
                ExchangeInstrumentKind = obs.ExchangeInstrumentKind,
                SymbolSW = obs.SymbolSW,
                OrderBookSize = obs.OrderBookSize,
                CurrencyType = toCurrencyType,
                DateTimeUTC = obs.DateTimeUTC,
            };

            var rate = (await _exchangeServicePackage.TheCurrencyConverter.ConvertCurrency(baseCurrency, toCurrency, decimal.One, ExchangeName, ExchangeSite)).ReturnedValue;
            if (rate != null)
            {
                convertedObs.Bids = new List<OrderBookEntry>();
                foreach (var bid in obs.Bids)
                {
                    if (bid.Price != null && bid.Price != 0)
                    {
                        var size = bid.Size / bid.Price.Value;
                        size *= rate.Value;
                        convertedObs.Bids.Add(new OrderBookEntry() { Price = bid.Price, Size = size });
                    }
                }
                convertedObs.Offers = new List<OrderBookEntry>();
                foreach (var offer in obs.Offers)
                {
                    if (offer.Price != null && offer.Price != 0)
                    {
                        var size = offer.Size / offer.Price.Value;
                        size *= rate.Value;
                        convertedObs.Offers.Add(new OrderBookEntry() { Price = offer.Price, Size = size });
                    }
                }
            }
            convertedObs.NonNullBids = convertedObs.Bids.Count(b => b.Price.HasValue);
            convertedObs.NonNullOffers = convertedObs.Offers.Count(o => o.Price.HasValue);
            return convertedObs;
        }

        /// <summary>
        /// Turns a base-sized book into user currency: the size times the price gives quote units,
        /// which are then multiplied by the rate of one quote unit in the user currency. Example: 2
        /// at 25,000 gives 50,000, and at a rate of 0.9 that becomes 45,000. Levels without a price
        /// are dropped, while zero-price levels stay with size 0.
        /// </summary>
        private async Task<OrderBookSnapshot> ConvertOrderBookSnapshotFromBaseUsingCC(OrderBookSnapshot obs, string quoteCurrency, string toCurrency, CurrencyType toCurrencyType)
        {
            var convertedObs = new OrderBookSnapshot()
            {
                BobId = Id,
                ExchangeName = obs.ExchangeName,
                ExchangeSite = obs.ExchangeSite,
                SymbolExchange = obs.SymbolExchange,
                ExchangeInstrumentKind = obs.ExchangeInstrumentKind,
                SymbolSW = obs.SymbolSW,
                OrderBookSize = obs.OrderBookSize,
                CurrencyType = toCurrencyType,
                DateTimeUTC = obs.DateTimeUTC,
            };

            var rate = (await _exchangeServicePackage.TheCurrencyConverter.ConvertCurrency(quoteCurrency, toCurrency, decimal.One, ExchangeName, ExchangeSite)).ReturnedValue;
            if (rate != null)
            {
                convertedObs.Bids = new List<OrderBookEntry>();
                foreach (var bid in obs.Bids)
                {
                    if (bid.Price.HasValue)
                    {
                        var size = bid.Size * bid.Price.Value;
                        size *= rate.Value;
                        convertedObs.Bids.Add(new OrderBookEntry() { Price = bid.Price, Size = size });
                    }
                }
                convertedObs.Offers = new List<OrderBookEntry>();
                foreach (var offer in obs.Offers)
                {
                    if (offer.Price.HasValue)
                    {
                        var size = offer.Size * offer.Price.Value;
                        size *= rate.Value;
                        convertedObs.Offers.Add(new OrderBookEntry() { Price = offer.Price, Size = size });
                    }
                }
            }
            convertedObs.NonNullBids = convertedObs.Bids.Count(b => b.Price.HasValue);
            convertedObs.NonNullOffers = convertedObs.Offers.Count(o => o.Price.HasValue);
            return convertedObs;
        }

        /// <summary>
        /// Delta subscribers share the full-orderbook exchange feed with snapshot subscribers. The
        /// feed is started only if no snapshot subscriber exists and stopped only when neither kind
        /// remains. Every subscribe, including a repeat of an existing one, restarts the delta
        /// stream.
        /// </summary>
        protected async Task SubscribeToGenericOrderBookDeltas(
            SWConcDictionary<string, SWConcDictionary<SWOrderBookDeltasSubscription, SWBuffer<SWOrderBookUpdate>>> orderBookSubscribers,
            SWSubscribeType subscribeType,
            string symbolSW,
            SWOrderBookDeltasSubscription swOrderBookSubscription,
            Func<SWSubscribeType, SWInstrument, Task> methodToMakeSubscription)
        {
            if (!TryGetSWInstrumentInternal(symbolSW, out var swInstrument))
            {
                throw new Exception("Could not retrieve SWInstrument from symbolSW " + symbolSW + " on Exchange " + ExchangeName.ToString());
            }

            if (subscribeType == SWSubscribeType.Subscribe)
            {
                SWBuffer<SWOrderBookUpdate>? buffer = null;
                if (!orderBookSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribersAndBuffers))
                {
                    subscribersAndBuffers = new();
                    buffer = CreateSWBuffer(swInstrument.SymbolSW, swOrderBookSubscription);
                    if (!orderBookSubscribers.TryAdd(swInstrument.SymbolSW, subscribersAndBuffers))
                    {
                        if (orderBookSubscribers.TryGetValue(swInstrument.SymbolSW, out subscribersAndBuffers))
                        {
                            subscribersAndBuffers.TryAdd(swOrderBookSubscription, buffer);
                        }
                    }
                    subscribersAndBuffers.TryAdd(swOrderBookSubscription, buffer);

                    // Subscribe to the full OB based if no Full OB is active
                    if (!_fullOrderBookSubscribers.TryGetValue(swInstrument.SymbolSW, out var x))
                    {
                        await methodToMakeSubscription(subscribeType, swInstrument);
                    }
                }
                else
                {
                    if (!subscribersAndBuffers.ContainsKey(swOrderBookSubscription))
                    {
                        buffer = CreateSWBuffer(swInstrument.SymbolSW, swOrderBookSubscription);
                        subscribersAndBuffers.TryAdd(swOrderBookSubscription, buffer);
                    }
                }
                // Runs on every subscribe path, so subscribing again clears the baseline and the
                // subscriber receives a fresh full snapshot on the next tick.
                await StartOrResetDeltaStream(swOrderBookSubscription);
            }
            else
            {
                // The stream is stopped before its buffer is disposed, so no later tick can
                // enqueue into a disposed buffer.
                await StopDeltaStream(swOrderBookSubscription);
                if (!orderBookSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribersAndBuffers))
                {
                    return;
                }
                if (subscribersAndBuffers.TryRemove(swOrderBookSubscription, out var buffer))
                {
                    _exchangeServicePackage.BufferManager.DisposeOfBuffer(buffer);
                }
                // Unsubscribe from the full OB based if no Full OB is active and this Delta is the last one to unsubscribe
                if (subscribersAndBuffers.Count == 0)
                {
                    orderBookSubscribers.TryRemove(swInstrument.SymbolSW, out var result);

                    if (!_fullOrderBookSubscribers.TryGetValue(swInstrument.SymbolSW, out var x))
                    {
                        await methodToMakeSubscription(subscribeType, swInstrument);
                    }
                }
            }
        }

        /// <summary>
        /// GetOrAdd reuses an existing state. The semaphore serialises this with the timer tick and
        /// with StopDeltaStream. The timer is created disarmed, then Change(0) fires it at once,
        /// and since the baseline was cleared that first tick sends a full snapshot.
        /// </summary>
        private async Task StartOrResetDeltaStream(SWOrderBookDeltasSubscription subscription)
        {
            var state = _deltaStreams.GetOrAdd(subscription, s => new DeltaStreamState(s));
            await state.Sem.WaitAsync();

            try
            {
                // A state that StopDeltaStream has just removed and stopped is left alone, so a
                // stopped stream is never restarted.
                if (state.Stopped) { return; }

                // Force re-enter of the interval stream (get already available orderbook as baseline and run calcs at end of TimeSpan)
                state.Timer ??= new Timer(OnDeltaTimerCallback, state, Timeout.Infinite, Timeout.Infinite);
                state.Baseline = null;
                state.Timer.Change(0, Timeout.Infinite);
            }
            finally
            {
                state.Sem.Release();
            }
        }

        /// <summary>
        /// The state is removed from the dictionary before it is stopped, so a later start creates
        /// a fresh state rather than reviving this one.
        /// </summary>
        private async Task StopDeltaStream(SWOrderBookDeltasSubscription subscription)
        {
            if (!_deltaStreams.TryRemove(subscription, out var state)) { return; }
            await state.Sem.WaitAsync();
            try { StopDeltaStreamInternal(state); }
            finally { state.Sem.Release(); }
        }

        /// <summary>
        /// Static and free of locking, so Dispose can call it directly. Stopped is volatile, so a
        /// tick that is already running sees the change.
        /// </summary>
        private static void StopDeltaStreamInternal(DeltaStreamState state)
        {
            state.Stopped = true;
            state.Timer?.Dispose();
            state.Timer = null;
            state.Baseline = null;
        }

        /// <summary>
        /// Timer callbacks cannot be awaited. CalculateAndEnqueueOrderbookDeltas handles its own
        /// errors and rearms the timer.
        /// </summary>
        private async void OnDeltaTimerCallback(object? timerState)
        {
            if (timerState is DeltaStreamState state) { await CalculateAndEnqueueOrderbookDeltas(state); }
        }

        /// <summary>
        /// Per-subscription stream state. Its one-slot semaphore lets only one of start, stop or
        /// tick run at a time, the timer is rearmed once per tick, and Baseline holds the last
        /// snapshot sent.
        /// </summary>
        private class DeltaStreamState
        {
            public DeltaStreamState(SWOrderBookDeltasSubscription subscription) { Subscription = subscription; }

            public SWOrderBookDeltasSubscription Subscription { get; }
            public SemaphoreSlim Sem { get; } = new(1, 1);
            public Timer? Timer { get; set; }
            public OrderBookSnapshot? Baseline { get; set; }
            public volatile bool Stopped;
        }

        /// <summary>
        /// Only the two frequencies listed are supported; any other value throws
        /// NotImplementedException.
        /// </summary>
        private TimeSpan GetTimeSpan(OrderbookUpdateFrequency updateFrequency)
        {
            switch (updateFrequency)
            {
                case OrderbookUpdateFrequency.HundredMilliseconds:
                    return TimeSpan.FromMilliseconds(100);
                case OrderbookUpdateFrequency.OneSecond:
                    return TimeSpan.FromSeconds(1);
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Each tick runs under the semaphore and needs the full book, the delta subscriber entry
        /// and this subscription's buffer, logging whichever is missing. It converts the snapshot
        /// to the subscription's currency type if needed. The first tick after a start or reset
        /// sends the whole snapshot, and later ticks send the difference from the baseline.
        /// </summary>
        private async Task CalculateAndEnqueueOrderbookDeltas(DeltaStreamState state)
        {
            var swInstrumentActive = state.Subscription;
            await state.Sem.WaitAsync();
            try
            {
                if (!state.Stopped && !_disposed)
                {
                    if (_fullOrderBooks.TryGetValue(swInstrumentActive.SymbolSW, out var orderBook))
                    {
                        if (_fullOrderBookDeltasSubscribers.TryGetValue(swInstrumentActive.SymbolSW, out var subscribersAndBuffers))
                        {
                            if (subscribersAndBuffers.TryGetValue(swInstrumentActive, out var buffer))
                            {
                                OrderBookSnapshot obs = await orderBook.GetOrderBookSnapshot();
                                if (obs is null) { await Logger.Debug($"Orderbook subscription to {swInstrumentActive.SymbolSW} on exchange {ExchangeName} with interval {swInstrumentActive.Frequency} returned a null snapshot"); }
                                else
                                {
                                    // If the instrument lookup fails here, the snapshot is sent in
                                    // the book's own currency type.
                                    if (swInstrumentActive.CurrencyType != orderBook.CurrencyType)
                                    {
                                        if (TryGetSWInstrumentInternal(orderBook.SymbolSW, out var bobSwInstrument))
                                        {
                                            var map = await GetMappingsAndSpecificCurrencyOrderbooks(bobSwInstrument, obs, new() { swInstrumentActive.CurrencyType });
                                            if (map.TryGetValue(swInstrumentActive.CurrencyType, out obs) == false)
                                            {
                                                throw new Exception($"Could not get mapping for required currency type for {bobSwInstrument} on {ExchangeName}");
                                            }
                                        }
                                    }

                                    // Will enqueue the first orderBooksnapshot instead of delta to give frontend baseline 
                                    var obUpdate = state.Baseline is not null
                                        ? GetSWOrderbookUpdate(state.Baseline, obs)
                                        : new SWOrderBookUpdate(obs);

                                    // The baseline is stored after any conversion, so the next
                                    // diff compares snapshots in the same currency type.
                                    state.Baseline = obs;

                                    await buffer.Enqueue(obUpdate);
                                }

                            }
                            else
                            {
                                await Logger.Warn($"Could not retrieve orderbook delta subscription buffer for {swInstrumentActive.SymbolSW} on exchange {ExchangeName}");
                            }
                        }
                        else
                        {
                            await Logger.Warn($"Could not retrieve orderbook delta subscription for {swInstrumentActive.SymbolSW} on exchange {ExchangeName}");
                        }
                    }
                    else
                    {
                        await Logger.Debug($"Could not retrieve orderbook for {swInstrumentActive.SymbolSW} on exchange {ExchangeName}");
                    }
                }

            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(CalculateAndEnqueueOrderbookDeltas));
                }
                catch (Exception) { }
            }
            finally
            {
                // The timer is rearmed for one period after this tick finishes, so ticks never
                // overlap and the period counts from the end of processing. Dispose can dispose
                // the timer without holding the semaphore, hence the ObjectDisposedException
                // catch. The semaphore is released whatever happens.
                try
                {
                    // Re-callback at end of timestamp to run calcs again 
                    if (!state.Stopped && !_disposed) { var timeSpan = GetTimeSpan(state.Subscription.Frequency); state.Timer?.Change(Convert.ToInt32(timeSpan.TotalMilliseconds), Timeout.Infinite); }
                }
                catch (ObjectDisposedException) { }
                finally { state.Sem.Release(); }
            }
        }

        /// <summary>
        /// SymbolSW comes from the old snapshot and the checksum from the new one, so the receiver
        /// can check the book it reconstructs against the checksum.
        /// </summary>
        private SWOrderBookUpdate GetSWOrderbookUpdate(OrderBookSnapshot obsOld, OrderBookSnapshot obsNew)
        {
            List<OrderBookEntry> changeBids = GetDeltas(obsOld.Bids, obsNew.Bids, true);
            List<OrderBookEntry> changeOffers = GetDeltas(obsOld.Offers, obsNew.Offers, false);
            return new SWOrderBookUpdate
            {
                BobId = Id,
                SymbolSW = obsOld.SymbolSW,
                Bids = changeBids,
                Offers = changeOffers,
                OBUpdateType = OrderbookUpdateType.Modify,
                Checksum = ExchangeUtils.GetSWChecksum(obsNew)
            };
        }

        /// <summary>
        /// A merge walk over two price-sorted lists, with bids descending and offers ascending.
        /// Example bids: old 100:1, 99:2, 98:3 and new 100:1, 99:5, 97:4. Level 100 is unchanged
        /// and skipped, 99 becomes 99:5, and 98 has fallen out, so 98:0 is emitted. The trailing
        /// new 97:4 is added, giving 99:5, 98:0, 97:4.
        /// </summary>
        private List<OrderBookEntry> GetDeltas(
            List<OrderBookEntry> oldEntries,
            List<OrderBookEntry> newEntries,
            bool descending
            )
        {
            int oldIndex = 0;
            int newIndex = 0;
            var allDeltas = new List<OrderBookEntry>();

            while (oldIndex < oldEntries.Count && newIndex < newEntries.Count)
            {
                var oldEntry = oldEntries[oldIndex];
                var newEntry = newEntries[newIndex];

                // Prices match: the new entry is emitted only when its size has changed.
                if (newEntry.Price == oldEntry.Price)
                {
                    if (newEntry.Size != oldEntry.Size)
                    {
                        allDeltas.Add(newEntry);
                    }
                    oldIndex++;
                    newIndex++;
                }
                else if ((descending && newEntry.Price < oldEntry.Price) || (!descending && newEntry.Price > oldEntry.Price))
                {
                    // The new list has moved past this old price, so that level has disappeared
                    // and is sent with size 0.
                    allDeltas.Add(new OrderBookEntry() { Price = oldEntry.Price, Size = 0 });
                    oldIndex++;
                }
                else
                {
                    // A price present only in the new list is emitted as it stands.
                    allDeltas.Add(newEntry);
                    newIndex++;
                }
            }

            // Leftover new levels are added unless their size is 0.
            while (newIndex < newEntries.Count)
            {
                var newEntry = newEntries[newIndex];
                if (newEntry.Size != 0)
                {
                    allDeltas.Add(newEntry);
                }
                newIndex++;
            }

            // Leftover old levels no longer exist and are sent as removals with size 0.
            while (oldIndex < oldEntries.Count)
            {
                var oldEntry = oldEntries[oldIndex];
                allDeltas.Add(new OrderBookEntry() { Price = oldEntry.Price, Size = 0 });
                oldIndex++;
            }

            return allDeltas;
        }
        #endregion

        public Task<bool> SubscribeToBobInfo(
            SWSubscribeType subscribeType,
            Func<BobInfoDTO, Task> callback,
            SWOriginScope originScope)
        {
            // Returns false before Init has created the feed.
            return _bobInfoFeed?.Subscribe(subscribeType, callback, originScope) ?? Task.FromResult(false);
        }

        protected virtual Task SubscribeToBobInfoUpstream(SWSubscribeType subscribeType)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The feed's snapshot always holds exactly one element, the current BobInfo.
        /// </summary>
        private Task<List<BobInfoDTO>> GetBobInfoSnapshot()
        {
            return Task.FromResult(new List<BobInfoDTO> { _bobInfo.GetDTO() });
        }

        public BobInfoDTO GetBobInfo()
        {
            return _bobInfo.GetDTO();
        }

        /// <summary>
        /// IsDirty is cleared only after Publish succeeds, so if publishing throws, the next call
        /// tries again.
        /// </summary>
        protected async Task NotifyBobInfoChanged()
        {
            if (_bobInfo.IsDirty)
            {
                await _bobInfoFeed.Publish(_bobInfo.GetDTO());
                _bobInfo.IsDirty = false;
            }
        }

        #region Stability
        /// <summary>
        /// A one-shot timer that is rearmed after each tick.
        /// </summary>
        protected Timer _bobStabilityTimer;

        protected void SetupBobStabilityTimer()
        {
            // Created without a due time, then armed for a single firing; BobStabilityTimer_Tick
            // rearms it.
            _bobStabilityTimer = new(BobStabilityTimer_Tick);
            _bobStabilityTimer.Change(_bobStabilityIntervalMilliseconds, -1);
        }

        /// <summary>
        /// Rearms in finally, so a failed query or publish does not stop future ticks; the return
        /// statements in catch still run that finally. After Dispose the field is null and no rearm
        /// happens.
        /// </summary>
        private async void BobStabilityTimer_Tick(object? state)
        {
            try
            {
                await QueryBobStabilityAndUpdateBobInfo();
                await NotifyBobInfoChanged();
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(BobStabilityTimer_Tick));
                    return;
                }
                catch (Exception)
                {
                    return;
                }
            }
            finally
            {
                _bobStabilityTimer?.Change(_bobStabilityIntervalMilliseconds, -1);
            }
        }

        /// <summary>
        /// Empty by default. A subclass overrides it to update _bobInfo, which the tick then
        /// publishes if dirty.
        /// </summary>
        protected virtual async Task QueryBobStabilityAndUpdateBobInfo()
        {
        }
        #endregion

        /// <summary>
        /// Base, quote and exchange name are always checked first. Spot gives BTCUSDT, margin gives
        /// BTCUSDT-Margin, and a perpetual settled in USDT gives BTCUSDT-Perp(USDT). Futures add
        /// the expiry as yyMMdd and the settlement currency in parentheses, and options add expiry,
        /// strike and option kind. SetSWInstrumentHash is called only after SymbolSW has been
        /// assigned.
        /// </summary>
        protected void SetSymbolSW(SWInstrument swi)
        {
            ValidateBaseCurrency(swi);
            ValidateQuoteCurrency(swi);
            ValidateExchangeName(swi);

            switch (swi.InstrumentKind)
            {
                case InstrumentKind.Spot:
                    swi.SymbolSW = CreateSpotSymbolSW(swi.BaseCurrency, swi.QuoteCurrency);
                    break;

                case InstrumentKind.Margin:
                    swi.SymbolSW = swi.BaseCurrency + swi.QuoteCurrency + "-Margin";
                    break;

                case InstrumentKind.Future:
                    // Futures and options require an expiry. Only perpetuals check the settlement
                    // currency.
                    ValidateExpiryDateTime(swi);
                    swi.SymbolSW = $"{swi.BaseCurrency}{swi.QuoteCurrency}-{swi.ExpiryDateTime:yyMMdd}({swi.SettlementCurrency})";
                    break;

                case InstrumentKind.Perpetual:
                    ValidateSettlementCurrency(swi);
                    swi.SymbolSW = $"{swi.BaseCurrency}{swi.QuoteCurrency}-Perp({swi.SettlementCurrency})";
                    break;
                case InstrumentKind.Option:
                    ValidateExpiryDateTime(swi);
                    swi.SymbolSW = $"{swi.BaseCurrency}{swi.QuoteCurrency}-{swi.ExpiryDateTime:yyMMdd}-{swi.StrikePrice}-{swi.OptionKind}";
                    break;
                default:
                    throw new Exception("Could not set SymbolSW for an instrument on exchange " + swi.ExchangeName.ToString());
            }
            swi.SetSWInstrumentHash();
        }

        /// <summary>
        /// Plain base-then-quote concatenation. This is the same key shape HandlePrefixes and
        /// HandleSuffixes build when they look up spot instruments.
        /// </summary>
        protected string CreateSpotSymbolSW(string baseCurrency, string quoteCurrency)
        {
            return baseCurrency + quoteCurrency;
        }

        private void ValidateExchangeName(SWInstrument swi)
        {
            // Checks the instrument's own exchange name, not this Bob's.
            if (swi.ExchangeName == ExchangeName.Undefined)
            {
                throw new Exception("The ExchangeName for an instrument needs to be set before SymbolSW can be set on Exchange " + ExchangeName.ToString());
            }
        }

        private void ValidateBaseCurrency(SWInstrument swi)
        {
            if (string.IsNullOrEmpty(swi.BaseCurrency))
            {
                throw new Exception("The BaseCurrency for an instrument needs to be set before SymbolSW can be set on Exchange " + ExchangeName.ToString());
            }
        }

        private void ValidateQuoteCurrency(SWInstrument swi)
        {
            if (string.IsNullOrEmpty(swi.QuoteCurrency))
            {
                throw new Exception("The QuoteCurrency for an instrument needs to be set before SymbolSW can be set on Exchange " + ExchangeName.ToString());
            }
        }

        private void ValidateExpiryDateTime(SWInstrument swi)
        {
            if (swi.ExpiryDateTime == null)
            {
                throw new Exception("The ExpiryDateTime for this instrument needs to be set before SymbolSW can be set on Exchange " + ExchangeName.ToString());
            }
        }

        private void ValidateSettlementCurrency(SWInstrument swi)
        {
            if (string.IsNullOrEmpty(swi.SettlementCurrency))
            {
                throw new Exception("The SettlementCurrency for this instrument needs to be set before SymbolSW can be set on Exchange " + ExchangeName.ToString());
            }
        }
        /// <summary>
        /// Each exchange value maps to its own converter class, one value maps to null, and any
        /// unlisted value throws.
        /// </summary>
        protected ExchangeCurrencyConverter? GetExchangeCurrencyConverter()
        {
            return ExchangeName switch
            {
                ExchangeName.Backtesting => new BacktestingExchange.BacktestingCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.Binance => new Binance.BinanceCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.Bitget => new Bitget.BitgetCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.Bybit => new Bybit.BybitCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.Coinbase => new Coinbase.CoinbaseCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.CoinGecko => new CoinGecko.CoinGeckoCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.CustomBalance => new CustomBalance.CustomBalanceCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.Deribit => new Deribit.DeribitCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.FTX => null,
                ExchangeName.GateIo => new GateIO.GateIOCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.Htx => new HTX.HTXCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.KrakenSpot => new KrakenSpot.KrakenSpotCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.Okx => new OKX.OKXCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.SimExchange => new SimExchange.SimExchangeCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.Valr => new VALR.VALRCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.UPbit => new UPbit.UPbitCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.HyperLiquid => new HyperLiquid.HyperLiquidCurrencyConverter(this, _exchangeServicePackage),
                ExchangeName.Lighter => new Lighter.LighterCurrencyConverter(this, _exchangeServicePackage),

                _ => throw new NotImplementedException("Please ask a developer to write code to instantiate an ExchangeCurrencyConverter for this instance of Bob: " + ExchangeName.ToString()),
            };
        }
        /// <summary>
        /// Returns a candle stamped with this Bob's identity and the instrument's symbols; the
        /// caller fills in everything else.
        /// </summary>
        protected MarketCandle CreateMarketCandle(SWInstrument swInstrument, Interval interval)
        {
            return new MarketCandle()
            {
                BobId = Id,
                ExchangeName = ExchangeName,
                ExchangeSite = ExchangeSite,
                SymbolExchange = swInstrument.SymbolExchange,
                SymbolSW = swInstrument.SymbolSW,
                Interval = interval,
            };
        }
        /// <summary>
        /// The DTO counterpart of CreateMarketCandle, stamped the same way.
        /// </summary>
        protected MarketCandleDTO CreateMarketCandleDto(SWInstrument swInstrument, Interval interval)
        {
            return new MarketCandleDTO()
            {
                BobId = Id,
                ExchangeName = ExchangeName,
                ExchangeSite = ExchangeSite,
                SymbolExchange = swInstrument.SymbolExchange,
                SymbolSW = swInstrument.SymbolSW,
                Interval = interval,
            };
        }
        /// <summary>
        /// Both the funding interval and the APR are required; a null for either throws instead of
        /// returning a partial record.
        /// </summary>
        protected SWHistoricalFundingRateDTO CreateHistoricalFundingRateDTO(SWInstrument swInstrument, decimal fundingRate, DateTime timeStampUTC)
        {
            var dto = new SWHistoricalFundingRateDTO()
            {
                BobId = Id,
                ExchangeName = ExchangeName,
                ExchangeSite = ExchangeSite,
                SymbolExchange = swInstrument.SymbolExchange,
                SymbolSW = swInstrument.SymbolSW,
                FundingRate = fundingRate,
            };

            decimal? interval = swInstrument.FundingIntervalInMinutes;
            if (interval == null)
            {
                throw new System.NullReferenceException("FundingIntervalInMinutes is null. Cannot create funding history dto");
            }
            else
            {
                dto.FundingIntervalInMinutes = interval.Value;
            }

            decimal? apr = swInstrument.CalculateAPR(fundingRate);
            if (apr == null)
            {
                throw new System.NullReferenceException("FundingAPR is null. Cannot create funding history dto");
            }
            else
            {
                dto.FundingAPR = apr.Value;
            }

            dto.TimestampUTC = timeStampUTC;

            return dto;
        }

        /// <summary>
        /// The keys are copied with ToList so entries can be removed while looping. Each buffer is
        /// disposed through the BufferManager, and the final Clear drops anything added in the
        /// meantime.
        /// </summary>
        private void DisposeOfSubscriberDictionary<T1, T2>(SWConcDictionary<string, SWConcDictionary<T1, SWBuffer<T2>>> subscribers)
        {
            foreach (var symbolSW in subscribers.Keys.ToList())
            {
                if (subscribers.TryRemove(symbolSW, out var subscribersAndBuffers))
                {
                    foreach (var subscriber in subscribersAndBuffers.Keys.ToList())
                    {
                        if (subscribersAndBuffers.TryRemove(subscriber, out var buffer))
                        {
                            _exchangeServicePackage.BufferManager.DisposeOfBuffer(buffer);
                        }
                    }
                }
            }
            subscribers.Clear();
        }

        /// <summary>
        /// _disposed is set first, so all notification paths go quiet before teardown begins. Delta
        /// streams are stopped before their buffers are disposed. Event handlers are detached
        /// before the provider is disposed. The feeds and the stability timer come next, and Bob's
        /// own change-notification buffers are released last.
        /// </summary>
        public virtual void Dispose()
        {
            _disposed = true;

            ExchangeCurrencyConverter?.Dispose();

            //Candles
            _swMarketCandleSubscribers.Clear();
            _swMarketCandles.Clear();

            //Orderbooks
            DisposeOfSubscriberDictionary(_fullOrderBookSubscribers);
            // Stops each stream without taking its semaphore. A tick already running sees Stopped
            // or _disposed and skips rearming, and it catches the ObjectDisposedException if the
            // timer is already gone.
            foreach (var state in _deltaStreams.ValuesList) { StopDeltaStreamInternal(state); }
            _deltaStreams.Clear();
            DisposeOfSubscriberDictionary(_fullOrderBookDeltasSubscribers);
            _fullOrderBooks.Clear();

            //CC
            _currencyConverterSubscribers.Clear();
            _currencyConverterPrices.Clear();

            //TradeMetadata
            DisposeOfSubscriberDictionary(_swTradeMetadataSubscribers);
            _swTradeMetadata.Clear();

            //Trade
            DisposeOfSubscriberDictionary(_swTradeSubscribers);
            _swTrades.Clear();

            //Price
            DisposeOfSubscriberDictionary(_swPriceSubscribers);
            _swPrices.Clear();

            //BBO
            DisposeOfSubscriberDictionary(_bboSubscribers);
            _bbos.Clear();

            //Unique Instruments
            _uniqueExchangeSymbol_SWInstruments.Clear();
            _swInstruments.Clear();

            //Unique Currencies
            _exchangeCurrency_to_SWCurrency.Clear();
            _swCurrencies.Clear();

            // SyncContext is read again here through the provider, which is still alive at this
            // point.
            if (SyncContext != null)
            {
                SyncContext.OnRateLimitChanged -= SyncContext_OnRateLimitChanged;
            }

            //MarketDataProvider
            if (MarketDataProvider != null)
            {
                MarketDataProvider.ExchangeInstrumentsUpdated -= this._marketDataProvider_ExchangeInstrumentsUpdated;
                MarketDataProvider.ExchangeCurrenciesUpdated -= this._marketDataProvider_ExchangeCurrenciesUpdated;
                MarketDataProvider.BosSocketStabilityReport -= OnBosSocketStabilityReport;
                MarketDataProvider.OnRestRequestFeedback -= MarketDataProvider_OnRestRequestFeedback;
                MarketDataProvider.Dispose();
            }

            _bobInfoFeed?.Dispose();
            _restRequestFeedbackFeed?.Dispose();
            _rateLimitFeed?.Dispose();

            //Timer
            _bobStabilityTimer?.Dispose();
            // Cleared so a tick that is still running finds no timer to rearm.
            _bobStabilityTimer = null;

            //Bob
            _exchangeServicePackage.BufferManager.DisposeOfBuffer(_swCurrenciesUpdatedBuffer);
            _exchangeServicePackage.BufferManager.DisposeOfBuffer(_swInstrumentsUpdatedBuffer);
        }
    }
}
