/*
 * Holds one API key's account state (balances, positions, orders, fills, sub-accounts and account
 * instruments) in concurrent dictionaries, and hands changes to subscribers through per-subscriber
 * buffers. The constructor must run first: it wires the private exchange, creates the named
 * buffers and origin-scoped feeds, and then attaches event handlers. Init runs next; it starts the
 * private exchange, picks up Bob and seeds account instruments from Bob's instrument list. The
 * balance, position, order and fill subscribe methods share one routine that gives each callback
 * its own buffer and can deliver a snapshot before later deltas.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Components;
using MITEVEX.Engine.Components.EngineSubWayDataMods;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Models;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;

namespace MITEVEX.Engine.Exchanges
{
    public abstract partial class SWExchangeBase : ISWExchange
    {
        #region Public accessors

        /// <summary>
        /// When PrivateExchange or its Requestor is null, this returns a new ApiKey so callers
        /// still get a non-null value; the constructor reads PrivateExchange.Requestor.Key directly
        /// instead of going through this property.
        /// </summary>
        protected ApiKey Key => PrivateExchange?.Requestor?.Key ?? new ApiKey();

        /// <summary>
        /// Each read converts _swExchangeInfo through GetDTO; the constructor fills its KeyDTO from
        /// the requestor's key.
        /// </summary>
        public MITEVEX.Models.DTO.Private.SWExchangeInfoDTO SWExchangeInfo => _swExchangeInfo.GetDTO();
        protected SWExchangeInfo _swExchangeInfo = new SWExchangeInfo();

        /// <summary>
        /// Assigned only in the constructor; every feed, buffer name and event hookup below depends
        /// on it.
        /// </summary>
        public IEnginePrivateExchange PrivateExchange { get; private set; }

        /// <summary>
        /// Set from PrivateExchange.Bob in Init_Internal_Common, so it is null before Init and
        /// stays null if the private exchange supplies none; in that case instrument tracking is
        /// skipped.
        /// </summary>
        public IEngineBob Bob
        {
            get;
            protected set;
        }

        /// <summary>
        /// The same object as Bob, exposed through the IBob interface.
        /// </summary>
        public IBob IBob => Bob;

        protected SWConcDictionary<string, AccountInstrument> _accountInstruments { get; set; }
            = new SWConcDictionary<string, AccountInstrument>();
        /// <summary>
        /// A set of delegates, so adding the same callback twice keeps a single entry.
        /// </summary>
        private ConcurrentHashSet<Func<AccountInstrumentsNotification, Task>> _accountInstrumentsSubscribers = new ConcurrentHashSet<Func<AccountInstrumentsNotification, Task>>();

        /// <summary>
        /// Each semaphore starts at count 1 with a maximum of 1, so it works as a single-holder
        /// lock per data kind.
        /// </summary>
        protected SemaphoreSlim _balancesSubscriptionSemaphore = new SemaphoreSlim(1, 1);
        protected SemaphoreSlim _positionsSubscriptionSemaphore = new SemaphoreSlim(1, 1);
        protected SemaphoreSlim _ordersSubscriptionSemaphore = new SemaphoreSlim(1, 1);
        protected SemaphoreSlim _fillSubscriptionSemaphore = new SemaphoreSlim(1, 1);
        protected SemaphoreSlim _accountInstrumentSubscriptionSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Created in the constructor as an all-items buffer whose consumer is
        /// PassAlongAccountInstrumentsNotification.
        /// </summary>
        protected SWBuffer<AccountInstrumentsNotification> _accountInstrumentsNotificationBuffer;

        /// <summary>
        /// Current account state keyed by string; the public getters map these to DTO lists, and
        /// the internal getters return the model objects themselves.
        /// </summary>
        protected SWConcDictionary<string, SWBalance> _balances = new SWConcDictionary<string, SWBalance>();
        protected SWConcDictionary<string, SWPosition> _positions = new SWConcDictionary<string, SWPosition>();
        protected SWConcDictionary<string, SWOrder> _orders = new SWConcDictionary<string, SWOrder>();
        protected SWConcDictionary<string, SWFill> _fills = new SWConcDictionary<string, SWFill>();
        protected SWConcDictionary<string, SWSubAccount> _subAccounts { get; set; } = new SWConcDictionary<string, SWSubAccount>();

        /// <summary>
        /// The key is the subscriber delegate and the value is that subscriber's own buffer.
        /// Re-subscribing an equal delegate (same target and method) is a no-op, and unsubscribing
        /// needs an equal delegate to find and dispose the buffer.
        /// </summary>
        protected SWConcDictionary<Func<SWBalanceNotification, Task>, SWBuffer<SWBalanceNotification>> _balanceDeltaSubscribers = new SWConcDictionary<Func<SWBalanceNotification, Task>, SWBuffer<SWBalanceNotification>>();
        protected SWConcDictionary<Func<SWPositionNotification, Task>, SWBuffer<SWPositionNotification>> _positionDeltasSubscribers = new SWConcDictionary<Func<SWPositionNotification, Task>, SWBuffer<SWPositionNotification>>();
        protected SWConcDictionary<Func<SWOrderNotification, Task>, SWBuffer<SWOrderNotification>> _orderDeltaSubscribers = new SWConcDictionary<Func<SWOrderNotification, Task>, SWBuffer<SWOrderNotification>>();
        protected SWConcDictionary<Func<SWFillNotification, Task>, SWBuffer<SWFillNotification>> _fillDeltaSubscribers = new SWConcDictionary<Func<SWFillNotification, Task>, SWBuffer<SWFillNotification>>();


        /// <summary>
        /// Created in the constructor to forward to PassAlongReconFeedback; the subscriber set is
        /// changed only by SubscribeToReconFeedback.
        /// </summary>
        private SWBuffer<ReconTriesExceeded> _reconFeedbackBuffer;
        protected ConcurrentHashSet<Func<ReconTriesExceeded, Task>> _reconFeedbackSubscribers = new ConcurrentHashSet<Func<ReconTriesExceeded, Task>>();


        #endregion
        #region Exchange etc setup

        protected SWConcDictionary<string, (OrderCreationSource, Guid)> _orderCreationSource = new SWConcDictionary<string, (OrderCreationSource, Guid)>();
        /// <summary>
        /// A plain List filled by Init's catch block and rewritten in Init's finally block;
        /// GetAccountInitializationErrors hands out copies.
        /// </summary>
        protected List<string> _accountInitializationErrors = new List<string>();

        protected readonly IEngineExchangeServicePackage _exchangeServicePackage;
        protected readonly ISWFunnel _sWFunnel;
        private readonly IClassificationHelper _classificationHelper;
        protected readonly IEngineSubWay _subWay;
        protected ILogger Logger;
        protected MITEVEX.Engine.Exchanges.CurrencyConverters.TheCurrencyConverter CurrencyConverter;
        protected SWConcDictionary<string, SWEnsureOrderAddedInfo> _orderInfoBucket = new SWConcDictionary<string, SWEnsureOrderAddedInfo>();
        /// <summary>
        /// These are protected and not readonly, so derived exchanges can replace these retry
        /// counts and the recon interval.
        /// </summary>
        protected int _numberOfGeneralOrderRefreshAttemps = 10;
        protected int _numberOfBucketOrderRefreshAttemps = 3;
        protected int _reconTimerIntervalSeconds = 30;
        protected Timer _slowChangingDataPushingTimer;
        private Timer _balancesTimer;
        protected Timer _bpoReconTimer;
        protected DateTime _lastSuccessfulReconTimerCompletionTimeSWUTC;

        protected ConcurrentDictionary<string, string> _removedCompletedUnfilledOrderIds = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Created with an initial count of 1 and no maximum, unlike the subscription semaphores
        /// above, which cap at 1.
        /// </summary>
        private SemaphoreSlim _clientOrderIdSemaphore = new SemaphoreSlim(1);
        protected Random _clientOrderIdRand = new Random();
        private int _minSecondsBetweenCurrencyConversions = 3;

        /// <summary>
        /// All four feeds are built in the constructor with an upstream subscribe method, the
        /// shared BufferManager, a name and the Logger. The rate-limit and exchange-info feeds also
        /// get a snapshot function and a per-item id selector.
        /// </summary>
        protected OriginScopedFeed<RateLimitSnapshotDTO> _rateLimitFeed;
        protected OriginScopedFeed<RequestorHealthDTO> _requestorHealthFeed;
        protected OriginScopedFeed<RestRequestFeedbackDTO> _restRequestFeedbackFeed;
        protected OriginScopedFeed<SWExchangeInfoDTO> _swExchangeInfoFeed;


        /// <summary>
        /// The order of steps matters. PrivateExchange must be assigned before anything reads Key,
        /// because Key reads PrivateExchange.Requestor.Key. Logger must be set before the feeds
        /// receive it. Each buffer name follows the pattern "SWExchange|&lt;exchange&gt;|&lt;key id
        /// substring&gt;|&lt;topic&gt;".
        /// </summary>
        public SWExchangeBase(IEnginePrivateExchange privateExchangeBase,
            IEngineExchangeServicePackage exchangeServicePackage,
            IEngineSubWay subWay,
            IClassificationHelper classificationHelper,
            ISWFunnel sWFunnel)
        {
            PrivateExchange = privateExchangeBase;
            _exchangeServicePackage = exchangeServicePackage;
            _sWFunnel = sWFunnel;
            _classificationHelper = classificationHelper;
            _subWay = subWay;

            Logger = _exchangeServicePackage.Logger;
            CurrencyConverter = _exchangeServicePackage.TheCurrencyConverter;
            // Reads the key straight from PrivateExchange.Requestor, so a null Requestor throws
            // here.
            _swExchangeInfo.KeyDTO = PrivateExchange.Requestor.Key.GetApiKeyDTO();

            _accountInstrumentsNotificationBuffer = _exchangeServicePackage.BufferManager.CreateAllItemsBuffer<AccountInstrumentsNotification>(PassAlongAccountInstrumentsNotification, $"SWExchange|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|AccountInstrumentsNotification");

            _requestorHealthFeed = new OriginScopedFeed<RequestorHealthDTO>(
                 SubscribeToRequestorHealthUpdateUpstream,
                _exchangeServicePackage.BufferManager,
                $"SWExchange|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|RequestorHealthUpdates",
                Logger);

            _restRequestFeedbackFeed = new OriginScopedFeed<RestRequestFeedbackDTO>(
                 SubscribeToRestRequestFeedbackUpstream,
                _exchangeServicePackage.BufferManager,
                $"SWExchange|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|RestRequestFeedback",
                Logger);

            _rateLimitFeed = new OriginScopedFeed<RateLimitSnapshotDTO>(
                 SubscribeToRateLimitUpdatesUpstream,
                _exchangeServicePackage.BufferManager,
                $"SWExchange|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|RateLimitsUpdated",
                 Logger,
                 () => { return PrivateExchange.Requestor.SyncContext.GetPrivateRateLimitSnapshots(Key.UniqueId); },
                 (x) => { return x.RateLimitModelUniqueId; });


            _reconFeedbackBuffer = _exchangeServicePackage.BufferManager.CreateAllItemsBuffer<ReconTriesExceeded>(PassAlongReconFeedback, $"SWExchange|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|ReconFeedback");

            _swExchangeInfoFeed = new OriginScopedFeed<SWExchangeInfoDTO>(
                 SubscribeToSWExchangeInfoUpstream,
                _exchangeServicePackage.BufferManager,
                $"SWExchange|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|SWExchangeInfoUpdated",
                Logger,
                 GetSWExchangeInfoSnapshot,
                (x) => { return x.KeyDTO.UniqueId; });

            // Handlers are attached only after every feed and buffer above has been assigned.
            PrivateExchange.OnRestRequestFeedback += PrivateExchange_OnRestRequestFeedback;
            PrivateExchange.OnRequestorHealthUpdate += PrivateExchange_OnRequestorHealthUpdate;
            PrivateExchange.Requestor.SyncContext.OnRateLimitChanged += SyncContext_OnRateLimitChanged;

            // Runs last, after Logger, Key and the feeds are available.
            SetupBalancesTimer();
        }

        /// <summary>
        /// Wraps Init_Internal. On failure the message is recorded and the original exception is
        /// rethrown with "throw;", which keeps its stack trace. The finally block runs whether or
        /// not Init failed. Any recorded message for which ExchangeErrorHelper finds an override
        /// with non-empty NewTextMessage is replaced by that text. For example, a stored "X" whose
        /// override text is "Y" becomes "Y".
        /// </summary>
        public async Task Init()
        {

            try
            {
                await Logger.Debug("Initializing SWExchange for " + Key.ExchangeName + " " + Key.Site + " " + Key.AccountName);

                await Init_Internal();

                await Logger.Debug("Initialized SWExchange for " + Key.ExchangeName + " " + Key.Site + " " + Key.AccountName);
            }
            catch (Exception ex)
            {
                _accountInitializationErrors.Add(ex.Message);
                throw;
            }
            finally
            {
                // An index loop is used because entries are replaced in place; setting a List<T>
                // element inside a foreach over that list would make the enumerator throw.
                for (var accountInitializationErrorsIndex = 0; accountInitializationErrorsIndex < _accountInitializationErrors.Count; accountInitializationErrorsIndex++)
                {
                    if (_exchangeServicePackage.ExchangeErrorHelper.TryGetExchangeErrorOverrideContainingMessage(Key.ExchangeName, _accountInitializationErrors[accountInitializationErrorsIndex], out var o) && !string.IsNullOrEmpty(o.NewTextMessage))
                    {
                        _accountInitializationErrors[accountInitializationErrorsIndex] = o.NewTextMessage;
                    }
                }

            }

        }

        /// <summary>
        /// The base version runs only the common setup; derived exchanges override this hook to add
        /// their own steps.
        /// </summary>
        protected virtual async Task Init_Internal()
        {
            await Init_Internal_Common();
        }

        protected async Task Init_Internal_Common()
        {
            // Must complete before Bob is read, since Bob comes from the private exchange.
            await PrivateExchange.Init();

            Bob = PrivateExchange.Bob;

            if (Bob != null)
            {
                // The subscription is made before the current instruments are read, so an update
                // arriving in between is not lost, though it may also appear in the snapshot.
                Bob.SubscribeToSWInstrumentDeltas(SWSubscribeType.Subscribe, Bob_SWInstrumentsUpdated);

                // Every instrument Bob currently has is treated as added or updated.
                var instrumentsNotification = new SWInstrumentsNotification { AddedOrUpdated = Bob.GetSWInstruments() };
                await UpdateAccountInstruments(instrumentsNotification);
            }
        }

        public List<string> GetAccountInitializationErrors()
        {
            // Returns a copy, so callers cannot change the stored list.
            return _accountInitializationErrors.ToList();
        }

        public abstract List<WebService.Models.ExchangeInstrumentKind> SupportedExchangeInstrumentKinds();
        #endregion

        #region Balances

        /// <summary>
        /// The four delta subscribe methods differ only in the subscriber map and the DTO getter
        /// passed in as the snapshot source.
        /// </summary>
        public virtual Task SubscribeToBalanceDeltas(SWSubscribeType subscribeType, Func<SWBalanceNotification, Task> callBack, bool includeSnapshot = false)
        {
            return SubscribeToDeltaTopicWithBuffer(subscribeType, callBack,
               _balanceDeltaSubscribers, GetBalances, includeSnapshot);
        }

        #endregion

        #region Positions

        public virtual Task SubscribeToPositionsDeltas(SWSubscribeType subscribeType, Func<SWPositionNotification, Task> callBack, bool includeSnapshot = false)
        {
            return SubscribeToDeltaTopicWithBuffer(subscribeType, callBack,
               _positionDeltasSubscribers, GetPositions, includeSnapshot);
        }

        #endregion

        #region Orders

        public virtual Task SubscribeToOrderDeltas(SWSubscribeType subscribeType, Func<SWOrderNotification, Task> callBack, bool includeSnapshot = false)
        {
            return SubscribeToDeltaTopicWithBuffer(subscribeType, callBack,
             _orderDeltaSubscribers, GetOrders, includeSnapshot);

        }

        #endregion

        #region Fills

        public virtual Task SubscribeToFillDeltas(SWSubscribeType subscribeType, Func<SWFillNotification, Task> callBack, bool includeSnapshot = false)
        {
            return SubscribeToDeltaTopicWithBuffer(subscribeType, callBack,
                _fillDeltaSubscribers, GetFills, includeSnapshot);
        }

        #endregion

        #region Recon Feedback

        /// <summary>
        /// Recon subscribers get no buffer of their own; the callback is only added to or removed
        /// from the set, and the returned task is already complete.
        /// </summary>
        public virtual Task SubscribeToReconFeedback(SWSubscribeType subscribeType, Func<ReconTriesExceeded, Task> callBack)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                _reconFeedbackSubscribers.Add(callBack);
            }
            else
            {
                _reconFeedbackSubscribers.TryRemove(callBack);
            }

            return Task.CompletedTask;
        }
        #endregion

        #region Shared private methods

        /// <summary>
        /// Gives a new callback a last-item buffer and keeps the first buffer if the callback is
        /// already registered. On unsubscribe it disposes the buffer through BufferManager when the
        /// callback was registered, and does nothing otherwise.
        /// </summary>
        private void SubscribeToSnapshotTopicWithBuffer<T>(SWSubscribeType subscribeType, Func<T, Task> callBack, SWConcDictionary<Func<T, Task>, SWBuffer<T>> subscriberDictionary)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                if (!subscriberDictionary.TryGetValue(callBack, out SWBuffer<T> buffer))
                {

                    buffer = CreateLastItemSWBuffer(callBack);

                    subscriberDictionary.TryAdd(callBack, buffer);
                }
            }
            else
            {
                if (subscriberDictionary.TryRemove(callBack, out var sWBuffer))
                {
                    _exchangeServicePackage.BufferManager.DisposeOfBuffer(sWBuffer);
                }
            }
        }

        /// <summary>
        /// Subscribing acts only for a callback not yet registered. It creates and registers an
        /// all-items buffer and, if requested, sends one snapshot notification before anything
        /// queued later. Then it makes sure the funnel can receive this exchange's subscription.
        /// When includeSnapshot is true but no snapshot list is returned,
        /// EnsureConsumerBufferHasReceivedItems is not called. Unsubscribing removes and disposes
        /// the callback's buffer, or does nothing for an unknown callback.
        /// </summary>
        private async Task SubscribeToDeltaTopicWithBuffer<T, TData>(SWSubscribeType subscribeType, Func<T, Task> callBack, SWConcDictionary<Func<T, Task>, SWBuffer<T>> subscriberDictionary, Func<List<TData>> getSnapshotMethod, bool includeSnapshot) where T : SWAccountNotification<TData>, new()
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                if (!subscriberDictionary.TryGetValue(callBack, out var sWBuffer))
                {
                    // Deltas build on each other, so every item is kept (and SWFunnel receives them
                    // straight through).
                    sWBuffer = CreateAllItemSWBuffer(callBack);

                    subscriberDictionary.TryAdd(callBack, sWBuffer);

                    if (includeSnapshot)
                    {
                        // Yields null when no snapshot method is supplied, and that skips the
                        // whole snapshot block.
                        var balances = getSnapshotMethod?.Invoke();

                        if (balances != null)
                        {
                            Exception toReThrow = null;

                            try
                            {
                                //with an MITEVEX V we can guarantor ourselves that all initial snapshots at least are processed before following things
                                await sWBuffer.EnsureVIsDrained();
                                // The snapshot goes out as one notification. For example, three
                                // balance DTOs arrive as a single T whose AddedOrUpdated holds all
                                // three. The drains on either side make sure items already queued
                                // are handled first and that the snapshot itself is handled before
                                // the method moves on.
                                await sWBuffer.PassValueToCallback(new T() { ApiKeyUniqueId = Key.UniqueId, AddedOrUpdated = balances });
                                await sWBuffer.EnsureVIsDrained();

                                await EnsureConsumerBufferHasReceivedItems<T>(subscriberDictionary, sWBuffer).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                //Legit exceptions thrown here which we need to ensure are propagated. We still need to ensure the following unsubscribe logic still executes first.
                                toReThrow = ex;
                            }

                            // A disposed buffer leads to an unsubscribe whether or not an
                            // exception occurred; a live buffer is unsubscribed only if an
                            // exception was caught. The recursive call goes straight to the
                            // removal branch, which removes the map entry and disposes the buffer.
                            if (sWBuffer.IsDisposed)
                            {
                                //Don't do this via normal means because it will cause a wrapping delta callback with a remove instruction to be swWbbed

                                //Await some means to unsubscribe
                                await SubscribeToDeltaTopicWithBuffer(SWSubscribeType.Unsubscribe, callBack,
                     subscriberDictionary, getSnapshotMethod, false);
                            }
                            else if (sWBuffer.IsDisposed == false && toReThrow != null)
                            {
                                //Await some means to unsubscribe
                                await SubscribeToDeltaTopicWithBuffer(SWSubscribeType.Unsubscribe, callBack,
                     subscriberDictionary, getSnapshotMethod, false);
                            }

                            // The exception is thrown only after cleanup, so the caller sees the
                            // failure while the callback's entry has been removed.
                            if (toReThrow != null)
                            {
                                throw toReThrow;
                            }
                        }
                    }
                    else
                    {
                        await EnsureConsumerBufferHasReceivedItems(subscriberDictionary, sWBuffer);
                    }

                    // Reached only for a newly registered callback when nothing was rethrown.
                    await EnsureFunnelCanReceiveSubscriptionForExchange<T, TData>(callBack);
                }
            }
            else
            {
                if (subscriberDictionary.TryRemove(callBack, out var sWBuffer))
                {
                    _exchangeServicePackage.BufferManager.DisposeOfBuffer(sWBuffer);
                }
            }
        }


        /// <summary>
        /// Accepts balance, position and order notification types, matched by type name, and throws
        /// for any other type, fills included. The buffer name records the callback's target type
        /// and method, for example "...|SWBalanceNotification -&gt; Foo|OnBalance"; a callback with
        /// no target shows "null".
        /// </summary>
        private SWBuffer<T> CreateLastItemSWBuffer<T>(Func<T, Task> callBack)
        {
            var callerName = callBack.Target?.GetType().Name ?? "null";

            var callerMethod = callBack.Method.Name;

            var typeName = typeof(T).Name;

            if (typeName == nameof(SWBalanceNotification) || typeName == nameof(SWPositionNotification) || typeName == nameof(SWOrderNotification))
            {
                return _exchangeServicePackage.BufferManager.
                CreateLastItemBuffer(callBack, 0, $"SWExchange|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|{typeName} -> {callerName}|{callerMethod}");
            }

            throw new Exception($"The type {typeName} has not been set up for last item SWBuffer behaviour inside SWExchange. Developer to look at and fix this.");
        }

        /// <summary>
        /// Accepts the same three types plus fills. A callback whose target is exactly SWFunnel
        /// gets a straight-through buffer, and any other callback gets an all-items buffer. A
        /// callback with no target falls back to typeof(SWExchangeBase), which never equals
        /// SWFunnel.
        /// </summary>
        private SWBuffer<T> CreateAllItemSWBuffer<T>(Func<T, Task> callBack)
        {
            var callerName = callBack.Target?.GetType().Name ?? "null";

            var callerMethod = callBack.Method.Name;

            var typeName = typeof(T).Name;

            bool isPassAllOnSWFunnel = (callBack.Target?.GetType() ?? typeof(SWExchangeBase)) == typeof(SWFunnel);

            if (typeName == nameof(SWBalanceNotification) || typeName == nameof(SWPositionNotification) || typeName == nameof(SWOrderNotification) || typeName == nameof(SWFillNotification))
            {
                if (isPassAllOnSWFunnel)
                {
                    return _exchangeServicePackage.BufferManager.
                        CreateStraightThroughBuffer(callBack, $"SWExchange|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|{typeName} -> Straight Through -> {callerName}|{callerMethod}");
                }
                
                return _exchangeServicePackage.BufferManager.
                    CreateAllItemsBuffer(callBack, $"SWExchange|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|{typeName} -> {callerName}|{callerMethod}");
                
            }

            throw new Exception($"The type {typeName} has not been set up for all item SWBuffer behaviour inside SWExchange. Developer to look at and fix this.");

        }
        #endregion
        #region Getters - balances

        internal List<SWBalance> GetBalancesInternal()
        {
            return _balances.ValuesList;
        }

        /// <summary>
        /// Each call builds a new list with one DTO per stored balance; an empty dictionary gives
        /// an empty list.
        /// </summary>
        public List<MITEVEX.Models.DTO.Private.SWBalanceDTO> GetBalances()
        {
            return _balances.Select(x => x.Value.GetDTO()).ToList();
        }
        #endregion

        #region Getters - positions

        internal List<SWPosition> GetPositionsInternal()
        {
            return _positions.ValuesList;
        }

        public List<MITEVEX.Models.DTO.Private.SWPositionDTO> GetPositions()
        {
            return _positions.Select(x => x.Value.GetDTO()).ToList();
        }

        /// <summary>
        /// Returns false with position left null when the key is absent.
        /// </summary>
        internal bool TryGetPosition(string positionKey, out SWPosition position)
        {
            position = null;

            return _positions.TryGetValue(positionKey, out position);
        }
        #endregion
        #region Getters - orders

        internal List<SWOrder> GetOrdersInternal()
        {
            return _orders.ValuesList;
        }
        public List<MITEVEX.Models.DTO.Private.SWOrderDTO> GetOrders()
        {
            return _orders.Select(x => x.Value.GetDTO()).ToList();
        }
        #endregion

        #region Getters - fills

        public List<MITEVEX.Models.DTO.Private.SWFillDTO> GetFills()
        {
            return _fills.Select(x => x.Value.GetDTO()).ToList();
        }

        #endregion


        /// <summary>
        /// Tests and also advances the balance's clock. A null or zero timestamp returns true and
        /// leaves the balance untouched. Otherwise the timestamp is read as milliseconds. A time
        /// earlier than LastUpdateTimeUTC returns false, with an optional warning. An equal or
        /// later time is stored as the new LastUpdateTimeUTC and returns true. For example, with a
        /// last update at 10:00:05, a timestamp for 10:00:03 returns false and one for 10:00:05
        /// returns true.
        /// </summary>
        protected async Task<bool> ShouldUpdateSWBalanceBasedOnExchangeUpdateTime(long? exchangeUpdateTimestamp, SWBalance balance, bool logWarning = false)
        {
            if (exchangeUpdateTimestamp != null && exchangeUpdateTimestamp != 0)
            {
                var rateLimitExpirationDate = TimeUtils.DateTimeFromMilliseconds(exchangeUpdateTimestamp.Value);

                if (rateLimitExpirationDate < balance.LastUpdateTimeUTC)
                {
                    if (logWarning)
                    {
                        await Logger.Warn($"Received a balance update out of sync on exchange {balance.ExchangeName} for symbol {balance.BaseCurrency}. " +
                    $"ExchangeUpdateTime: {rateLimitExpirationDate.ToString(TimeUtils.DateFormatUTC)}. LastUpdateTimeUTC: {balance.LastUpdateTimeUTC.ToString(TimeUtils.DateFormatUTC)}.");
                    }

                    return false;

                }
                else
                {
                    balance.LastUpdateTimeUTC = rateLimitExpirationDate;
                    return true;
                }
            }
            else
            {
                return true;
            }

        }

        #region ClientOrderIds

        /// <summary>
        /// Each derived exchange supplies its own client-order-id scheme and can use the protected
        /// _clientOrderIdRand for it.
        /// </summary>
        protected abstract Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback);
        #endregion

    }


}
