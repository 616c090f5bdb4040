/*
 * Runs one execution algo working an order on one exchange instrument. It tracks the algo's
 * lifecycle state, the orders and fills it placed, and live market data, and publishes logs, info,
 * feedback and order events to subscribers through per-instance buffers. Start subscribes to
 * private order, fill, position and recon streams and to public order book, trade and info
 * streams, then arms two one-shot timers. Stop, failures and Dispose cancel open orders, halt the
 * timers and unsubscribe in the background. Callbacks return early once the instance is disposed,
 * and exceptions on the main path move the algo to Failed.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Enums;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using System.Collections.Concurrent;
using System.Text.Json;
using ConcurrentCollections;
using MITEVEX.Engine.Algos.Execution.Models;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Logging;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.Logging;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Execution
{
	/// <summary>
	/// The generic parameters tie each subclass to its own parameter, feedback and expectation
	/// types. GetParamType, GetFeedbackType and GetExpectationsType expose them at runtime, and
	/// persistence writes them through a PersistedAlgo that takes the same three type arguments.
	/// </summary>
	public abstract class SessionAlgoBase<TParams, TFeedback, TExpectations> : ISessionAlgo, IDisposable
		where TParams : ExecutionAlgoParameters
		where TFeedback : ExecutionAlgoFeedbackDTO
		where TExpectations : AlgoExpectations
	{
		#region Readonly Vars
		/// <summary>
		/// The service package supplies the buffer manager, currency converter, online monitor,
		/// order funnel, exchange registry, settings and email services used throughout. Both
		/// constructors set it.
		/// </summary>
		protected readonly AlgosServicePackage _algosServicePackage;
		protected readonly ExecutionAlgoHelper _executionAlgoHelper;
		protected readonly ExecutionAlgoManager _executionAlgoManager;
		#endregion

		#region Vars
		protected ILogger _logger;
		/// <summary>
		/// Created lazily by CreateAlgoEventLogger. Until it exists, log entries still reach
		/// subscribers but are not written to the algo's own log file.
		/// </summary>
		AlgoEventLogger? _algoEventLogger;
		protected bool _disposed = false;
		/// <summary>
		/// Throttles the remainder sweep price in OnOrderBook to one successful estimate every two
		/// seconds. MinValue lets the first order book compute it at once.
		/// </summary>
		DateTime _lastTimeWeCalculatedPriceToSweepRemainder;
		/// <summary>
		/// Counts trades handled by OnTrades. It wraps back to 1 once it passes _almostMaxLong, so
		/// it cannot overflow.
		/// </summary>
		long _tradesCounter;

		/// <summary>
		/// Start calls Change on this timer and on _dataCaptureAndFeedbackTimer with the
		/// null-forgiving operator. Both therefore need to be assigned, outside this class, before
		/// Start runs.
		/// </summary>
		protected Timer? _timer;
		protected IClock _clock;
		protected Timer? _dataCaptureAndFeedbackTimer;

		/// <summary>
		/// Set once OnOrders has scheduled the background unsubscribe from private data, so that
		/// unsubscribe is scheduled only once per algo.
		/// </summary>
		private bool _unsubscribedFromPrivateData;
		/// <summary>
		/// Latched true the first time any tracked order reports a user currency other than the one
		/// captured at creation. From then on the fee figures stay null.
		/// </summary>
		private bool _userCurrencyChangedSinceAlgoCreation;
		/// <summary>
		/// Counts data-capture ticks so the sleep-settings debug message repeats on every fifth
		/// tick. It is reset to 0 near long.MaxValue.
		/// </summary>
		private long _counter_dataCaptureAndFeedbackTimer;

		/// <summary>
		/// Holds the latest full order book pushed to OnOrderBook. While it is null,
		/// EstimatePeriodicSweepPrice returns false and order splitting skips its order book
		/// estimate.
		/// </summary>
		protected OrderBookSnapshot? _orderbookSnapshot;
		protected SWExchangeBase _swExchange;
		/// <summary>
		/// Set by subclasses. When true, OnReconFeedback stops the algo if recon gives up on any
		/// exchange order id this algo placed.
		/// </summary>
		protected bool AlgoShouldStopWhenReconFails;

		/// <summary>
		/// Holds the last BobInfo pushed while the algo is running, or after it ends while orders
		/// remain unfilled.
		/// </summary>
		protected BobInfoDTO? _bobInfoDTO = null;
		/// <summary>
		/// Each buffer is created in the new-algo constructor with the matching Dispatch method as
		/// its callback, and Dispose releases it. The Add…AndNotify methods dereference these
		/// buffers with !, so a restored algo needs them set before anything logs.
		/// </summary>
		protected SWBuffer<AlgoLogEntryDTO>? _logNotificationBuffer;

		protected InternalAlgoInfo _algoInfoBase;
		protected SWBuffer<AlgoInfoDTO>? _infoNotificationBuffer;

		protected InternalExecutionAlgoFeedback _algoFeedbackBase;
		protected SWBuffer<ExecutionAlgoFeedbackDTO>? _feedbackNotificationBuffer;

		protected SWBuffer<AlgoOrderPlacementFeedback>? _orderPlacementFeedbackNotificationBuffer;
		protected SWBuffer<AlgoOrders>? _orderDeltaNotificationBuffer;

		/// <summary>
		/// Marks an algo rebuilt from persisted data. For such an algo, persistence writes
		/// _cachedLogs back instead of the event logger's recent items.
		/// </summary>
		protected bool _wasLoadedFromCache;
		protected List<AlgoLogEntryDTO>? _cachedLogs;
		#endregion

		/// <summary>
		/// True while any order placement awaits recon. SweepRemaining refuses to sweep in that
		/// case, and OnReconFeedback only acts when it is true.
		/// </summary>
		protected bool ThereAreAlgoOrdersInRecon => !_exchangeOrderIdsMarkedForRecon.IsEmpty;

		/// <summary>
		/// Creation or deserialisation sets the parameters, the instrument snapshot and the
		/// expectations. Most methods dereference _algoParams and _accountInstrumentAtCreation
		/// without a null check, so these must be set before Start or any callback.
		/// </summary>
		protected TParams _algoParams { get; set; }
		protected AccountInstrumentDTO? _accountInstrumentAtCreation { get; set; }
		protected TExpectations? _algoExpectations { get; set; }

		#region ImplementedInSubClasses
		/// <summary>
		/// Subclass hooks. Create builds a new algo, ConstructAlgoFromSerialisedFileContents
		/// rebuilds one from persisted text, and GetNextTimerMillisecondInterval gives the main
		/// timer's next delay; Start calls it with firstRequest: true.
		/// </summary>
		public abstract TFeedback GetFeedback();
		public abstract Task<AlgoCreationFeedback> Create(ExecutionAlgoParameters prms,
			WebService.Models.OrderCreationSource creationSource);
		protected abstract void ConstructAlgoFromSerialisedFileContents(string serialisedAlgo);
		protected abstract long GetNextTimerMillisecondInterval(bool firstRequest = false);
		#endregion

		#region Constructors
		/// <summary>
		/// Constructor for a new algo. It gives the algo a fresh Guid, an InternalAlgoInfo built
		/// around that Guid, and the five notification buffers. It does not set _algoFeedbackBase,
		/// _algoParams or the instrument, so the subclass must assign them before Start or any
		/// callback reads them.
		/// </summary>
		public SessionAlgoBase(ILogger logger, IClock clock, AlgosServicePackage algosServicePackage,
			ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper)
		{
			_algosServicePackage = algosServicePackage;
			_executionAlgoHelper = executionAlgoHelper;
			_executionAlgoManager = executionAlgoManager;
			_logger = logger;
			_clock = clock;
			_lastTimeWeCalculatedPriceToSweepRemainder = DateTime.MinValue;

			// Setting up InternalAlgoInfo here means we can avoid the  creationSource and creationTimeUTC being passed to CreateAlgoSpecific function - and potential error if not passed correctly by subclass
			Guid algoGuid = Guid.NewGuid();
			_algoInfoBase = new InternalAlgoInfo(clock, algoGuid);

			// Logger benefits:
			// Provide context: The GetType().Name part of the logger name indicates the specific class that is creating the logger instance. This provides context in the log files, making it easier to understand the source of each log message.
			// Organize log files: By using a unique logger name for each class instance, the log files can be organized more effectively. Logs from different classes or instances will be separated and can be easily filtered.
			string gtn = GetType().Name + "|";
			// Each buffer name joins the concrete type name and the first six characters of the
			// Guid string with '|'. This keeps every instance's buffers distinguishable, for
			// example in the warning that lists buffers with many entries.
			string algoGuidFirstSix = algoGuid.ToString().Substring(0, 6) + "|";
			_logNotificationBuffer = _algosServicePackage.BufferManager.CreateAllItemsBuffer<AlgoLogEntryDTO>(DispatchLogNotifications, gtn + algoGuidFirstSix + "LogNotification");
			// Info and feedback use CreateLastItemBuffer with a 250 argument, and the other three
			// use CreateAllItemsBuffer. The info and feedback items are whole-state DTOs, while
			// log entries, order deltas and placement feedback are individual events.
			_infoNotificationBuffer = _algosServicePackage.BufferManager.CreateLastItemBuffer<AlgoInfoDTO>(DispatchInfoNotifications, 250, gtn + algoGuidFirstSix + "InfoNotification");
			_orderDeltaNotificationBuffer = _algosServicePackage.BufferManager.CreateAllItemsBuffer<AlgoOrders>(DispatchOrderDeltas, gtn + algoGuidFirstSix + "OrdersDeltaNotification");
			_feedbackNotificationBuffer = _algosServicePackage.BufferManager.CreateLastItemBuffer<ExecutionAlgoFeedbackDTO>(DispatchFeedbackNotifications, 250, gtn + algoGuidFirstSix + "FeedbackNotification");
			_orderPlacementFeedbackNotificationBuffer = _algosServicePackage.BufferManager.CreateAllItemsBuffer<AlgoOrderPlacementFeedback>(DispatchOrderplacementFeedback, gtn + algoGuidFirstSix + "OrderPlacementFeedback");
		}

		/// <summary>
		/// Constructor for a restored algo. The base constructor makes a virtual call to
		/// ConstructAlgoFromSerialisedFileContents, so the override runs after the subclass's field
		/// initialisers but before the subclass constructor body; anything that body assigns is
		/// still unset inside it. The base class field initialisers, such as the order dictionaries
		/// and subscriber sets, have already run.
		/// </summary>
		public SessionAlgoBase(ILogger logger, IClock clock, string serialisedAlgo, AlgosServicePackage algosServicePackage,
			ExecutionAlgoManager executionAlgoManager, ExecutionAlgoHelper executionAlgoHelper)
		{
			// When algos are constructed like this _algoInfoBase and _algoFeedbackBase are setup inside subclass's ConstructAlgoFromSerialisation function
			// and buffers are set inside Restore
			_executionAlgoManager = executionAlgoManager;
			_executionAlgoHelper = executionAlgoHelper;
			_logger = logger;
			_clock = clock;
			_algosServicePackage = algosServicePackage;
			_lastTimeWeCalculatedPriceToSweepRemainder = DateTime.MinValue;
			ConstructAlgoFromSerialisedFileContents(serialisedAlgo);
		}
		#endregion

		#region Subscriptions

		#region Log
		/// <summary>
		/// There is one subscriber set per channel, and callbacks are compared by delegate
		/// equality. Subscribe returns false if the same delegate is already present, and
		/// Unsubscribe returns false if it is absent.
		/// </summary>
		private ConcurrentHashSet<Func<AlgoLogEntryDTO, Task>> _logSubscribers = new ConcurrentHashSet<Func<AlgoLogEntryDTO, Task>>();
		public virtual Task<bool> SubscribeToLogNotifications(SWSubscribeType subscribe, Func<AlgoLogEntryDTO, Task> callback)
		{
			if (subscribe == SWSubscribeType.Subscribe)
			{
				return Task.FromResult(_logSubscribers.Add(callback));
			}
			else
			{
				return Task.FromResult(_logSubscribers.TryRemove(callback));
			}
		}

		/// <summary>
		/// Called by the log buffer. It awaits each subscriber one after another, so a slow
		/// subscriber delays the ones after it. The info, feedback, order delta and placement
		/// feedback dispatchers below work the same way.
		/// </summary>
		private async Task DispatchLogNotifications(AlgoLogEntryDTO logs)
		{
			foreach (var sub in _logSubscribers)
			{
				await sub(logs);
			}
		}
		#endregion

		#region Info
		private ConcurrentHashSet<Func<AlgoInfoDTO, Task>> _infoSubscribers = new ConcurrentHashSet<Func<AlgoInfoDTO, Task>>();
		public virtual Task<bool> SubscribeToInfoNotifications(SWSubscribeType subscribe, Func<AlgoInfoDTO, Task> callback)
		{

			if (subscribe == SWSubscribeType.Subscribe)
			{
				return Task.FromResult(_infoSubscribers.Add(callback));
			}
			else
			{
				return Task.FromResult(_infoSubscribers.TryRemove(callback));
			}
		}

		private async Task DispatchInfoNotifications(AlgoInfoDTO info)
		{
			foreach (var sub in _infoSubscribers)
			{
				await sub(info);
			}
		}
		#endregion

		#region Feedback
		private ConcurrentHashSet<Func<ExecutionAlgoFeedbackDTO, Task>> _feedbackSubscribers = new ConcurrentHashSet<Func<ExecutionAlgoFeedbackDTO, Task>>();
		public virtual Task<bool> SubscribeToFeedbackNotifications(SWSubscribeType subscribe, Func<ExecutionAlgoFeedbackDTO, Task> callback)
		{
			if (subscribe == SWSubscribeType.Subscribe)
			{
				return Task.FromResult(_feedbackSubscribers.Add(callback));
			}
			else
			{
				return Task.FromResult(_feedbackSubscribers.TryRemove(callback));
			}
		}

		private async Task DispatchFeedbackNotifications(ExecutionAlgoFeedbackDTO feedback)
		{
			foreach (var sub in _feedbackSubscribers)
			{
				await sub(feedback);
			}
		}
		#endregion

		#region Orders (Delta) Notifications
		private ConcurrentHashSet<Func<AlgoOrders, Task>> _ordersDeltaSubscribers = new ConcurrentHashSet<Func<AlgoOrders, Task>>();
		public virtual Task<bool> SubscribeToOrderDeltaNotifications(SWSubscribeType subscribe, Func<AlgoOrders, Task> callback)
		{
			if (subscribe == SWSubscribeType.Subscribe)
			{
				return Task.FromResult(_ordersDeltaSubscribers.Add(callback));
			}
			else
			{
				return Task.FromResult(_ordersDeltaSubscribers.TryRemove(callback));
			}
		}

		private async Task DispatchOrderDeltas(AlgoOrders orders)
		{
			foreach (var sub in _ordersDeltaSubscribers)
			{
				await sub(orders);
			}
		}
		#endregion

		#region Order placement feedback
		private ConcurrentHashSet<Func<AlgoOrderPlacementFeedback, Task>> _orderPlacementFeedbackSubscribers = new ConcurrentHashSet<Func<AlgoOrderPlacementFeedback, Task>>();
		public virtual Task<bool> SubscribeToOrderPlacementFeedbackNotifications(SWSubscribeType subscribe, Func<AlgoOrderPlacementFeedback, Task> callback)
		{
			if (subscribe == SWSubscribeType.Subscribe)
			{
				return Task.FromResult(_orderPlacementFeedbackSubscribers.Add(callback));
			}
			else
			{
				return Task.FromResult(_orderPlacementFeedbackSubscribers.TryRemove(callback));
			}
		}

		private async Task DispatchOrderplacementFeedback(AlgoOrderPlacementFeedback opf)
		{
			foreach (var sub in _orderPlacementFeedbackSubscribers)
			{
				await sub(opf);
			}
		}
		#endregion

		/// <summary>
		/// Describes the current subscribers for each channel and leaves out empty channels. Each
		/// set is copied first, so ExchangeUtils enumerates a snapshot that later subscribe or
		/// unsubscribe calls cannot change.
		/// </summary>
		public List<SWSubscription> GetSWSubscriptions()
		{
			var theReturn = new List<SWSubscription>();

			// Algo Info subscriptions
			if (!_infoSubscribers.IsEmpty)
			{
				var infoSubscribers = new ConcurrentHashSet<Func<AlgoInfoDTO, Task>>(_infoSubscribers);
				theReturn.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.AlgoInfo.ToString(), infoSubscribers));
			}

			// Algo Log subscriptions
			if (_logSubscribers.IsEmpty == false)
			{
				var logSubscribers = new ConcurrentHashSet<Func<AlgoLogEntryDTO, Task>>(_logSubscribers);
				theReturn.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.AlgoLog.ToString(), logSubscribers));
			}

			// Algo Feedback subscriptions
			if (_feedbackSubscribers.IsEmpty == false)
			{
				var feedbackSubscribers = new ConcurrentHashSet<Func<ExecutionAlgoFeedbackDTO, Task>>(_feedbackSubscribers);
				theReturn.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.AlgoFeedback.ToString(), feedbackSubscribers));
			}

			// Algo Orders subscriptions
			if (_ordersDeltaSubscribers.IsEmpty == false)
			{
				var ordersSubscribers = new ConcurrentHashSet<Func<AlgoOrders, Task>>(_ordersDeltaSubscribers);
				theReturn.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.AlgoOrdersDelta.ToString(), ordersSubscribers));
			}

			// Algo order placement feedback subscriptions
			if (_orderPlacementFeedbackSubscribers.IsEmpty == false)
			{
				var orderPlacementFeedbackSubscribers = new ConcurrentHashSet<Func<AlgoOrderPlacementFeedback, Task>>(_orderPlacementFeedbackSubscribers);
				theReturn.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.AlgoOrdersPlacementFeedback.ToString(), orderPlacementFeedbackSubscribers));
			}
			return theReturn;
		}

		/// <summary>
		/// Same as the parameterless overload, but it passes invocationTargetClass through to
		/// ExchangeUtils for every channel.
		/// </summary>
		public List<SWSubscription> GetSWSubscriptions(object invocationTargetClass)
		{
			var theReturn = new List<SWSubscription>();

			// Algo Info subscriptions
			if (!_infoSubscribers.IsEmpty)
			{
				var infoSubscribers = new ConcurrentHashSet<Func<AlgoInfoDTO, Task>>(_infoSubscribers);
				theReturn.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.AlgoInfo.ToString(), infoSubscribers, invocationTargetClass));
			}

			// Algo Log subscriptions
			if (_logSubscribers.IsEmpty == false)
			{
				var logSubscribers = new ConcurrentHashSet<Func<AlgoLogEntryDTO, Task>>(_logSubscribers);
				theReturn.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.AlgoLog.ToString(), logSubscribers, invocationTargetClass));
			}

			// Algo Feedback subscriptions
			if (_feedbackSubscribers.IsEmpty == false)
			{
				var feedbackSubscribers = new ConcurrentHashSet<Func<ExecutionAlgoFeedbackDTO, Task>>(_feedbackSubscribers);
				theReturn.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.AlgoFeedback.ToString(), feedbackSubscribers, invocationTargetClass));
			}

			// Algo Orders subscriptions
			if (_ordersDeltaSubscribers.IsEmpty == false)
			{
				var ordersSubscribers = new ConcurrentHashSet<Func<AlgoOrders, Task>>(_ordersDeltaSubscribers);
				theReturn.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.AlgoOrdersDelta.ToString(), ordersSubscribers, invocationTargetClass));
			}

			// Algo order placement feedback subscriptions
			if (_orderPlacementFeedbackSubscribers.IsEmpty == false)
			{
				var orderPlacementFeedbackSubscribers = new ConcurrentHashSet<Func<AlgoOrderPlacementFeedback, Task>>(_orderPlacementFeedbackSubscribers);
				theReturn.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.AlgoOrdersPlacementFeedback.ToString(), orderPlacementFeedbackSubscribers, invocationTargetClass));
			}
			return theReturn;
		}
		#endregion

		#region Variables
		/// <summary>
		/// Wrap limits for the two long counters. The data-capture counter resets to 0 at the first
		/// limit, and the trade counter resets to 1 after the second.
		/// </summary>
		private long _near_long_maxValue = Int64.MaxValue - 100;
		private long _almostMaxLong = Int64.MaxValue - 50;
		/// <summary>
		/// Holds trades timestamped within two minutes after StartedUTC. OnTrades fills it,
		/// GetSWTradesInTheFirstTwoMinutesFromStartTime returns a copy, and Dispose clears it.
		/// </summary>
		protected ConcurrentQueue<SWTradeDTO> _tradeQueueForFirstTwoMinutes = new ConcurrentQueue<SWTradeDTO>();
		private TimeSpan _oneSecond = new TimeSpan(0, 0, 1);

		/// <summary>
		/// Latches false for good once a maker percentage calculation takes longer than _oneSecond.
		/// After that the timer tick skips the calculation.
		/// </summary>
		private bool _makerPercentCalcIsFast = true;
		/// <summary>
		/// Holds the texts already logged with onceOnly: true. Each is stored as passed in, before
		/// the once-only suffix is appended.
		/// </summary>
		private ConcurrentHashSet<string> _onceOnlyWarningMessages = new ConcurrentHashSet<string>();
		#endregion

		protected SWConcDictionary<string, SWOrderDTO> _orders { get; set; } = new SWConcDictionary<string, SWOrderDTO>();
		protected SWConcDictionary<string, SWFillDTO> _fills { get; set; } = new SWConcDictionary<string, SWFillDTO>();
		/// <summary>
		/// Maps client order id to exchange order id for orders that order notifications removed
		/// from _orders. Entries stay after the removal.
		/// </summary>
		protected ConcurrentDictionary<string, string> _removedCompletedUnfilledOrderIds = new ConcurrentDictionary<string, string>();
		protected SWConcDictionary<string, string> _uniqueOrderIds { get; set; } = new SWConcDictionary<string, string>(); // key - clientOrderId, value - exchangeOrderIds in order of arrival (multiple orders can be split into multiple exchangeOrderIds)
		/// <summary>
		/// Holds exchange order ids whose placement result says the order was not added to the
		/// exchange's order store. OnOrders removes an id once a tracked order carries it, and
		/// OnReconFeedback matches ids against recon failures.
		/// </summary>
		protected ConcurrentHashSet<string> _exchangeOrderIdsMarkedForRecon = new ConcurrentHashSet<string>();

		/// <summary>
		/// Holds the feedback DTOs captured on data-capture ticks. Once the count reaches
		/// MaxNumberOfItemsInFeedbackSnapshots they are merged pairwise, and the list is replaced
		/// with a new one rather than edited.
		/// </summary>
		protected List<ExecutionAlgoFeedbackDTO> _feedbackSnapshots = new List<ExecutionAlgoFeedbackDTO>();

		/// <summary>
		/// A single permit guards SweepRemaining so only one sweep runs at a time. A second caller
		/// returns immediately.
		/// </summary>
		SemaphoreSlim _haltAndSweepSem = new SemaphoreSlim(1);

		/// <summary>
		/// Refreshes derived fields before building the DTO. HadCompleted comes from the state and
		/// the unfilled flag, and the client-to-exchange id map is copied so the DTO does not share
		/// the live dictionary.
		/// </summary>
		public virtual AlgoInfoDTO GetAlgoInfo()
		{
			_algoInfoBase.HadUnfilledOrders = HasUnfilledOrders();
			_algoInfoBase.HadCompleted = DetermineWhetherAlgoIsCompleted();
			_algoInfoBase.UniqueOrderIds = new SWConcDictionary<string, string>(_uniqueOrderIds);
			return _algoInfoBase.GetDTO();
		}

		public Type GetParamType()
		{
			return typeof(TParams);
		}

		public ExecutionAlgoParameters GetParamsBase()
		{
			return _algoParams;
		}

		public TParams GetParams()
		{
			return _algoParams;
		}

		public Type GetFeedbackType()
		{
			return typeof(TFeedback);
		}

		// Do not use abstract getter pattern (from InternalExecutionAlgoFeedback) because subclasses may need to do algo specific work.
		public virtual ExecutionAlgoFeedbackDTO GetFeedbackBase()
		{
			return _algoFeedbackBase.GetDTO();
		}

		public Type GetExpectationsType()
		{
			return typeof(TExpectations);
		}

		public AlgoExpectations? GetAlgoExpectationsBase()
		{
			return _algoExpectations;
		}

		public TExpectations? GetAlgoExpectations()
		{
			return _algoExpectations;
		}

		public IReadOnlyList<ExecutionAlgoFeedbackDTO> GetFeedbackSnapshotBases()
		{
			return _feedbackSnapshots;
		}


		/// <summary>
		/// An order belongs to this algo when its client order id is a key in _uniqueOrderIds. Null
		/// or empty ids never match.
		/// </summary>
		public bool ManagesClientOrderId(string clientOrderId)
		{
			if (string.IsNullOrEmpty(clientOrderId))
			{
				return false;
			}

			return _uniqueOrderIds.ContainsKey(clientOrderId);
		}

		/// <summary>
		/// Creates the event logger if needed, then reads the full history from the algo's log
		/// file. The cached list is returned only when no logger exists.
		/// </summary>
		public Task<List<AlgoLogEntryDTO>> GetAllLogEntriesFromFile()
		{
			CreateAlgoEventLogger();
			if (_algoEventLogger != null)
			{
				// If algo has been serialised and cached already - its _algoEventLogger will have been made available.
				return _algoEventLogger.GetFullLogHistory();
			}
			else //If algo is in History but has not been serialised yet - then _algoEventLogger may not be available. Return the last cached version.
			{
				return Task.FromResult(_cachedLogs);
			}
		}

		/// <summary>
		/// Both id lists are new copies of _uniqueOrderIds. The exchange ids are its values, which
		/// is the first exchange id stored for each client id.
		/// </summary>
		public IReadOnlyList<string> GetClientOrderIds()
		{
			return new List<string>(_uniqueOrderIds.Select(x => x.Key));
		}

		public IReadOnlyList<string> GetExchangeOrderIds()
		{
			return new List<string>(_uniqueOrderIds.Select(x => x.Value));
		}

		public List<AlgoLogEntryDTO> GetRecentAlgoLogs()
		{
			return _algoEventLogger?.RecentLogItems ?? new List<AlgoLogEntryDTO>();
		}

		/// <summary>
		/// Casts every stored snapshot to TFeedback. A snapshot of any other type would make the
		/// Cast throw InvalidCastException while the list is built.
		/// </summary>
		public List<TFeedback> GetFeedbackSnapshots()
		{
			var dtos = new List<ExecutionAlgoFeedbackDTO>();
			for (var i = 0; i < _feedbackSnapshots.Count; i++)
			{
				dtos.Add(_feedbackSnapshots[i]);
			}
			return dtos.Cast<TFeedback>().ToList();
		}

		public bool WasLoadedFromCache()
		{
			return _wasLoadedFromCache;
		}

		public bool IsDisposed()
		{
			return _disposed;
		}

		public bool HasUnfilledOrders()
		{
			return _algoInfoBase.HadUnfilledOrders;
		}

		/// <summary>
		/// True whenever the data-capture timer would stop. That covers the Stopped, Failed,
		/// NotAllowed and NotStarted states, and the Completed state once no order is unfilled.
		/// </summary>
		public bool Completed()
		{
			return ShouldStopDataCaptureAndFeedbackTimer();
		}
		#region Trades for first two minutes
		public List<SWTradeDTO> GetSWTradesInTheFirstTwoMinutesFromStartTime()
		{
			return _tradeQueueForFirstTwoMinutes.ToList();
		}
		#endregion

		#region Get Orders, Fills & FillPrice
		public List<SWOrderDTO> GetOrders()
		{
			return _orders.ValuesList;
		}

		public List<SWFillDTO> GetFills()
		{
			return _fills.ValuesList;
		}

		/// <summary>
		/// Returns the volume-weighted fill price over tracked orders. Example: orders filled 2 at
		/// 100 and 1 at 130 give (200 + 130) / 3 = 110. It returns null when nothing is filled; Sum
		/// skips null products.
		/// </summary>
		public decimal? GetFillPrice()
		{
			var fillPriceValues = _orders.ValuesList;

			decimal? totalFilledQuantity = fillPriceValues.Sum(x => x.FilledQuantity);
			decimal? totalFillValue = fillPriceValues.Sum(x => (x.AveragePrice * x.FilledQuantity));

			if (totalFilledQuantity == null || totalFilledQuantity == 0 || totalFillValue == null)
			{
				return null;
			}

			return (decimal)totalFillValue / (decimal)totalFilledQuantity;
		}

		public List<SWOrderDTO> GetActiveOrders()
		{
			return (_orders?.Values.Where((o) => o.IsActive).ToList() ?? new List<SWOrderDTO>());
		}
		#endregion

		#region Halt & Sweep
		/// <summary>
		/// Only Started permits halt and sweep. Stop checks the current state against this set,
		/// which is built new on each call.
		/// </summary>
		public HashSet<AlgorithmState> GetPermissibleHaltAndSweepStates()
		{
			return new HashSet<AlgorithmState>() { AlgorithmState.Started };
		}

		#endregion
		#region Start
		/// <summary>
		/// Only a Ready algo starts. The exchange lookup and the position mode check throw before
		/// any subscription is made, so a missing account or a changed position mode fails the algo
		/// through the catch. The state becomes Started and StartedUTC is set only after all
		/// subscriptions and AlgoSpecificStartupWork, and OnTrades treats trades before StartedUTC
		/// as price updates only.
		/// </summary>
		public virtual async Task Start()
		{
			try
			{
				if (_algoInfoBase.State != AlgorithmState.Ready)
				{
					await AddWarningLogEntryAndNotify($"{_algoInfoBase.AlgoName.ToString()} Algo was not in a '{AlgorithmState.Ready.ToString()}' state - can only start an algo when its state is '{AlgorithmState.Ready.ToString()}'.");
					return;
				}

				_algosServicePackage.OnlineMonitor.SubscribeToOnlineStatusChanged(SWSubscribeType.Subscribe, OnlineMonitor_OnlineStatusChanged);
				// Seeds the online status from the monitor's last check, so feedback has a status
				// before the first change callback arrives.
				_algoFeedbackBase.OnlineStatus = _algosServicePackage.OnlineMonitor.StatusAtLastCheck;

				RaiseExceptionIfAccountOrSWExchangeIsNull(out _swExchange);
				RaiseExceptionIfAccountInstrumentIsInDifferentPositionMode(_swExchange);
				await _swExchange.SubscribeToOrderDeltas(SWSubscribeType.Subscribe, OnOrders, false);
				await _swExchange.SubscribeToFillDeltas(SWSubscribeType.Subscribe, OnFills, false);
				await _swExchange.SubscribeToPositionsDeltas(SWSubscribeType.Subscribe, OnPositions, false);

				// The order book subscription is in the instrument's default quantity currency.
				// UnsubscribeFromFullOrderBookInTheBackground builds an equivalent object when it
				// unsubscribes.
				var sub = new SWOrderBookSubscription(OnOrderBook, _accountInstrumentAtCreation, _accountInstrumentAtCreation.DefaultQuantityCurrencyType);
				// Not all exchanges deliver fills and orders real time - we need to rely on recon feedback to know when we have orders outstanding
				await _swExchange.SubscribeToReconFeedback(SWSubscribeType.Subscribe, OnReconFeedback);

				//Bob Subscriptions
				await _swExchange.Bob.SubscribeToSWFullOrderBook(SWSubscribeType.Subscribe, _accountInstrumentAtCreation.SymbolSW, sub);
				await _swExchange.Bob.SubscribeToSWTrades(SWSubscribeType.Subscribe, _algoInfoBase.SymbolSW, OnTrades);
				await _swExchange.Bob.SubscribeToBobInfo(SWSubscribeType.Subscribe, OnBobInfo, SWOriginScope.LocalOnly);

				// Algo Specific Work
				await AlgoSpecificStartupWork();

				_algoInfoBase.State = AlgorithmState.Started;
				_algoInfoBase.StartedUTC = _clock.UTCNow;

				// Both timers are armed as one-shot, with period Infinite. The data-capture tick
				// re-arms itself at the end of each run, so its runs never overlap.
				_timer!.Change(GetNextTimerMillisecondInterval(firstRequest: true), Timeout.Infinite);
				_dataCaptureAndFeedbackTimer!.Change(_dataCaptureAndFeedbackTimerInterval, Timeout.Infinite);
				await AddLogEntryAndNotify(_algoInfoBase);

				// Write to the Algo Log whether the computer settings allow sleep, to assist with support tickets.
				CheckComputerSleepSettingsAtAlgoStart();
			}
			catch (Exception ex)
			{
				// HandleExceptionInMainCodePath marks the algo Failed, unsubscribes public streams
				// and cancels orders before the subclass handles the exception.
				await HandleExceptionInMainCodePath(ex);
				await AlgoSpecificExceptionHandling(ex);
			}
		}
		#endregion

		#region Stop
		/// <summary>
		/// A halt-and-sweep stop needs a state from GetPermissibleHaltAndSweepStates, and every
		/// other stop reason needs Started. Both checks only warn and return, so calling Stop twice
		/// is harmless.
		/// </summary>
		public virtual async Task Stop(AlgorithmStopReason stopReason)
		{
			try
			{
				if (stopReason == AlgorithmStopReason.HaltAndSweepRemaining)
				{
					var permissibleStates = GetPermissibleHaltAndSweepStates();
					if (!permissibleStates.Contains(_algoInfoBase.State))
					{
						var permissibleStateText = string.Join(" or ", permissibleStates);
						await AddWarningLogEntryAndNotify($"{_algoInfoBase.AlgoName} Algo was not in an expected state - can only halt & sweep remaining when state is {permissibleStateText}.");
						return;
					}
				}
				else
				{
					var stateMustBeThis = AlgorithmState.Started;
					if (_algoInfoBase.State != stateMustBeThis)
					{
						await AddWarningLogEntryAndNotify($"{_algoInfoBase.AlgoName.ToString()} Algo was not in a '{stateMustBeThis.ToString()}' state - can only stop an algo when its state is '{stateMustBeThis.ToString()}'.");
						return;
					}
				}

				// The timers are halted before the state moves to Stopped, so no new tick is
				// scheduled against a stopped algo. Private order data keeps flowing until
				// OnOrders decides to unsubscribe.
				_timer?.Change(Timeout.Infinite, Timeout.Infinite);
				_dataCaptureAndFeedbackTimer?.Change(Timeout.Infinite, Timeout.Infinite);

				_algoInfoBase.State = AlgorithmState.Stopped;
				_algoInfoBase.EndedUTC = _clock.UTCNow;
				_algoInfoBase.AlgoStopReason = stopReason;
				// Logs the stop reason text and publishes the info.
				// AddLogEntryAndNotify(AlgorithmStopReason) decides which reasons produce text.
				await AddLogEntryAndNotify(stopReason);

				// Orders are cancelled before the sweep so the market order covers only the
				// unfilled remainder. SweepRemaining cancels again if any order is still active.
				await CancelAllOpenOrdersInternal();
				if (stopReason == AlgorithmStopReason.HaltAndSweepRemaining)
				{
					await SweepRemaining();
					await KeepForceUpdatingOrdersFor30SecondsAfterSweeping(); // sweeping algo order types may take more than 15 seconds to complete - particularly on big instruments like Gate.io
				}

				await AddLogEntryAndNotify(_algoInfoBase);  // _algoInfo will only be logged if it has changed

				// When the stop is because the PC went to sleep, failures to unsubscribe from the
				// order book and trades are dropped without logging.
				bool ignoreExceptionsWhenUnsubscribing = (stopReason == AlgorithmStopReason.PCWentToSleep);
				StopPublicAndOnlineMonitorSubscriptions(ignoreExceptionsWhenUnsubscribing);

				await AlgoSpecificStopWork();
			}
			catch (Exception ex)
			{
				await HandleExceptionInMainCodePath(ex);
				await AlgoSpecificExceptionHandling(ex);
			}
		}
		#endregion

		#region Cancel all open orders
		/// <summary>
		/// Only for algos already in a terminal state; in any other state it just warns. It cancels
		/// active exchange orders whose client id this algo manages, reading them from the exchange
		/// rather than _orders, waits 500 ms, recomputes HadUnfilledOrders from the exchange and
		/// queues the algo for persistence. The current info DTO is returned either way.
		/// </summary>
		public virtual async Task<AlgoInfoDTO> CancelAllOpenOrdersForAlgoInTerminalStateAndReturnAlgoInfo()
		{
			if (!IsInTerminalState())
			{
				await AddWarningLogEntryAndNotify("Cannot cancel all open orders on algo " + _algoInfoBase.AlgoName.ToString() + " when its state is '" + _algoInfoBase.State.ToString() + "'.");
			}
			else
			{
				RaiseExceptionIfAccountOrSWExchangeIsNull(out _swExchange);

				var ordersList = _swExchange.GetOrders().Where(o => o.IsActive && ManagesClientOrderId(o.ClientOrderId)).Select(o => o.GetDTO()).ToList();
				await CancelOrders(ordersList);
				await Task.Delay(500);   // Give Private Orders listeners time to process the delta

				_algoInfoBase.HadUnfilledOrders = _swExchange.GetOrders().Where(o => o.IsActive && ManagesClientOrderId(o.ClientOrderId)).Count() > 0;
				_executionAlgoManager.AddAlgoToTemporaryHistoricalAlgosForPersistence(this);
			}
			return _algoInfoBase.GetDTO();
		}
		#endregion

		#region Acknowledge failed algo orders
		/// <summary>
		/// Marks every failed order as acknowledged. Feedback is published only when the IsDirty
		/// check shows this changed something, so repeated calls send nothing new.
		/// </summary>
		public async Task AcknowledgeFailedAlgoOrders()
		{
			var numFailedOrders = _algoFeedbackBase.NumberOfFailedOrders;
			_algoFeedbackBase.NumberOfAcknowledgedFailedOrders = numFailedOrders;
			if (!_algoFeedbackBase.IsDirty) { return; }

			var feedback = _algoFeedbackBase.GetDTO();
			_algoFeedbackBase.IsDirty = false;
			await _feedbackNotificationBuffer!.Enqueue(feedback);
		}
		#endregion

		#region Get Algo Overview
		public AlgoOverview GetAlgoOverviewExHash()
		{
			return new AlgoOverview(this);
		}
		#endregion

		#region Serialisation (persistence) methods
		/// <summary>
		/// Bundles info, parameters, feedback, expectations, a copy of the instrument, logs and
		/// snapshots into one PersistedAlgo. An algo loaded from cache persists its cached logs
		/// again; otherwise the event logger's recent items are used, or an empty list when no
		/// logger exists.
		/// </summary>
		public virtual string GetSerialisedAlgoToPersist()
		{
			var persistenceClass = new PersistedAlgo<TParams, TFeedback, TExpectations>
			{
				AlgoInfo = GetAlgoInfo(),
				AlgoParams = GetParams(),
				AlgoFeedback = GetFeedback(),
				AlgoExpectationsBase = GetAlgoExpectations(),
				AccountInstrumentAtCreation = GetAccountInstrumentAtCreation(),
				RecentAlgoLogs = _wasLoadedFromCache ? _cachedLogs : GetRecentAlgoLogs(),
				AlgoFeedbackSnapshots = GetFeedbackSnapshots()
			};
			return SWSerializer.Serialize(persistenceClass, null);
		}

		#endregion

		#region Algo-Speicfic Methods
		/// <summary>
		/// Subclass hooks, all no-ops here. Startup work runs inside Start's try block before the
		/// state becomes Started, and stop work runs last in Stop. Exception handling runs after
		/// the base failure handling. Trade work runs for each trade after VWAP is updated,
		/// would-fill work runs after each complete remainder estimate, and feedback work runs on
		/// each data-capture tick before feedback is published.
		/// </summary>
		protected virtual Task AlgoSpecificStartupWork()
		{
			return Task.CompletedTask;
		}

		protected virtual Task AlgoSpecificStopWork()
		{
			return Task.CompletedTask;
		}

		protected virtual Task AlgoSpecificExceptionHandling(Exception ex)
		{
			return Task.CompletedTask;
		}

		public virtual Task AlgoSpecificOnTradesWork(SWTradeDTO swTrade)
		{
			return Task.CompletedTask;
		}

		protected virtual Task AlgoSpecificWouldFillWork(decimal priceToSweepRemainder, decimal remainingVolume)
		{
			return Task.CompletedTask;
		}

		protected virtual Task AlgoSpecificFeedbackWork()
		{
			return Task.CompletedTask;
		}
		#endregion

		/// <summary>
		/// Captures the user's base currency and converts TotalOrderQuantity into it. For contract
		/// instruments the quantity is first scaled by the multiplier (1 when unset) and converted
		/// from the multiplier currency, so 10 contracts with multiplier 0.01 become 0.1 units. If
		/// the converter returns no value, TotalOrderQuantityInCurrentUserCurrency keeps its
		/// previous value.
		/// </summary>
		public async Task SetUserCurrencyTotalOrderAmountAtCreation()
		{
			_algoFeedbackBase.UserCurrencyAtTimeOfCreation = _algosServicePackage.EngineSettingsService.GetUserBaseCurrency();
			var currentCurrency = _accountInstrumentAtCreation.GetDefaultQuantityCurrency();
			var quantityToConvert = _algoParams.TotalOrderQuantity;

			if (_accountInstrumentAtCreation.DefaultQuantityCurrencyType == CurrencyType.Contract)
			{
				currentCurrency = _accountInstrumentAtCreation.GetMultiplierCurrency();
				var multiplier = _accountInstrumentAtCreation.Multiplier ?? 1.0m;
				quantityToConvert = _algoParams.TotalOrderQuantity * multiplier;
			}

			CurrencyConversion quantConv = await _algosServicePackage.TheCurrencyConverter
				.ConvertCurrency(
					currentCurrency,
					_algoFeedbackBase.UserCurrencyAtTimeOfCreation,
					quantityToConvert,
					_accountInstrumentAtCreation.ExchangeName,
					_accountInstrumentAtCreation.ExchangeSite);

			if (quantConv.ReturnedValue != null)
			{
				_algoFeedbackBase.TotalOrderQuantityInCurrentUserCurrency = quantConv.ReturnedValue.Value;
			}
		}
		#region Data Capture and Feedback
		private static long GetDataCaptureAndFeedbackTimerIntervalMilliseconds()
		{
			return _defaultDataCaptureAndFeedbackTimerInterval;
		}

		/// <summary>
		/// Returns the static default interval in whole seconds, so 5000 ms gives 5. It does not
		/// follow an instance's doubled interval.
		/// </summary>
		protected static int GetDataCaptureAndFeedbackTimerIntervalSeconds()
		{
			var interval = SessionAlgoBase<TParams, TFeedback, TExpectations>.GetDataCaptureAndFeedbackTimerIntervalMilliseconds() / 1000;
			if (interval < int.MinValue || interval > int.MaxValue)
				return 0;   // This should never happen

			return (int)interval;
		}

		/// <summary>
		/// This field is static, and a static field of a generic class exists once per closed type.
		/// It holds the starting interval of 5000 ms. Each algo copies it into its own interval,
		/// which doubles on each snapshot compaction: 5000, 10000, 20000.
		/// </summary>
		protected static long _defaultDataCaptureAndFeedbackTimerInterval = 5 * 1000;   // 5 seconds;
		/// <summary>
		/// The per-instance interval starts from the default and doubles on each compaction.
		/// EstimatePeriodicSweepPrice uses it to size each period's slice.
		/// </summary>
		private long _dataCaptureAndFeedbackTimerInterval = _defaultDataCaptureAndFeedbackTimerInterval;

		/// <summary>
		/// Data-capture tick. It checks that the exchange is still loaded and compacts snapshots if
		/// needed. It then recomputes the periodic sweep price, market TWAP, maker share and order
		/// size in user currency, runs subclass feedback work, publishes feedback with a snapshot
		/// and warns about backed-up buffers. Finally it re-arms itself unless the algo should
		/// stop. Because the method is async void, the outer catch and its nested try keep
		/// exceptions from escaping it.
		/// </summary>
		protected async void DataCaptureAndFeedback_Timer_Tick(object state)
		{
			long dataCaptureAndFeedbackTimerInterval = _dataCaptureAndFeedbackTimerInterval;
			try
			{
				// The exchange is discarded. This call is only a check, which throws, and so fails
				// the algo, if the account was unloaded.
				RaiseExceptionIfAccountOrSWExchangeIsNull(out _);

				dataCaptureAndFeedbackTimerInterval = ReduceFeedbackSnapshotsAndReturnNewTimerIntervalIfNecessary();

				// Market TWAP is the plain average of every snapshot's periodic sweep price plus
				// the current estimate. Example: snapshot prices 100 and 102 with a current 104
				// give 102. When no price exists at all, the previous TWAP is kept.
				var listOfSweepables = new List<decimal>();
				foreach (var feedback in _feedbackSnapshots.ToList())
				{
					if (feedback.PeriodicSweepPrice != null)
					{
						listOfSweepables.Add((decimal)feedback.PeriodicSweepPrice);
					}
				}

				if (EstimatePeriodicSweepPrice(out var periodicSweepPrice))
				{
					_algoFeedbackBase.PeriodicSweepPrice = periodicSweepPrice;
					listOfSweepables.Add(periodicSweepPrice);
				}
				else
				{
					_algoFeedbackBase.PeriodicSweepPrice = null;
				}

				if (listOfSweepables.Any())
				{
					_algoFeedbackBase.MarketTWAP = listOfSweepables.Average();
				}

				// The calculation is timed with the wall clock. If one run takes over a second it
				// is disabled for the rest of this instance's life and the metric becomes null.
				if (_makerPercentCalcIsFast)
				{
					var before = SWDateTime.UTCNow;
					var makerPercentage = CalculateMakerPercentage();
					if (SWDateTime.UTCNow - before > _oneSecond)
					{
						_makerPercentCalcIsFast = false;
						await AddInfoLogEntryAndNotify("Calculating maker percentage for this algo took more than one second. " +
							"This can happen if the machine has been running for a long time and there are lots of Fills on the Exchange. " +
							"In order to preserve Algo stability, this metric will no longer be calculated for this algo. " +
							"Please reboot your PC at the next available opportunity.");
						_algoFeedbackBase.MakerPercentage = null;
					}
					else if (_algoFeedbackBase.MakerPercentage != makerPercentage)
					{
						_algoFeedbackBase.MakerPercentage = makerPercentage;
					}
				}

				// Repeated on every tick so the figure follows the converter's current result.
				// Contract instruments are handled the same way as in
				// SetUserCurrencyTotalOrderAmountAtCreation.
				var currentCurrency = _accountInstrumentAtCreation.GetDefaultQuantityCurrency();
				var quantityToConvert = _algoParams.TotalOrderQuantity;

				if (_accountInstrumentAtCreation.DefaultQuantityCurrencyType == CurrencyType.Contract)
				{
					currentCurrency = _accountInstrumentAtCreation.GetMultiplierCurrency();
					var multiplier = _accountInstrumentAtCreation.Multiplier ?? 1.0m;
					quantityToConvert = _algoParams.TotalOrderQuantity * multiplier;
				}

				CurrencyConversion quantConv = await _algosServicePackage.TheCurrencyConverter
					.ConvertCurrency(
						currentCurrency,
						_algoFeedbackBase.UserCurrencyAtTimeOfCreation,
						quantityToConvert,  // For contract markets, need to use the converted value otherwise the function will try to search for (I.e.) XBTUSDT and will fail to find it
						_accountInstrumentAtCreation.ExchangeName,
						_accountInstrumentAtCreation.ExchangeSite);

				if (quantConv.ReturnedValue != null)
				{
					_algoFeedbackBase.TotalOrderQuantityInCurrentUserCurrency = quantConv.ReturnedValue.Value;
				}

				await AlgoSpecificFeedbackWork();

				// This is the only call here with addSnapshot: true. Snapshots therefore accrue at
				// most once per tick, and only when feedback changed since its last notification.
				await AddLogEntryAndNotify(_algoFeedbackBase, writeToLogs: false, addSnapshot: true);

				// Consider notification buffers lagging - add to the log self monitoring
				var numOfItemsThreshold = 1000;
				var buffersWithTooManyEntries = _algosServicePackage.BufferManager.GetBuffersWithLotsOfEntries(numOfItemsThreshold);
				if (buffersWithTooManyEntries.Count() > 0)
				{
					var msg = "There are buffers with lots of entries - this could have a severe impact on your algo's performance. ";
					msg += string.Join("|", buffersWithTooManyEntries);
					await AddWarningLogEntryAndNotify(msg);
				}

				_counter_dataCaptureAndFeedbackTimer++;
				if (_counter_dataCaptureAndFeedbackTimer >= _near_long_maxValue)
				{
					_counter_dataCaptureAndFeedbackTimer = 0;
				}

				// Once CheckComputerSleepSettingsAtAlgoStart has set the flag, this debug line
				// repeats on every fifth tick. At the 5-second starting interval that is about
				// every 25 seconds.
				if (_algoInfoBase.ComputerSettingsAllowSleepWhenAlgoStarted && (_counter_dataCaptureAndFeedbackTimer % 5) == 0)
				{
					var msg = "COMPUTER SETTINGS ALLOW SLEEP AND ALGO WAS STARTED IN SPITE OF THE WARNING NOT TO DO SO.";
					await AddDebugLogEntryAndNotify(msg);
				}

				// Timeout.Infinite as the due time leaves the timer unarmed, which ends the tick
				// cycle. Public and online-monitor subscriptions are dropped at the same point.
				if (ShouldStopDataCaptureAndFeedbackTimer())
				{
					dataCaptureAndFeedbackTimerInterval = Timeout.Infinite;
					StopPublicAndOnlineMonitorSubscriptions(false);
				}

				_dataCaptureAndFeedbackTimer?.Change(dataCaptureAndFeedbackTimerInterval, Timeout.Infinite);
			}
			catch (Exception ex)
			{
				try  // Exceptions caught within timer are here & not reported as _disposed is also checked there.
				{
					await HandleExceptionInMainCodePath(ex);
					await AlgoSpecificExceptionHandling(ex);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Halves the snapshot list once it reaches the maximum by merging neighbours. With 5
		/// snapshots, pairs (0,1) and (2,3) merge into their first element and snapshot 4 is
		/// carried over, giving 3. Only PeriodicSweepPrice and MarketTWAP are averaged; other
		/// fields come from the first snapshot of each pair. A null value takes its partner's
		/// value, so a missing value never halves the other.
		/// </summary>
		private long ReduceFeedbackSnapshotsAndReturnNewTimerIntervalIfNecessary()
		{
			if (_feedbackSnapshots.Count >= _algoInfoBase.MaxNumberOfItemsInFeedbackSnapshots)
			{
				var snapshotList = _feedbackSnapshots.ToList();
				var newList = new List<ExecutionAlgoFeedbackDTO>();

				for (int i = 0; i <= snapshotList.Count - 2; i += 2)
				{
					var snapshot1 = snapshotList[i];
					var snapshot2 = snapshotList[i + 1];

					// Do not take averages where the results will be skewed. 
					if (snapshot1.PeriodicSweepPrice != null)
					{
						if (snapshot2.PeriodicSweepPrice != null)
						{
							snapshot1.PeriodicSweepPrice = (snapshot1.PeriodicSweepPrice.Value + snapshot2.PeriodicSweepPrice.Value) / 2;
						}
					}
					else if (snapshot2.PeriodicSweepPrice != null)
					{
						snapshot1.PeriodicSweepPrice = snapshot2.PeriodicSweepPrice;
					}

					if (snapshot1.MarketTWAP != null)
					{
						if (snapshot2.MarketTWAP != null)
						{
							snapshot1.MarketTWAP = (snapshot1.MarketTWAP.Value + snapshot2.MarketTWAP.Value) / 2;
						}
					}
					else if (snapshot2.MarketTWAP != null)
					{
						snapshot1.MarketTWAP = snapshot2.MarketTWAP;
					}

					newList.Add(snapshot1);
				}

				// If the list has an odd number of elements, add the last element to the new list
				if (snapshotList.Count % 2 != 0 && snapshotList.Count > 0)
				{
					newList.Add(snapshotList[snapshotList.Count - 1]);
				}

				_feedbackSnapshots = new List<ExecutionAlgoFeedbackDTO>(newList);

				// Now we have halved the number of items as per line above - we take the interval to the next level to avoid hitting the boundary again:
				_dataCaptureAndFeedbackTimerInterval = _dataCaptureAndFeedbackTimerInterval * 2;
			}

			return _dataCaptureAndFeedbackTimerInterval;
		}
		#endregion

		public void SetDisplayState(AlgorithmDisplayState state)
		{
			_algoInfoBase.DisplayState = state;
		}

		public Guid GetAlgoGuid()
		{
			return _algoInfoBase.AlgoGuid;
		}

		/// <summary>
		/// Returns a shallow copy made with a with-expression. Callers can replace properties on
		/// their copy without touching the stored record.
		/// </summary>
		public AccountInstrumentDTO? GetAccountInstrumentAtCreation()
		{
			if (_accountInstrumentAtCreation == null)
			{
				return null;
			}

			return _accountInstrumentAtCreation with { };
		}

		#region Full Order Book, Bob Info and Trades Subscriptions
		/// <summary>
		/// The unsubscribe helpers run fire-and-forget on the thread pool, each after an optional
		/// delay. The null checks let them run when Start never resolved the exchange. Failures go
		/// to the algo log, since no caller awaits these tasks.
		/// </summary>
		private void UnsubscribeFromOrdersInTheBackground(int delay = 0)
		{
			Task.Run(async () =>
			{
				try
				{
					if (delay > 0)
						await Task.Delay(delay);

					if (_swExchange != null)
					{
						await _swExchange.SubscribeToOrderDeltas(SWSubscribeType.Unsubscribe, OnOrders, false);
					}

					await AddInfoLogEntryAndNotify("Unsubscribed from Orders.");
				}
				catch (Exception ex)
				{
					await AddWarningLogEntryAndNotify("There was an exception when unsubscribing from Orders.");
					await AddLogEntryAndNotify(ex);
				}
			});
		}

		private void UnsubscribeFromFillsInTheBackground(int delay = 0)
		{
			Task.Run(async () =>
			{
				try
				{
					if (delay > 0)
						await Task.Delay(delay);

					if (_swExchange != null)
					{
						await _swExchange.SubscribeToFillDeltas(SWSubscribeType.Unsubscribe, OnFills, false);
					}

					await AddInfoLogEntryAndNotify("Unsubscribed from Fills.");
				}
				catch (Exception ex)
				{
					await AddWarningLogEntryAndNotify("There was an exception when unsubscribing from Fills.");
					await AddLogEntryAndNotify(ex);
				}
			});
		}

		private void UnsubscribeFromPositionsIntheBackground(int delay = 0)
		{
			Task.Run(async () =>
			{
				try
				{
					if (delay > 0)
						await Task.Delay(delay);

					if (_swExchange != null)
					{
						await _swExchange.SubscribeToPositionsDeltas(SWSubscribeType.Unsubscribe, OnPositions, false);
					}

					await AddInfoLogEntryAndNotify("Unsubscribed from Positions.");
				}
				catch (Exception ex)
				{
					await AddWarningLogEntryAndNotify("There was an exception when unsubscribing from Positions.");
					await AddLogEntryAndNotify(ex);
				}
			});
		}

		private void UnsubscribeFromReconFeedbackIntheBackground(int delay = 0)
		{
			Task.Run(async () =>
			{
				try
				{
					if (delay > 0)
						await Task.Delay(delay);

					if (_swExchange != null)
					{
						await _swExchange.SubscribeToReconFeedback(SWSubscribeType.Unsubscribe, OnReconFeedback);
					}
					await AddInfoLogEntryAndNotify("Unsubscribed from Recon Feedback.");
				}
				catch (Exception ex)
				{
					await AddWarningLogEntryAndNotify("There was an exception when unsubscribing from Recon Feedback.");
					await AddLogEntryAndNotify(ex);
				}
			});
		}

		/// <summary>
		/// All private streams use the same delay. OnOrders chooses it through
		/// GetPrivateDataUnsubscribeWaitTimeMilliseconds, so order updates that arrive just after
		/// completion are still handled.
		/// </summary>
		private void UnsubscribeFromPrivateDataIntheBackground(int delay = 0)
		{
			UnsubscribeFromOrdersInTheBackground(delay);
			UnsubscribeFromFillsInTheBackground(delay);
			UnsubscribeFromPositionsIntheBackground(delay);
			UnsubscribeFromReconFeedbackIntheBackground(delay);
		}

		/// <summary>
		/// Builds a new subscription object matching the one from Start for the unsubscribe call.
		/// When ignoreExceptionsWhenUnsubscribing is set, failures are dropped without logging.
		/// </summary>
		private void UnsubscribeFromFullOrderBookInTheBackground(bool ignoreExceptionsWhenUnsubscribing)
		{
			Task.Run(async () =>
			{
				try
				{
					var sub = new SWOrderBookSubscription(OnOrderBook, _accountInstrumentAtCreation, _accountInstrumentAtCreation.DefaultQuantityCurrencyType);
					if (_swExchange?.Bob != null)
					{
						await _swExchange.Bob.SubscribeToSWFullOrderBook(SWSubscribeType.Unsubscribe, _accountInstrumentAtCreation.SymbolSW, sub);
					}
					await AddInfoLogEntryAndNotify("Unsubscribed from Full Orderbooks.");
				}
				catch (Exception ex)
				{
					if (ignoreExceptionsWhenUnsubscribing)
					{
						return;
					}
					await AddWarningLogEntryAndNotify("There was an exception when unsubscribing from Full Orderbooks.");
					await AddLogEntryAndNotify(ex);
				}
			});
		}

		private void UnSubscribeFromTradesInTheBackground(bool ignoreExceptionsWhenUnsubscribing, int delay = 0)
		{
			Task.Run(async () =>
			{
				try
				{
					if (delay > 0)
						await Task.Delay(delay);

					if (_swExchange?.Bob != null)
					{
						await _swExchange.Bob.SubscribeToSWTrades(SWSubscribeType.Unsubscribe, _accountInstrumentAtCreation.SymbolSW, OnTrades);
					}

					await AddInfoLogEntryAndNotify("Unsubscribed from Trades.");
				}
				catch (Exception ex)
				{
					if (ignoreExceptionsWhenUnsubscribing)
					{
						return;
					}
					await AddWarningLogEntryAndNotify("There was an exception when unsubscribing from Trades.");
					await AddLogEntryAndNotify(ex);
				}
			});
		}

		private void UnSubscribeFromBobInfoInTheBackground(int delay = 0)
		{
			Task.Run(async () =>
			{
				try
				{
					if (delay > 0)
						await Task.Delay(delay);

					if (_swExchange?.Bob != null)
					{
						await _swExchange.Bob.SubscribeToBobInfo(SWSubscribeType.Unsubscribe, OnBobInfo, SWOriginScope.LocalOnly);
					}
					await AddInfoLogEntryAndNotify("Unsubscribed from BobInfo.");
				}
				catch (Exception ex)
				{
					await AddWarningLogEntryAndNotify("There was an exception when unsubscribing from BobInfo.");
					await AddLogEntryAndNotify(ex);
				}
			});
		}

		/// <summary>
		/// Trades are unsubscribed five seconds after the order book, so trade handling continues
		/// briefly after the other streams stop. The online monitor is unsubscribed synchronously
		/// and the rest in the background.
		/// </summary>
		protected void StopPublicAndOnlineMonitorSubscriptions(bool ignoreExceptionsWhenUnsubscribing)
		{
			UnsubscribeFromFullOrderBookInTheBackground(ignoreExceptionsWhenUnsubscribing);
			UnSubscribeFromTradesInTheBackground(ignoreExceptionsWhenUnsubscribing, delay: 5000);
			_algosServicePackage.OnlineMonitor.SubscribeToOnlineStatusChanged(SWSubscribeType.Unsubscribe, OnlineMonitor_OnlineStatusChanged);
			UnSubscribeFromBobInfoInTheBackground();
		}

		#endregion

		#region SubscriptionCallBacks
		// Returns the list of Orders that have been changed
		private List<SWOrderDTO> UpdateOrdersAndUnfilledOrdersFlag(SWOrderNotification incoming)
		{
			// Keeps only orders stamped with this algo's Guid, which
			// AddOrderCreationSourceAndSourceGuid sets on every order the algo places. An update
			// is merged into the stored order, or stored as a copy keyed by client order id, and
			// copies are returned for the order delta notification. After deletions,
			// HadUnfilledOrders is true when any active order's absolute filled quantity is below
			// its absolute quantity; for example, a sell of -5 filled -2 counts.
			var theReturn = new List<SWOrderDTO>();
			foreach (var o in incoming.AddedOrUpdated)
			{
				if (o.SourceGuid != GetAlgoGuid())
				{
					// Normal - algo is only interested in Orders it creates.
					continue;
				}

				if (_orders.TryGetValue(o.ClientOrderId, out var existing))
				{
					existing.Update(o);
				}
				else
				{
					_orders.TryAdd(o.ClientOrderId, o with { });
				}
				theReturn.Add(o with { });
			}

			foreach (var o in incoming.Deleted)
			{
				if (o.SourceGuid != GetAlgoGuid())
				{
					// Normal
					continue;
				}

				if (_orders.TryRemove(o.ClientOrderId, out var _))
				{
					_removedCompletedUnfilledOrderIds.TryAdd(o.ClientOrderId, o.Id);
				}
			}

			_algoInfoBase.HadUnfilledOrders = _orders.Values
				.Where((o) => o.IsActive)
				.Any((o) => Math.Abs(o.FilledQuantity ?? 0m) < Math.Abs(o.QuantityExchange));
			return theReturn;
		}

		/// <summary>
		/// This event is used to update our open and filled orders. We do not rely on personal data
		/// fetched elsewhere as we need to have real time updates (both via REST & web-socket) so
		/// that we can cancel all open orders if we lose connectivity. 
		/// </summary>
		protected virtual async Task OnOrders(SWOrderNotification incoming)
		{
			try
			{
				if (_disposed) { return; }

				var updatedOrders = UpdateOrdersAndUnfilledOrdersFlag(incoming);
				// Any exchange id now found on a tracked order leaves recon. The warning with the
				// remaining count is logged whenever the set was non-empty on entry, even if it is
				// now empty.
				if (!_exchangeOrderIdsMarkedForRecon.IsEmpty)
				{
					var orderIdsToRemove = new List<string>();
					foreach (var eoid in _exchangeOrderIdsMarkedForRecon)
					{
						var foundOrder = _orders.Values.FirstOrDefault(x => x.Id == eoid);
						if (foundOrder != null)
						{
							await AddWarningLogEntryAndNotify("Algo received information on ExchangeOrderId " + eoid + ". Please stabilise your internet connectivity to prevent unnecessary delays in order placement.");
							orderIdsToRemove.Add(eoid);
						}
					}

					orderIdsToRemove.ForEach(x => _exchangeOrderIdsMarkedForRecon.TryRemove(x));

					await AddWarningLogEntryAndNotify("There are " + _exchangeOrderIdsMarkedForRecon.Count().ToString() + " orders that are still awaiting recon.");
				}

				// VolumePlaced counts every order except rejected ones. UnfilledActiveVolume sums
				// quantity minus filled over active orders: active orders of 5 filled 2 and 3
				// filled 0 give 6.
				_algoFeedbackBase.VolumePlaced = _orders.Values
					.Where((o) => o.OrderState != OrderState.Rejected)
					.Sum((x) => x.QuantityExchange);

				var activeOrders = _orders.Values.Where((x) => x.IsActive);
				_algoFeedbackBase.UnfilledActiveVolume = activeOrders.Sum((x) => x.QuantityExchange - (x.FilledQuantity ?? 0m));
				_algoFeedbackBase.NumberOfActiveOrders = activeOrders.Count();

				var totalfilledVolume = _orders.Values.Sum(o => o.FilledQuantity ?? 0m);

				// The user currency conversion runs only when the filled volume changed. For
				// contract instruments the filled contracts are first turned into the multiplier
				// currency, as in the timer tick.
				if (_algoFeedbackBase.FilledVolume != totalfilledVolume)
				{
					_algoFeedbackBase.FilledVolume = totalfilledVolume;

					if (_accountInstrumentAtCreation.DefaultQuantityCurrencyType != CurrencyType.Contract)
					{
						var fv = await _algosServicePackage.TheCurrencyConverter.ConvertCurrency(
							_accountInstrumentAtCreation.GetDefaultQuantityCurrency(),
							_algoFeedbackBase.UserCurrencyAtTimeOfCreation,
							_algoFeedbackBase.FilledVolume,
							_accountInstrumentAtCreation.ExchangeName,
							_accountInstrumentAtCreation.ExchangeSite);

						_algoFeedbackBase.FilledVolumeInUserCurrency = fv.ReturnedValue;
					}
					else // Fill volume computed in multiplier currency, not in contract
					{
						var converted = InstrumentHelper.ConvertQuantityFromContractsToMultiplierCurrency(
							_algoFeedbackBase.FilledVolume, _accountInstrumentAtCreation);

						var fv = await _algosServicePackage.TheCurrencyConverter.ConvertCurrency(
							_accountInstrumentAtCreation.GetMultiplierCurrency(),
							_algoFeedbackBase.UserCurrencyAtTimeOfCreation,
							(decimal?)converted,
							_accountInstrumentAtCreation.ExchangeName,
							_accountInstrumentAtCreation.ExchangeSite);

						_algoFeedbackBase.FilledVolumeInUserCurrency = fv.ReturnedValue;
					}
				}

				// Average execution price is total filled value over filled volume. It keeps its
				// previous value while nothing is filled.
				var totalFillValue = _orders.Values.Sum((x) => (x.FilledQuantity ?? 0m) * (x.AveragePrice ?? 0m));

				if (_algoFeedbackBase.FilledVolume != decimal.Zero)
				{
					_algoFeedbackBase.AverageExecutionPrice = totalFillValue / _algoFeedbackBase.FilledVolume;
				}

				// Calculating fees here so that we don't need to wait for a fill to come through from Bob
				if (!_userCurrencyChangedSinceAlgoCreation)
				{
					// Fees are summed from each order's user currency fee, so any order in another
					// user currency stops the fee figures for good. Basis points: fees of 5 on
					// 10,000 filled in user currency give 5 / 10000 × 10000 = 5.
					var check = _orders.Values.Any(o => o.UserCurrency != _algoFeedbackBase.UserCurrencyAtTimeOfCreation);
					if (check)
					{
						await AddWarningLogEntryAndNotify("Detected user currency change! Fee calculations will not be accurate and are therefore set to null.");
						_userCurrencyChangedSinceAlgoCreation = true;
						_algoFeedbackBase.ExchangeFeesPaidInUserCurrency = null;
						_algoFeedbackBase.ExchangeFeesPaidInBasisPoints = null;
					}
					else
					{
						var feesForAllOrders = _orders.Values.Sum(x => x.FeesUserCurrency ?? 0m);
						if (_algoFeedbackBase.ExchangeFeesPaidInUserCurrency != feesForAllOrders)
						{
							_algoFeedbackBase.ExchangeFeesPaidInUserCurrency = feesForAllOrders;
							// We do not want a divide by zero error - user doesn't care if we don't calculate this yet - its only an informative value.
							if (_algoFeedbackBase.FilledVolumeInUserCurrency != null &&
								_algoFeedbackBase.FilledVolumeInUserCurrency != (decimal)0)
							{
								_algoFeedbackBase.ExchangeFeesPaidInBasisPoints =
								(_algoFeedbackBase.ExchangeFeesPaidInUserCurrency / Math.Abs((decimal)_algoFeedbackBase.FilledVolumeInUserCurrency)) * 10000;
							}
						}
					}
				}

				// Private streams are dropped once, after a delay, when the algo is completed, or
				// is terminal with nothing unfilled.
				if (ShouldUnsubscribeFromPrivateData() && !_unsubscribedFromPrivateData)
				{
					var waitTime = GetPrivateDataUnsubscribeWaitTimeMilliseconds();
					UnsubscribeFromPrivateDataIntheBackground(waitTime);
					_unsubscribedFromPrivateData = true;
				}

				await NotifyOrdersChanged(updatedOrders);

				await AddLogEntryAndNotify(_algoFeedbackBase, writeToLogs: true, addSnapshot: false);
			}
			catch (Exception ex)
			{
				try  // Exceptions caught within subscription callbacks are here & not reported as _disposed is also checked there.
				{
					await HandleExceptionInMainCodePath(ex);
					await AlgoSpecificExceptionHandling(ex);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Stores this algo's fills keyed by fill id, merging updates into the existing entry. They
		/// feed GetFills and the maker percentage.
		/// </summary>
		protected virtual async Task OnFills(SWFillNotification fn)
		{
			try
			{
				if (_disposed) { return; }

				foreach (var f in fn.AddedOrUpdated)
				{
					if (f.SourceGuid != GetAlgoGuid())
					{
						// Normal
						continue;
					}

					if (_fills.TryGetValue(f.Id, out var existing))
					{
						existing.Update(f);
					}
					else
					{
						_fills.TryAdd(f.Id, f with { });
					}
				}
			}
			catch (Exception ex)
			{
				try  // Exceptions caught within subscription callbacks are here & not reported as _disposed is also checked there.
				{
					await HandleExceptionInMainCodePath(ex);
					await AlgoSpecificExceptionHandling(ex);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Any position change re-runs the reduce-only check, which may stop the algo.
		/// </summary>
		private async Task OnPositions(SWPositionNotification incoming)
		{
			try
			{
				if (_disposed) { return; }

				await StopReduceOnlyAlgoIfNecessary();
			}
			catch (Exception ex)
			{
				try  // Exceptions caught within subscription callbacks are here & not reported as _disposed is also checked there.
				{
					await HandleExceptionInMainCodePath(ex);
					await AlgoSpecificExceptionHandling(ex);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Acts only when the algo opted in and still has ids in recon. If recon gave up on any of
		/// this algo's ids, each one is logged and the algo stops with StoppedByEngine. Stop itself
		/// proceeds only from Started.
		/// </summary>
		private async Task OnReconFeedback(ReconTriesExceeded exceeded)
		{
			if (AlgoShouldStopWhenReconFails && ThereAreAlgoOrdersInRecon)
			{
				var foundExchangeOrderIds = _exchangeOrderIdsMarkedForRecon.Intersect(exceeded.ExchangeOrderIds);
				if (foundExchangeOrderIds.Count() > 0)
				{
					foreach (var foid in foundExchangeOrderIds)
					{
						await AddWarningLogEntryAndNotify("Algo received notification that Ixnoren gave up on trying to recon ExchangeOrderId " + foid);
					}
					await Stop(AlgorithmStopReason.StoppedByEngine);
				}
			}
		}

		/// <summary>
		/// Keeps the latest book and derives two sweep prices from it. SweepPriceAtAlgoStart is
		/// recorded the first time the book can absorb the whole volume to place. The remainder
		/// estimate uses the unfilled volume, signed negative for sells: total 10, filled 4, sell
		/// gives -6. The two-second throttle advances only on a complete estimate, so a thin book
		/// is retried on every update.
		/// </summary>
		protected virtual async Task OnOrderBook(OrderBookSnapshot obs)
		{
			try
			{
				if (_disposed) { return; }

				_orderbookSnapshot = obs;

				if (_algoFeedbackBase.SweepPriceAtAlgoStart == null)
				{
					// We assume that if we can sweep the entire orderbook once - we will record this sweep price against the algo.
					var totalVolumeToPlace = _algoFeedbackBase.TotalVolumeToPlace;
					var estimated = _orderbookSnapshot.EstimateMarketFill(_algoFeedbackBase.TotalVolumeToPlace);

					if (estimated.FilledSize == totalVolumeToPlace && estimated.AveragePrice != null)
					{
						_algoFeedbackBase.SweepPriceAtAlgoStart = estimated.AveragePrice.Value;
						await AddLogEntryAndNotify(_algoFeedbackBase, writeToLogs: true, addSnapshot: false);
					}
				}

				if (_clock.UTCNow > _lastTimeWeCalculatedPriceToSweepRemainder.AddSeconds(2))
				{
					// Work out price to sweep remainder
					var remainingVolume = Math.Abs(_algoFeedbackBase.TotalVolumeToPlace - _algoFeedbackBase.FilledVolume);
					if (_algoParams.BuySell == BuySell.Sell)
					{
						remainingVolume *= -1m;
					}
					var emf = _orderbookSnapshot.EstimateMarketFill(remainingVolume);
					if (emf.FilledSize == remainingVolume && emf.AveragePrice != null)
					{
						_lastTimeWeCalculatedPriceToSweepRemainder = _clock.UTCNow;
						_algoFeedbackBase.PriceToSweepRemainder = emf.AveragePrice.Value;
						await AddLogEntryAndNotify(_algoFeedbackBase, writeToLogs: false, addSnapshot: false);
						await AlgoSpecificWouldFillWork(emf.AveragePrice.Value, remainingVolume);
					}
				}
			}
			catch (Exception ex)
			{
				try  // Exceptions caught within subscription callbacks are here & not reported as _disposed is also checked there.
				{
					await HandleExceptionInMainCodePath(ex);
					await AlgoSpecificExceptionHandling(ex);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// After EndedUTC, trades are ignored unless orders remain unfilled. The first trade seen
		/// sets ArrivalPrice, even before start, and trades before StartedUTC only move LastPrice.
		/// Later trades feed the two-minute queue and VWAP: 2 at 100 then 1 at 103 give 303 / 3 =
		/// 101.
		/// </summary>
		private async Task OnTrades(SWTradeDTO swTrade)
		{
			try
			{
				if (_disposed) { return; }

				// Ignore trades after the algo has ended unless it still has unfilled orders
				if (_algoInfoBase.EndedUTC != null && swTrade.DateTimeUTC > _algoInfoBase.EndedUTC.Value && !HasUnfilledOrders())
				{
					return;
				}

				if (_algoFeedbackBase.ArrivalPrice == null)
				{
					_algoFeedbackBase.ArrivalPrice = swTrade.Price;
					await AddLogEntryAndNotify(_algoFeedbackBase, writeToLogs: true, addSnapshot: false);
				}

				_tradesCounter++;
				if (_tradesCounter > _almostMaxLong)
				{
					_tradesCounter = 1;
				}

				if (_algoInfoBase.StartedUTC == null || swTrade.DateTimeUTC < _algoInfoBase.StartedUTC.Value)
				{
					_algoFeedbackBase.LastPrice = swTrade.Price;
					return;
				}

				_algoFeedbackBase.LastPrice = swTrade.Price;
				if (_algoInfoBase.StartedUTC.Value.AddMinutes(2) > swTrade.DateTimeUTC)
				{
					_tradeQueueForFirstTwoMinutes.Enqueue(swTrade);
				}

				_algoFeedbackBase.MarketVolume += swTrade.Volume;
				_algoFeedbackBase.MarketTurnover += swTrade.Price * swTrade.Volume;
				if (_algoFeedbackBase.MarketVolume != decimal.Zero)
				{
					_algoFeedbackBase.MarketVWAP = _algoFeedbackBase.MarketTurnover / _algoFeedbackBase.MarketVolume;
				}

				await AlgoSpecificOnTradesWork(swTrade);
				await AddLogEntryAndNotify(_algoFeedbackBase, writeToLogs: false, addSnapshot: false);
			}
			catch (Exception ex)
			{
				try  // Exceptions caught within subscription callbacks are here & not reported as _disposed is also checked there.
				{
					await HandleExceptionInMainCodePath(ex);
					await AlgoSpecificExceptionHandling(ex);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Stores the latest info only while the algo runs, or while it still has unfilled orders
		/// after ending.
		/// </summary>
		private async Task OnBobInfo(BobInfoDTO dto)
		{
			try
			{
				if (_disposed) { return; }

				if (_algoInfoBase.EndedUTC != null && !HasUnfilledOrders())
				{
					return;
				}

				_bobInfoDTO = dto;
			}
			catch (Exception ex)
			{
				try  // Exceptions caught within subscription callbacks are here & not reported as _disposed is also checked there.
				{
					await HandleExceptionInMainCodePath(ex);
					await AlgoSpecificExceptionHandling(ex);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Stamps the order with its source and Guid, then splits it by the instrument's limits.
		/// With no split, the original order is placed on its own. Otherwise the pieces go out as
		/// one batch and the split is logged.
		/// </summary>
		protected async Task<List<SWPlaceOrderFeedback>> PlaceOrder(SWPlaceOrder order, decimal? priceQuoteCurrency)
		{
			AddOrderCreationSourceAndSourceGuid(order);

			var correctlySizedOrders = await GetCorrectlySizedOrders(order, priceQuoteCurrency);
			if (correctlySizedOrders.Count == 1)
			{
				return new List<SWPlaceOrderFeedback>()
				{
					await _swExchange.PlaceOrder(order)
				};
			}

			// If orders are split
			await AddInfoLogEntryAndNotify($"{_algoInfoBase.AlgoName} algo is splitting an order of {order.Quantity} {_accountInstrumentAtCreation.GetDefaultQuantityCurrency()} into {correctlySizedOrders.Count} sub orders.");

			return await _swExchange.PlaceBatchOrder(correctlySizedOrders);
		}

		/// <summary>
		/// Stamps and splits each order separately, then sends all pieces in a single batch, even
		/// when no order needed splitting.
		/// </summary>
		protected async Task<List<SWPlaceOrderFeedback>> PlaceBatchOrder(List<SWPlaceOrder> orders, decimal? priceQuoteCurrency)
		{
			var correctlySizedOrders = new List<SWPlaceOrder>();
			foreach (var order in orders)
			{
				AddOrderCreationSourceAndSourceGuid(order);

				var subOrders = await GetCorrectlySizedOrders(order, priceQuoteCurrency);
				if (subOrders.Count > 1)
				{
					await AddInfoLogEntryAndNotify($"{_algoInfoBase.AlgoName} algo is splitting an order of {order.Quantity} {_accountInstrumentAtCreation.GetDefaultQuantityCurrency()} into {subOrders.Count} sub orders.");
				}

				correctlySizedOrders.AddRange(subOrders);
			}
			return await _swExchange.PlaceBatchOrder(correctlySizedOrders);
		}

		/// <summary>
		/// Chooses the size cap used for splitting. Without a max value, only max quantity applies.
		/// Limit orders use their own price to turn max value into a quantity. Sells use the
		/// supplied quote price, or max quantity without one. Buys compare the order's quote value
		/// with the max value: below 80 percent only max quantity applies, so 7,000 against a
		/// 10,000 cap qualifies. Otherwise an order book estimate for the full quantity prices the
		/// cap, and without one a warning is logged and max quantity is used.
		/// </summary>
		private async Task<List<SWPlaceOrder>> GetCorrectlySizedOrders(SWPlaceOrder placeOrder, decimal? priceQuoteCurrency)
		{
			// Without constructing the order we cannot know which max value rule applies
			OrderType orderType = placeOrder.GetOrderTypeFromPlaceOrder();
			TimeInForce timeInForce = placeOrder.GetTimeInForceFromPlaceOrder();
			decimal? maxValueCurrency = InstrumentHelper.GetMaxValueWithSafetyMarginBasedOnOrderTypeInMaxValueCurrency(
				_accountInstrumentAtCreation, orderType, timeInForce);

			// If instrument doesn't have a max value - just split the order as per max quantity
			if (maxValueCurrency == null)
			{
				decimal? maxQuantityCurrency = InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(
					_accountInstrumentAtCreation, orderType, timeInForce);
				return ExchangeUtils.SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(placeOrder, maxQuantityCurrency);
			}

			// SIDE BLOCK 1 - if the order is a Limit Order we can get the exact max quantity it can have
			// based on its price.
			if (placeOrder is SWPlaceLimitOrder limitOrder)
			{
				decimal? max = await InstrumentHelper.GetMaximumQuantityWithSafetyMarginInDefaultQuantityCurrency(
					_algosServicePackage.TheCurrencyConverter, _accountInstrumentAtCreation, orderType, timeInForce, limitOrder.Price);

				return ExchangeUtils.SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(limitOrder, max);
			}
			// SIDE BLOCK 1 end.

			decimal? maxQuantityInDefaultQuantityCurrency;

			// SIDEBLOCK 2 - sell orders use the supplied quote currency price if there is one
			if (placeOrder.BuySell == BuySell.Sell)
			{
				if (priceQuoteCurrency == null)
				{
					maxQuantityInDefaultQuantityCurrency = InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(
						_accountInstrumentAtCreation
						, orderType
						, timeInForce);
					return ExchangeUtils.SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(placeOrder, maxQuantityInDefaultQuantityCurrency);
				}

				maxQuantityInDefaultQuantityCurrency = await InstrumentHelper.GetMaximumQuantityWithSafetyMarginInDefaultQuantityCurrency(
					_algosServicePackage.TheCurrencyConverter, _accountInstrumentAtCreation, orderType, timeInForce, (decimal)priceQuoteCurrency);
				return ExchangeUtils.SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(
					placeOrder, maxQuantityInDefaultQuantityCurrency);
			}
			// SIDE BLOCK 2 End

			decimal? maxValueInQuoteCurrency = (await _algosServicePackage.TheCurrencyConverter.ConvertCurrency(
				_accountInstrumentAtCreation.MaxValueCurrency,
				_accountInstrumentAtCreation.QuoteCurrency,
				maxValueCurrency,
				_algoInfoBase.ExchangeName,
				_accountInstrumentAtCreation.ExchangeSite)).ReturnedValue;

			if (maxValueInQuoteCurrency != null)
			{
				var convertedQ = (await _algosServicePackage.TheCurrencyConverter.ConvertCurrency(
				_accountInstrumentAtCreation.GetDefaultQuantityCurrency(),
				_accountInstrumentAtCreation.QuoteCurrency,
				(decimal?)placeOrder.Quantity,
				_algoInfoBase.ExchangeName,
				_accountInstrumentAtCreation.ExchangeSite)).ReturnedValue;


				if (convertedQ != null)
				{
					if ((decimal)convertedQ < 0.8m * (decimal)maxValueInQuoteCurrency)
					{
						maxQuantityInDefaultQuantityCurrency = InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(
							_accountInstrumentAtCreation
							, orderType
							, timeInForce);
						return ExchangeUtils.SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(placeOrder, maxQuantityInDefaultQuantityCurrency);
					}
				}
			}

			var estimatedFill = _orderbookSnapshot?.EstimateMarketFill(placeOrder.Quantity);
			if (estimatedFill != null && estimatedFill.AveragePrice != null && estimatedFill.FilledSize == placeOrder.Quantity)
			{
				maxQuantityInDefaultQuantityCurrency = await InstrumentHelper.GetMaximumQuantityWithSafetyMarginInDefaultQuantityCurrency(
					_algosServicePackage.TheCurrencyConverter, _accountInstrumentAtCreation, orderType, timeInForce,
					estimatedFill.AveragePrice.Value);
				return ExchangeUtils.SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(
					placeOrder, maxQuantityInDefaultQuantityCurrency);
			}

			maxQuantityInDefaultQuantityCurrency = InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(
				_accountInstrumentAtCreation, orderType, timeInForce);
			await AddWarningLogEntryAndNotify("Sweep price could not be determined for maximum value splitting. The order will be split based on the maximum allowable quantity only.");
			return ExchangeUtils.SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(placeOrder, maxQuantityInDefaultQuantityCurrency);
		}

		/// <summary>
		/// WaitAsync(0) takes the permit without waiting, so a concurrent sweep returns with a log
		/// entry. The finally block releases the permit on every path after that, including the
		/// early returns.
		/// </summary>
		private async Task SweepRemaining()
		{
			if (!await _haltAndSweepSem.WaitAsync(0))
			{
				await AddInfoLogEntryAndNotify($"{_algoInfoBase.AlgoName} is already attempting to sweep remaining quantity.");

				return;
			}

			try
			{
				if (ThereAreAlgoOrdersInRecon)
				{
					await AddWarningLogEntryAndNotify("There are " + _exchangeOrderIdsMarkedForRecon.Count().ToString() + " orders that are still awaiting recon. Cannot sweep remaining quantity with orders in this state.");
					return;
				}
				await Task.Delay(3000); // Wait a while before cancelling the algo orders in case this was an offline error
				if (GetOrders().Any((o) => o.IsActive))
				{
					await CancelAllOpenOrdersInternal();
					await Task.Delay(1500);
				}

				// The remaining volume comes from absolute values and is then signed for sells:
				// total -10 with -4 filled gives 6, then -6. A zero or opposite-signed result
				// means nothing is left to sweep.
				decimal remainingVolume = Math.Abs(_algoFeedbackBase.TotalVolumeToPlace) - Math.Abs(_algoFeedbackBase.FilledVolume);

				if (_algoParams.BuySell == BuySell.Sell)
				{
					remainingVolume *= -1m;
				}

				if ((_algoParams.BuySell == BuySell.Buy && remainingVolume <= 0m) ||
				(_algoParams.BuySell == BuySell.Sell && remainingVolume >= 0m))
				{
					await AddInfoLogEntryAndNotify($"{_algoInfoBase.AlgoName} volume already filled and will not sweep remaining.");
					return;
				}

				var accountInstrument = _accountInstrumentAtCreation;

				await AddInfoLogEntryAndNotify($"{_algoInfoBase.AlgoName} will attempt to sweep remaining quantity of " +
					$"{InstrumentHelper.RoundQuantityStepSizeDown(accountInstrument, remainingVolume)} {accountInstrument.GetDefaultQuantityCurrency()} at market.");

				// Builds a market order for the remainder, stamped with this algo's Guid so
				// OnOrders tracks it. LastPrice is passed as the quote price that
				// GetCorrectlySizedOrders uses when sizing sells.
				var order = new SWPlaceMarketOrder();
				order.SourceGuid = GetAlgoGuid();
				order.SymbolSW = accountInstrument.SymbolSW;
				order.Quantity = remainingVolume;
				order.OrderSide = _algoParams.OrderSide;
				order.MarginMode = accountInstrument.MarginMode;
				if (_algoParams.ReduceOnly)
				{
					order.ReduceOnly = true;
				}

				var swPlaceOrderFeedbacks = await PlaceOrder(order, _algoFeedbackBase.LastPrice);
				await ProcessOrderPlacementFeedback(swPlaceOrderFeedbacks);
			}
			catch (Exception ex)
			{
				await HandleExceptionInMainCodePath(ex);
				await AlgoSpecificExceptionHandling(ex);
			}
			finally
			{
				_haltAndSweepSem?.Release();
			}
		}

		/// <summary>
		/// Runs 15 rounds 2 seconds apart, about 30 seconds in all. Each round feeds the exchange's
		/// internal orders for this Guid into OnOrders, so filled volume and feedback keep updating
		/// after the sweep.
		/// </summary>
		protected async Task KeepForceUpdatingOrdersFor30SecondsAfterSweeping()
		{
			var i = 0;
			while (i < 15)
			{
				var lst = _swExchange.GetOrdersInternal().Where(o => o.SourceGuid == GetAlgoGuid()).Select(o => o.GetDTO()).ToList();
				await OnOrders(new SWOrderNotification()
				{
					ApiKeyUniqueId = _algoInfoBase.ApiKeyUniqueId,
					AddedOrUpdated = lst,
				});
				await Task.Delay(2000);
				i++;
			}
		}
		protected virtual async Task CancelAllOpenOrdersInternal()
		{
			await CancelOrders(GetActiveOrders());
		}

		/// <summary>
		/// Cancels by exchange order id under each order's API key, carrying over the order's
		/// creation source. The funnel is skipped for an empty list. While the log buffer exists,
		/// each result is logged and published as placement feedback.
		/// </summary>
		protected async Task CancelOrders(List<SWOrderDTO> ordersToCancel)
		{
			var toCancel = new List<SWCancelOrder>();
			foreach (var o in ordersToCancel)
			{
				var cancelOrder = new SWCancelOrder()
				{
					ApiKeyUniqueId = o.ApiKeyUniqueId,
					OrderId = o.Id
				};
				cancelOrder.AddOrderCreationSource(o.OrderCreationSource);
				toCancel.Add(cancelOrder);
			}


			var results = new List<SWTradeFeedback>();
			if (toCancel.Count > 0)
			{
				results = await _algosServicePackage.Funnel.CancelOrders(toCancel);
			}

			if (results.Count > 0)
			{
				foreach (var result in results)
				{
					if (_logNotificationBuffer is not null)
					{
						await AddLogEntryAndNotify(result);
					}
				}
			}
		}

		#endregion

		#region Protected methods
		/// <summary>
		/// Fills the identity fields of the info from the parameters. A missing account name,
		/// exchange, site or symbol falls back to empty text or Unknown.
		/// </summary>
		protected void SetupAlgoInfoOnCreation(ExecutionAlgoParameters parms,
			ExecutionAlgoName name, DateTime creationTimeUTC, WebService.Models.OrderCreationSource creationSource,
			string? symbolExchange)
		{
			_algoInfoBase.AlgoName = name;
			_algoInfoBase.CreatedUTC = creationTimeUTC;
			_algoInfoBase.CreationSource = creationSource;
			_algoInfoBase.ApiKeyUniqueId = parms.ApiKeyDTO.UniqueId;
			_algoInfoBase.AccountName = parms.ApiKeyDTO.AccountName ?? "";
			_algoInfoBase.ExchangeName = parms.ApiKeyDTO?.ExchangeName ?? ExchangeName.Unknown;
			_algoInfoBase.Site = parms.ApiKeyDTO?.Site ?? ExchangeSite.Unknown;
			_algoInfoBase.SymbolSW = parms?.SymbolSW ?? "";
			_algoInfoBase.SymbolExchange = symbolExchange ?? "";
		}

		/// <summary>
		/// Lets a timer tick abort when the state changed while a previous tick was still awaiting.
		/// </summary>
		protected void RaiseExceptionIfAlgoIsNotInExpectedState(AlgorithmState expectedState)
		{
			// This could happen if the the previous _timer tick hasn't finished and is still awaiting something
			if (_algoInfoBase.State != expectedState)
			{
				throw new Exception(_algoInfoBase.AlgoName.ToString() + " Algo's timer fired but its state is not '" +
					expectedState.ToString() + "'. Race condition enountered.");
			}
		}

		/// <summary>
		/// Returns the maker share as a fraction, not a percentage: fills of 3 maker and 1 taker
		/// give 0.75. A single fill without maker information makes the result null, and having no
		/// fills also gives null.
		/// </summary>
		private decimal? CalculateMakerPercentage()
		{
			var fills = GetFills();
			decimal? totalMakerFill = 0;
			decimal totalFill = 0;
			decimal? makerPercentage = null;
			if (fills != null)
			{
				foreach (var fill in fills)
				{
					if (fill.IsMaker == null)
					{
						totalMakerFill = null;
						break;
					}
					else if (fill.IsMaker)
					{
						totalMakerFill += fill.FilledQuantity;
					}
					totalFill += fill.FilledQuantity;
				}

				if (totalMakerFill != null && totalFill != 0)
				{
					makerPercentage = totalMakerFill.Value / totalFill;
				}
			}
			return makerPercentage;
		}
		#endregion

		#region Reduce only algo logic

		/// <summary>
		/// For reduce-only algos not yet Completed, this looks for positions in the instrument on
		/// the matching side. No such position stops the algo with ReduceOnlyStop, and more than
		/// one stops it with MultipleOpenPositions. A single position that has reached zero or
		/// crossed it in the algo's direction also stops it.
		/// </summary>
		protected virtual async Task StopReduceOnlyAlgoIfNecessary()
		{
			if (IsReduceOnlyAlgo())
			{
				if (_algoInfoBase.State != AlgorithmState.Completed)
				{
					// Make sure the position's symbol and direction on Exchange is in the same direction as the algo
					var swExchange = _swExchange;
					var positions = swExchange?.GetPositionsInternal()?
						.Where(p => p.SymbolSW == _accountInstrumentAtCreation.SymbolSW && p.PositionSide == GetReduceOnlyPositionSide()).ToList();
					if (positions == null)
						positions = new List<SWPosition>(); // return an empty list rather than a null list

					var relevantPositions = positions;
					if (relevantPositions.Count == 0)
					{
						await AddInfoLogEntryAndNotify("Reduce-only algo is stopping as there is no position in the selected instrument.");
						await Stop(AlgorithmStopReason.ReduceOnlyStop);
						return;
					}
					else if (relevantPositions.Count > 1)
					{
						await Stop(AlgorithmStopReason.MultipleOpenPositions);
						return;
					}


					// Stop the reduce-only algo if the position in the specified symbol and direction is now closed.
					// The user may have closed the position using another algo
					// or by manual intervention on the exchange's website.
					var position = relevantPositions.FirstOrDefault();
					if (position != null && DetermineWhetherReduceOnlyAlgoIsCompleted(position))
					{
						await AddInfoLogEntryAndNotify("Reduce-only algo is stopping as there is no longer a position in the selected instrument.");
						await Stop(AlgorithmStopReason.ReduceOnlyStop);
					}
				}
			}
		}
		/// <summary>
		/// The close sides map to their position side. Buy and Sell map to None, so a ReduceOnly
		/// Buy or Sell algo matches positions whose side is None. The open sides throw.
		/// </summary>
		private PositionSide GetReduceOnlyPositionSide()
		{
			var positionSide = _algoParams.OrderSide switch
			{
				OrderSide.CloseLong => PositionSide.Long,
				OrderSide.CloseShort => PositionSide.Short,
				OrderSide.OpenLong or OrderSide.OpenShort => throw new Exception($"Invalid OrderSide {_algoParams.OrderSide} for reduce-only algo."),
				_ => PositionSide.None, // catches OrderSide.Buy, OrderSide.Sell and OrderSide.Unknown not stated anywhere
			};
			return positionSide;
		}

		private bool IsPositionRelevantToReduceOnlyAlgo(SWPosition p)
		{
			return (p.SymbolSW == _accountInstrumentAtCreation.SymbolSW && p.PositionSide == GetReduceOnlyPositionSide());
		}

		/// <summary>
		/// An algo is reduce-only when the flag is set or when its side closes a position.
		/// </summary>
		private bool IsReduceOnlyAlgo()
		{
			return _algoParams.ReduceOnly || _algoParams.OrderSide == OrderSide.CloseLong || _algoParams.OrderSide == OrderSide.CloseShort;
		}
		#endregion

		#region Other Utility Functions
		private bool ShouldStopDataCaptureAndFeedbackTimer()
		{
			if (_algoInfoBase.State == AlgorithmState.Stopped
			|| _algoInfoBase.State == AlgorithmState.Failed
			|| _algoInfoBase.State == AlgorithmState.NotAllowed
			|| _algoInfoBase.State == AlgorithmState.NotStarted || DetermineWhetherAlgoIsCompleted())
				return true;

			return false;
		}

		/// <summary>
		/// Private streams can be dropped once the algo is completed, or is terminal with no
		/// unfilled orders. An algo still working orders keeps them.
		/// </summary>
		private bool ShouldUnsubscribeFromPrivateData()
		{
			return DetermineWhetherAlgoIsCompleted() || (!_algoInfoBase.HadUnfilledOrders && IsInTerminalState());
		}

		/// <summary>
		/// Stopped counts as terminal here. The data-capture timer also stops on NotStarted, which
		/// is not in this set.
		/// </summary>
		protected static HashSet<AlgorithmState> _terminalStates = new HashSet<AlgorithmState>()
		{
			AlgorithmState.Completed,
			AlgorithmState.Stopped,
			AlgorithmState.Failed,
			AlgorithmState.NotAllowed
		};

		protected virtual bool IsInTerminalState()
		{
			return _terminalStates.Contains(_algoInfoBase.State);
		}

		protected bool IsInCompletedState()
		{
			return _algoInfoBase.State == AlgorithmState.Stopped
			|| _algoInfoBase.State == AlgorithmState.Completed;
		}

		/// <summary>
		/// Completed counts only once no order is unfilled, so late fills still reach the algo.
		/// </summary>
		protected bool DetermineWhetherAlgoIsCompleted()
		{
			return _algoInfoBase.State == AlgorithmState.Completed && !_algoInfoBase.HadUnfilledOrders;
		}

		/// <summary>
		/// A sell reduces a long, so it is done once the position is zero or short. A buy reduces a
		/// short and is done at zero or long.
		/// </summary>
		protected bool DetermineWhetherReduceOnlyAlgoIsCompleted(SWPosition position)
		{
			return ((_algoParams.BuySell == BuySell.Sell && position.QuantityExchange <= 0m)
				|| (_algoParams.BuySell == BuySell.Buy && position.QuantityExchange >= 0m));
		}

		/// <summary>
		/// For SmartTWAP and TimeSlice parameters, prices the slice expected per timer period. For
		/// example, 100 units over 3600 s with a 5000 ms interval give 100 × 5 / 3600 ≈ 0.139,
		/// negated for sells. If the book cannot fill that slice, buys take the best offer, while
		/// sells and buys facing no offers take the best bid. It returns false only without a book
		/// or any top price.
		/// </summary>
		private bool EstimatePeriodicSweepPrice(out decimal sweepPrice)
		{
			sweepPrice = 0;

			if (_orderbookSnapshot != null)
			{
				decimal desired = 0m;

				if (_algoParams is SmartTWAPParams st)
				{
					if ((decimal)st.TotalTimeSpanInSeconds != 0m)
						desired = _algoParams.TotalOrderQuantity * (_dataCaptureAndFeedbackTimerInterval / 1000m) / (decimal)st.TotalTimeSpanInSeconds;
				}

				else if (_algoParams is TimeSliceParams tsp)
				{
					if ((decimal)tsp.TotalTimeSpanInSeconds != 0m)
						desired = _algoParams.TotalOrderQuantity * (_dataCaptureAndFeedbackTimerInterval / 1000m) / (decimal)tsp.TotalTimeSpanInSeconds;
				}

				EstimatedMarketFill? estimatedFill = null;
				if (desired != 0m)
				{
					if (_algoParams.BuySell == BuySell.Sell)
					{
						desired = -1m * Math.Abs(desired);
					}

					estimatedFill = _orderbookSnapshot.EstimateMarketFill(desired);
				}

				if (estimatedFill != null && estimatedFill.AveragePrice != null && estimatedFill.FilledSize == desired)
				{
					sweepPrice = estimatedFill.AveragePrice.Value;
					return true;
				}
				// If the desired quantity could not be estimated we default to the top of the book
				if (_algoParams.BuySell == BuySell.Buy)
				{
					if (_orderbookSnapshot.Offers.FirstOrDefault()?.Price != null)
					{
						sweepPrice = _orderbookSnapshot.Offers.FirstOrDefault()!.Price!.Value;
						return true;
					}
				}

				if (_orderbookSnapshot.Bids.FirstOrDefault()?.Price != null)
				{
					sweepPrice = _orderbookSnapshot.Bids.FirstOrDefault()!.Price!.Value;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The wait is 5 seconds normally. It is 30 seconds after a halt-and-sweep stop or for one
		/// specific exchange name, which matches the 30-second forced update window after sweeping.
		/// </summary>
		private int GetPrivateDataUnsubscribeWaitTimeMilliseconds()
		{
			if (_algoInfoBase.AlgoStopReason != AlgorithmStopReason.HaltAndSweepRemaining
				&& _algoInfoBase.ExchangeName != ExchangeName.Gate)
			{
				return 5000;
			}

			return 30000;   // if sweeping, give 30 seconds of orders updates after sweeping is done - sweeping algos may take longer to complete - particularly on big instruments like Gate.io
		}

		/// <summary>
		/// Counts and logs each placement result. Overload resolution picks the private
		/// SWPlaceOrderFeedback overload because the list elements have that type.
		/// </summary>
		protected async Task ProcessOrderPlacementFeedback(List<SWPlaceOrderFeedback> swPlaceOrderFeedbacks)
		{
			foreach (var tf in swPlaceOrderFeedbacks)
			{
				await ProcessOrderPlacementFeedback(tf);
				await AddLogEntryAndNotify(tf);
			}
		}

		/// <summary>
		/// Dispatches by runtime type, so amend feedback counts its embedded placement result. The
		/// feedback is then logged once.
		/// </summary>
		protected async Task ProcessOrderPlacementFeedback(SWTradeFeedback swTradeFeedback)
		{
			if (swTradeFeedback is SWPlaceOrderFeedback poFb)
			{
				await ProcessOrderPlacementFeedback(poFb);
			}
			if (swTradeFeedback is SWAmendOrderCancelReplaceFeedback cofb)
			{
				await ProcessOrderPlacementFeedback(cofb);
			}
			await AddLogEntryAndNotify(swTradeFeedback);
		}

		/// <summary>
		/// Every result raises the placed total and one outcome counter, and unknown states count
		/// as unknown. A non-empty client id is recorded with its exchange id, the first one
		/// winning on repeats. An exchange id the exchange did not add to its order store goes into
		/// recon.
		/// </summary>
		private async Task ProcessOrderPlacementFeedback(SWPlaceOrderFeedback swPlaceOrderFeedback)
		{
			_algoFeedbackBase.TotalNumberOfOrdersPlaced++;
			switch (swPlaceOrderFeedback.TradeState)
			{
				case TradeState.Successful:
					_algoFeedbackBase.NumberOfSuccessfulOrders++;
					break;
				case TradeState.Failed:
					_algoFeedbackBase.NumberOfFailedOrders++;
					break;
				case TradeState.Unknown:
				default:
					_algoFeedbackBase.NumberOfUnknownOrders++;
					break;
			}

			if (!String.IsNullOrEmpty(swPlaceOrderFeedback.ClientOrderId))
			{
				_uniqueOrderIds.TryAdd(swPlaceOrderFeedback.ClientOrderId, swPlaceOrderFeedback.ExchangeOrderId);
				if (swPlaceOrderFeedback.OrderAddedToSWExchange == false && !string.IsNullOrWhiteSpace(swPlaceOrderFeedback.ExchangeOrderId))
				{
					_exchangeOrderIdsMarkedForRecon.Add(swPlaceOrderFeedback.ExchangeOrderId);
					await AddWarningLogEntryAndNotify("An order's state could not be determined - algo might not place new trades whilst it waits for recon. ExchangeOrderId: " + swPlaceOrderFeedback.ExchangeOrderId);
				}
			}
		}

		private async Task ProcessOrderPlacementFeedback(SWAmendOrderCancelReplaceFeedback swAmendOrderCancelReplaceFeedback)
		{
			if (swAmendOrderCancelReplaceFeedback.PlaceOrderFeedback != null)
			{
				await ProcessOrderPlacementFeedback(swAmendOrderCancelReplaceFeedback.PlaceOrderFeedback);
			}
		}
		#endregion
		#region Algo Specific Validation (Static)
		/// <summary>
		/// Collects every problem instead of stopping at the first: billing, exchange permission,
		/// sleep settings, order side, zero quantity, step-size rounding, fee-related quantity
		/// drift and reduce-only on an opening side. Each item carries its own severity, Error or
		/// Critical for problems and Warning for notices such as rounding.
		/// </summary>
		protected static async Task<List<ValidationFeedback>> DefaultAlgoValidation(
			ExecutionAlgoName algoName,
			ExecutionAlgoParameters prms,
			ExecutionAlgoHelper executionAlgoHelper,
			WebService.Models.OrderCreationSource creationSource,
			AccountInstrumentDTO accountInstrument)
		{
			var feedback = new List<ValidationFeedback>();

			if (!await executionAlgoHelper.GetBillingPolicy().AllowUserToPlaceOrderFrom(prms.ApiKeyDTO.ExchangeName, prms.ApiKeyDTO.Site, creationSource))
			{
				feedback.Add(new ValidationFeedback()
				{
					PropertyName = "BillingPolicy",
					Message = "Algo creation failed: user has not acknowledged billing policy.",
					ValidationFeedbackType = ValidationFeedbackType.Error
				});
			}

			if (!executionAlgoHelper.GetPermissionedExchangesForAlgo(algoName).Contains(accountInstrument.ExchangeName))
			{
				feedback.Add(new()
				{
					PropertyName = "Exchange",
					Message = $"Algo creation failed: {accountInstrument.ExchangeName.ToFriendlyName()} does not yet support {algoName} algos yet.",
					ValidationFeedbackType = ValidationFeedbackType.Critical
				});
			}

			var (computerIsSetToSleep, sleepMessage) = await executionAlgoHelper.ComputerIsSetToSleep();
			if (computerIsSetToSleep)
			{
				feedback.Add(new ValidationFeedback()
				{
					PropertyName = "SleepSettings",
					Message = sleepMessage,
					ValidationFeedbackType = ValidationFeedbackType.Warning
				});
			}

			if (prms.ApiKeyDTO == null)
			{
				feedback.Add(new ValidationFeedback()
				{
					PropertyName = "Account",
					Message = "The account you are trying to use is null. Please ensure that the account is loaded before starting an algo.",
					ValidationFeedbackType = ValidationFeedbackType.Error
				});
			}

			if (prms.OrderSide != OrderSide.Buy
			&& prms.OrderSide != OrderSide.Sell
			&& prms.OrderSide != OrderSide.OpenLong
			&& prms.OrderSide != OrderSide.CloseLong
			&& prms.OrderSide != OrderSide.OpenShort
			&& prms.OrderSide != OrderSide.CloseShort)
			{
				feedback.Add(new ValidationFeedback()
				{
					PropertyName = "OrderSide",
					Message = "Please select either Buy, Sell, OpenLong, CloseLong, OpenShort or CloseShort.",
					ValidationFeedbackType = ValidationFeedbackType.Error
				});
			}

			if (prms.TotalOrderQuantity == 0m)
			{
				feedback.Add(new ValidationFeedback()
				{
					PropertyName = "TotalOrderVolume",
					Message = "TotalOrderVolume cannot be zero",
					ValidationFeedbackType = ValidationFeedbackType.Error
				});
			}

			if (accountInstrument.QuantityStepSize.HasValue)
			{
				// Example: a step of 0.01 and a quantity of 1.234 round down to 1.23, which
				// produces a warning.
				var roundedQuantity = InstrumentHelper.RoundQuantityStepSizeDown(accountInstrument, prms.TotalOrderQuantity);
				if (roundedQuantity != prms.TotalOrderQuantity)
				{
					feedback.Add(new ValidationFeedback()
					{
						PropertyName = "TotalOrderVolume",
						Message = "TotalOrderVolume will be rounded to " + roundedQuantity.ToString() + ".",
						ValidationFeedbackType = ValidationFeedbackType.Warning
					});
				}
			}


			if (accountInstrument.ExecutedQuantityMayDifferFromSubmittedQuantityBuy == true && prms.BuySell == BuySell.Buy)
			{
				feedback.Add(new()
				{
					PropertyName = "TotalOrderVolume",
					Message = "Executed quantity may differ from submitted quantity due to exchange fees or order side requirements.",
					ValidationFeedbackType = ValidationFeedbackType.Warning
				});
			}

			if (accountInstrument.ExecutedQuantityMayDifferFromSubmittedQuantitySell == true && prms.BuySell == BuySell.Sell)
			{
				feedback.Add(new()
				{
					PropertyName = "TotalOrderVolume",
					Message = "Executed quantity may differ from submitted quantity due to exchange fees or order side requirements.",
					ValidationFeedbackType = ValidationFeedbackType.Warning
				});
			}
			if (prms.ReduceOnly)
			{
				if (prms.OrderSide == OrderSide.OpenLong || prms.OrderSide == OrderSide.OpenShort)
				{
					feedback.Add(new ValidationFeedback()
					{
						PropertyName = "ReduceOnly",
						Message = "ReduceOnly cannot be set when opening a position.",
						ValidationFeedbackType = ValidationFeedbackType.Error
					});
				}
			}

			return feedback;
		}

		/// <summary>
		/// Compares absolute sizes, so signed sell quantities behave the same. A clip equal to the
		/// total is an error; a clip below the instrument minimum or the parameter minimum is only
		/// a warning.
		/// </summary>
		protected static List<ValidationFeedback> IndividualClipSizeAlgoValidation(ExecutionAlgoParameters prms, decimal individualClipSize, AccountInstrumentDTO accountInstrument)
		{
			var feedback = new List<ValidationFeedback>();

			if (Math.Abs(individualClipSize) >= Math.Abs(prms.TotalOrderQuantity))
			{
				feedback.Add(new ValidationFeedback()
				{
					PropertyName = "IndividualOrderVolume",
					Message = "IndividualOrderVolume must be less than TotalOrderVolume.",
					ValidationFeedbackType = ValidationFeedbackType.Error
				});
			}

			if (individualClipSize == 0m)
			{
				feedback.Add(new ValidationFeedback()
				{
					PropertyName = "IndividualOrderVolume",
					Message = "IndividualOrderVolume cannot be zero",
					ValidationFeedbackType = ValidationFeedbackType.Error
				});
			}

			if (accountInstrument.MinQuantity != null)
			{
				if (accountInstrument.MinQuantity.Value > Math.Abs(individualClipSize))
				{
					feedback.Add(new ValidationFeedback()
					{
						PropertyName = "IndividualOrderVolume",
						Message = "Clip size is less than minimum order size",
						ValidationFeedbackType = ValidationFeedbackType.Warning
					});
				}
			}

			if (prms.MinValueInDefaultQuantityCurrency > Math.Abs(individualClipSize))
			{
				feedback.Add(new ValidationFeedback()
				{
					PropertyName = "IndividualOrderVolume",
					Message = "Clip size is less than minimum order value",
					ValidationFeedbackType = ValidationFeedbackType.Warning
				});
			}

			return feedback;
		}

		/// <summary>
		/// Builds numberOfClips positive clip sizes meant to add up to the absolute total, then
		/// negates them for sells. getRandom fills clips at the larger of the two minimums until
		/// one more would exceed the total. It spreads what is left with Gaussian draws, then tops
		/// up in step-size units. A result above the total is regenerated.
		/// </summary>
		protected decimal[] GetCorrectlyFormattedClipQuantities(decimal? sizeVariability, int numberOfClips, AccountInstrumentDTO ai)
		{
			Func<decimal?, int, decimal[]> getRandom = (e, n) =>
			{
				var totalOrderTarget = Math.Abs(_algoParams.TotalOrderQuantity);
				var initialBaseOrder = new decimal[n];

				var minimumQuantityFromInstrument = ai.MinQuantity.HasValue ? ai.MinQuantity.Value : 0;
				var minimumQuantityFromParams = _algoParams.MinValueInDefaultQuantityCurrency;
				var adjustedQuantity = Math.Max(minimumQuantityFromInstrument, minimumQuantityFromParams);

				decimal currentOrdersValue = 0;

				for (var index = 0; index < n; index++)
				{
					if (currentOrdersValue + adjustedQuantity > totalOrderTarget)
					{
						// Adding another minimum sized clip would exceed the total order quantity.
						break;
					}
					initialBaseOrder[index] = adjustedQuantity;
					currentOrdersValue += adjustedQuantity;
				}

				var orderListWithSizeVariability = new Random();
				var remainingLeft = totalOrderTarget - initialBaseOrder.Sum(); // Remaining quantity to add back into the base orders

				// Use a gaussian distribution to calculate deviation from starting position
				var mean = remainingLeft / (decimal)n;
				// The Gaussian draws use mean remainder/n and standard deviation mean ×
				// sizeVariability; a null variability gives 0, which gives the mean each time.
				// Each draw is rounded down to the step size. A draw can overshoot the remainder,
				// and the retry loop below catches that.
				for (var index = 0; (remainingLeft > 0 && index < n); index++)
				{
					var v = Math.Abs(InstrumentHelper.RoundQuantityStepSizeDown(ai, orderListWithSizeVariability.NextGaussian(mean, mean * (e ?? 0))));
					initialBaseOrder[index] += v;
					remainingLeft -= v;
				}

				// There may still be quantity left because of rounding down in the call above.
				remainingLeft = totalOrderTarget - initialBaseOrder.Sum();
				var rndFinal = new Random();

				var stepsizeForInstrument = ai.QuantityStepSize.HasValue ? ai.QuantityStepSize.Value : 1.0m;

				// Top-up increments shrink as the remainder shrinks. With 4 clips and a step of
				// 0.01, a remainder above 40 adds 1.00, above 20 adds 0.10, and otherwise 0.01 per
				// pass. The loop ends once the remainder is zero or below.
				var stepPlaceholder1000 = (decimal)n * stepsizeForInstrument * 1000;
				var stepPlaceholder500 = (decimal)n * stepsizeForInstrument * 500;
				var stepPlaceholder100 = stepsizeForInstrument * 100;
				var stepPlaceholder10 = stepsizeForInstrument * 10;

				while (remainingLeft > 0)
				{
					var whichTranche = rndFinal.Next(0, n - 1);
					if (remainingLeft > stepPlaceholder1000)
					{
						initialBaseOrder[whichTranche] += stepPlaceholder100;
						remainingLeft -= stepPlaceholder100;
					}

					else if (remainingLeft > stepPlaceholder500)
					{
						initialBaseOrder[whichTranche] += stepPlaceholder10;
						remainingLeft -= stepPlaceholder10;
					}
					else
					{
						initialBaseOrder[whichTranche] += stepsizeForInstrument;
						remainingLeft -= stepsizeForInstrument;
					}
				}

				return initialBaseOrder;
			};

			var randomClips = getRandom(sizeVariability, numberOfClips);
			var tries = 0;

			var maxTries = 100;

			// The first result within the total ends the loop. On the 100th failed check the
			// method throws instead of regenerating.
			for (tries = 0; tries < maxTries; tries++)
			{
				if (randomClips.Sum() > Math.Abs(_algoParams.TotalOrderQuantity))
				{
					randomClips = getRandom(sizeVariability, numberOfClips);
					if (tries == maxTries - 1)
					{
						throw new Exception("Unable to create algo with the specified parameters. " +
							"This can happen when you are trading individual order quantities close to the minimum quantity for this instrument. " +
							"Please edit the parameters (increase individual order volume) and try again.");
					}
					continue;
				}
				break;
			}

			// Convert the quantities to negative if the Algo States Sell
			if (_algoParams.BuySell == BuySell.Sell)
			{
				randomClips = randomClips.Select(x => -1m * x).ToArray();
			}

			return randomClips;
		}
		#endregion

		#region Computer Sleep Settings
		/// <summary>
		/// Writes to the Algo Log whether the computer settings allow sleep when the algo is started, to assist with support tickets.
		/// </summary>
		private void CheckComputerSleepSettingsAtAlgoStart()
		{
			// Not awaited - we don't want the power check to hold up algo startup.
			Task.Run(async () =>
			{
				// Sets ComputerSettingsAllowSleepWhenAlgoStarted only when the helper reports
				// true; the data-capture tick then repeats a debug line. A failure here goes to
				// the debug log, and a failure while logging it is dropped.
				try
				{
					var (computerIsSetToSleepAndUIWillNotBeAbleToStayOpenIfAlgoIsRunning, computerSleepsAfterNMinutes, currentPowerConfiguration) = await _algosServicePackage.SleepHelper.ComputerIsSetToSleep();
					if (computerIsSetToSleepAndUIWillNotBeAbleToStayOpenIfAlgoIsRunning != null && computerIsSetToSleepAndUIWillNotBeAbleToStayOpenIfAlgoIsRunning.Value == true)
					{
						_algoInfoBase.ComputerSettingsAllowSleepWhenAlgoStarted = true;
						await AddLogEntryAndNotify(_algoInfoBase);
						var msg = $"COMPUTER SETTINGS ALLOW SLEEP AND ALGO WAS STARTED IN SPITE OF THE WARNING NOT TO DO SO.";
						await AddWarningLogEntryAndNotify(msg);
						await _logger.Warn(msg);
					}
				}
				catch (Exception ex)
				{
					try
					{
						await AddDebugLogEntryAndNotify("Caught exception at algo start when trying to determine computer sleep and logging that. " + ex.ToString());
					}
					catch (Exception)
					{
					}
				}
			});
		}
		#endregion

		#region Require a lot of Boilerplate in Sub Classes (But Logic that cannot ONLY be done here)

		#region CRITICAL - these functions cannot be called outside of private(E.g. non-overridable) actions because they need to be called inside those blocks
		/// <summary>
		/// OnOrders and OnFills filter on the source Guid, so an order placed without it would
		/// never be tracked. Both placement paths call this before splitting.
		/// </summary>
		private void AddOrderCreationSourceAndSourceGuid(SWPlaceOrder order)
		{
			order.AddOrderCreationSource(_algoInfoBase.CreationSource); // OSM knows that this is an algo & to look into its source
			order.AddOrderCreationSource(_algoInfoBase.AlgoName);   // OSM knows the specific algo type it can find. Look into sourceguid for instance.
			order.SourceGuid = GetAlgoGuid();
		}
		#endregion

		/// <summary>
		/// Failure path. It sets the Failed state and the end time first, so IsInTerminalState
		/// holds, then halts both timers and logs the info. It raises an app-level error and logs
		/// the sanitised exception. It then drops the public streams and cancels open orders.
		/// Private streams stay until OnOrders sees the terminal state with nothing unfilled.
		/// </summary>
		public async Task HandleExceptionInMainCodePath(Exception ex)
		{
			_algoInfoBase.State = AlgorithmState.Failed;
			_algoInfoBase.EndedUTC = _clock.UTCNow;
			_timer?.Change(Timeout.Infinite, Timeout.Infinite);
			_dataCaptureAndFeedbackTimer?.Change(Timeout.Infinite, Timeout.Infinite);
			// Documenting in the log what state we were in when the exception was caught has good
			// utility for debugging and support tickets.
			await AddLogEntryAndNotify(_algoInfoBase);
			await _algosServicePackage.Funnel.AppFeedback("Exception encountered with " +
				_algoInfoBase.AlgoName.ToString() + " Algo! Check its logs.", LoggerLevel.Error, _algoParams?.ApiKeyDTO?.ExchangeName ?? ExchangeName.Unknown);
			await AddLogEntryAndNotify(ex);
			StopPublicAndOnlineMonitorSubscriptions(ignoreExceptionsWhenUnsubscribing: false);
			await CancelAllOpenOrdersInternal();
		}

		/// <summary>
		/// Looks up the loaded exchange by API key id. Callers pass out _swExchange to refresh the
		/// field, or out _ only to check.
		/// </summary>
		protected void RaiseExceptionIfAccountOrSWExchangeIsNull(out SWExchangeBase swExchange)
		{
			if (!_algosServicePackage.SubWay.TryGetSWExchangeInternal(_algoParams.ApiKeyDTO.UniqueId, out swExchange))
			{
				throw new Exception("The exchange from which this this algo was created is not loaded and the algo cannot continue. Did you unload or reload the account before starting the algo? Did you close your laptop (sleep your PC) whilst an algo was running?");
			}
		}

		/// <summary>
		/// Throws only when the instrument is still present, reports a position mode, and that mode
		/// differs from the one at creation. A missing instrument passes.
		/// </summary>
		protected void RaiseExceptionIfAccountInstrumentIsInDifferentPositionMode(SWExchangeBase swExchange)
		{
			// Check if position mode has changed - this will cause all trades to fail with reject message mentioning position mode
			if (swExchange.TryGetAccountInstrument(_accountInstrumentAtCreation.SymbolSW, out var currentAccountInstrument))
			{
				if (currentAccountInstrument?.PositionMode is MITEVEX.Models.EngineModels.PositionMode currentPositionMode)
				{
					if (currentPositionMode != _accountInstrumentAtCreation.PositionMode)
					{
						throw new Exception($"{_algoInfoBase.AlgoName} Algo: Position mode mismatch detected. " +
							$"Instrument was in '{_accountInstrumentAtCreation.PositionMode}' mode when this algo was created and is now in '{currentAccountInstrument.PositionMode}' mode. " +
							$"This will cause all trades to fail. Please recreate the algo with the new position mode.");
					}
				}
			}
		}

		/// <summary>
		/// Records each status on feedback. Unstable and Offline also add a warning and a
		/// per-endpoint health summary. Failures are logged here and never rethrown to the online
		/// monitor.
		/// </summary>
		protected async Task OnlineMonitor_OnlineStatusChanged(OnlineMonitorEventArgs e)
		{
			try
			{
				_algoFeedbackBase.OnlineStatus = e.Status;
				if (e.Status == OnlineStatus.Online)
				{
					await AddInfoLogEntryAndNotify("The Online Monitor indicates that your internet connection is online and stable again.");
				}
				else if (e.Status == OnlineStatus.Unstable)
				{
					var msg = "The Online Monitor indicates that your internet connection is UNSTABLE. This may have a significant impact on your algo. Please fix your internet.";
					await AddWarningLogEntryAndNotify(msg);
					await LogInternetHealth();
				}
				else if (e.Status == OnlineStatus.Offline)
				{
					var msg = "The Online Monitor indicates that your internet connection is OFFLINE. This will have a significant impact on your algo. Please fix your internet.";
					await AddWarningLogEntryAndNotify(msg);
					await LogInternetHealth();
				}
			}
			catch (Exception ex)
			{
				try
				{
					await AddLogEntryAndNotify(ex);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Lists endpoints worst packet loss first, all in one information entry.
		/// </summary>
		private Task LogInternetHealth()
		{
			// Log internet health
			var msg = "Internet Health Summary. ";
			foreach (var ip in _algosServicePackage.OnlineMonitor.LatestInternetHealth.Values.OrderByDescending((x) => x.PacketLoss))
			{
				msg += "EndPoint: " + ip.EndPoint + " Packet Loss: " +
					ip.PacketLoss.ToString() + "%. ";
			}
			return AddInfoLogEntryAndNotify(msg);
		}

		#region Algo Event Logger - Provides a unified interface enforcing type safety in message to user.
		/// <summary>
		/// Creates the per-algo log file logger once. The path comes from the creation time
		/// (default when unset), the symbol, the algo name and the Guid.
		/// </summary>
		protected void CreateAlgoEventLogger()
		{
			if (_algoEventLogger == null)
			{
				var file = ExecutionAlgoCache.GetIndividualAlgoLogFileNameAndPath(
					_algoInfoBase.CreatedUTC.GetValueOrDefault(),
					GetParamsBase().SymbolSW,
					_algoInfoBase.AlgoName,
					GetAlgoGuid());

				_algoEventLogger = new AlgoEventLogger(
					file,
					GetAlgoGuid().ToString(),
					_algosServicePackage.Logger, _algosServicePackage.BufferManager);
			}
		}

		/// <summary>
		/// Without a logger the entry is not written and the engine logger warns once. Callers
		/// still enqueue the entry for subscribers.
		/// </summary>
		private async Task LogItemIfLoggerIsCreated(AlgoLogEntryDTO logEntry)
		{
			if (_algoEventLogger == null)
			{
				await _logger.LogWarningMessageOnce("Attempt to add to Algo Event Log before the algo has been created. Not logging entry of type " + logEntry.AlgoEventType.ToString());
				return;
			}

			await _algoEventLogger.LogItem(logEntry, EngineUtils.GetLoggerLevel(logEntry.AlgoEventType));
		}

		protected async Task AddDebugLogEntryAndNotify(string debugMessage)
		{
			var info = AlgoEventType.Debug;
			var ale = new AlgoLogEntryDTO(_clock.UTCNow, info, debugMessage, GetAlgoGuid().ToString());
			await LogItemIfLoggerIsCreated(ale);
			await _logNotificationBuffer!.Enqueue(ale);
		}

		protected async Task AddInfoLogEntryAndNotify(string infoMessage)
		{
			var info = AlgoEventType.Information;
			var ale = new AlgoLogEntryDTO(_clock.UTCNow, info, infoMessage, GetAlgoGuid().ToString());
			await LogItemIfLoggerIsCreated(ale);
			await _logNotificationBuffer!.Enqueue(ale);
		}

		/// <summary>
		/// With onceOnly, the text is remembered before the suffix is added, so later identical
		/// calls return silently.
		/// </summary>
		protected async Task AddWarningLogEntryAndNotify(string warningMessage, bool onceOnly = false)
		{
			if (onceOnly)
			{
				if (_onceOnlyWarningMessages.Contains(warningMessage))
				{
					return;
				}
				else
				{
					_onceOnlyWarningMessages.Add(warningMessage);

					warningMessage += (" This message will be logged once only.");
				}
			}
			var info = AlgoEventType.Warning;
			var ale = new AlgoLogEntryDTO(_clock.UTCNow, info, warningMessage, GetAlgoGuid().ToString());

			await LogItemIfLoggerIsCreated(ale);
			await _logNotificationBuffer!.Enqueue(ale);
		}

		protected async Task AddLogEntryAndNotify(Exception ex)
		{
			var info = AlgoEventType.Exception;
			string msg = BuildSanitizedExceptionMessage(ex);

			var ale = new AlgoLogEntryDTO(_clock.UTCNow, info, msg, GetAlgoGuid().ToString());
			await LogItemIfLoggerIsCreated(ale);
			await _logNotificationBuffer!.Enqueue(ale);
		}

		/// <summary>
		/// Joins the non-empty messages of up to five exceptions down the inner chain, prefixed by
		/// the outer exception's type name. An Exception "A" wrapping an InvalidOperationException
		/// "B" gives "[Exception] A -&gt; B". Stack traces are left out.
		/// </summary>
		private string BuildSanitizedExceptionMessage(Exception ex)
		{
			// Collect messages from exception chain (no stack trace)
			var messagesChain = new List<string>();
			var current = ex;
			int depth = 0;
			const int maxDepth = 5; // prevent extremely long chains

			while (current != null && depth < maxDepth)
			{
				if (!string.IsNullOrWhiteSpace(current.Message))
				{
					messagesChain.Add(current.Message);
				}

				current = current.InnerException;
				depth++;
			}

			// Prefix with exception type name only (no namespace, no stack)
			var typePrefix = $"[{ex.GetType().Name}]";

			if (messagesChain.Any())
			{
				return $"{typePrefix} " + string.Join(" -> ", messagesChain);
			}

			return $"{typePrefix} An error occurred during algorithm execution.";
		}

		/// <summary>
		/// Stores the reason and returns early when the info has not changed. Only manual, sleep,
		/// engine and multiple-position stops get text. Any other reason returns without logging
		/// and leaves IsDirty set, so the later info entry in Stop still goes out.
		/// </summary>
		protected async Task AddLogEntryAndNotify(AlgorithmStopReason stopReason)
		{
			_algoInfoBase.AlgoStopReason = stopReason;
			if (!_algoInfoBase.IsDirty) { return; }

			var stopReasonText = "";
			switch (stopReason)
			{
				case AlgorithmStopReason.StoppedByManual:
					stopReasonText = "The algo was stopped Manually.";
					break;
				case AlgorithmStopReason.PCWentToSleep:
					stopReasonText = "The algo was stopped because the PC went to sleep.";
					break;
				case AlgorithmStopReason.StoppedByEngine:
					stopReasonText = "The algo was stopped as a safety precaution because Ixnoren was unable to reconcile an order this algo placed with the exchange. Ixnoren tried to reconcile it multiple times. The algo risks overtrading when it cannot track & reconcile its orders. This problem most often arises due to poor internet connectivity.";
					break;
				case AlgorithmStopReason.MultipleOpenPositions:
					stopReasonText = "The algo was stopped as a safety precaution because Ixnoren detected multiple open positions in the selected instrument when running a reduce only algo. This is not an expected situation. Please send logs to the development team to determine what may have happened.";
					break;
				default:
					return;
			}
			var infoDTO = _algoInfoBase.GetDTO();
			var info = AlgoEventType.Information;
			var ale = new AlgoLogEntryDTO(_clock.UTCNow, info, stopReasonText, GetAlgoGuid().ToString());
			_algoInfoBase.IsDirty = false;
			await LogItemIfLoggerIsCreated(ale);
			await _logNotificationBuffer!.Enqueue(ale);
			await _infoNotificationBuffer!.Enqueue(infoDTO);


		}
		/// <summary>
		/// Logs the whole info DTO, serialised, as the message, then publishes it. Nothing happens
		/// when the info is unchanged.
		/// </summary>
		protected async Task AddLogEntryAndNotify(InternalAlgoInfo info)
		{
			if (!info.IsDirty) { return; }
			var infoDTO = info.GetDTO();
			var ale = new AlgoLogEntryDTO(_clock.UTCNow, AlgoEventType.Information,
				SWSerializer.Serialize(infoDTO, null), GetAlgoGuid().ToString());
			info.IsDirty = false;
			await LogItemIfLoggerIsCreated(ale);
			await _logNotificationBuffer!.Enqueue(ale);
			await _infoNotificationBuffer!.Enqueue(infoDTO);
		}

		// If an algo experiences lots of events in quick succession - it may not be desirable to write it to log every time - however
		// notification is always of small significance
		protected async Task AddLogEntryAndNotify(InternalExecutionAlgoFeedback feedback, bool writeToLogs = true, bool addSnapshot = false)
		{
			// Unchanged feedback is skipped entirely. The DTO is taken once, so the log entry, the
			// snapshot and the notification carry identical values. IsDirty is cleared before the
			// enqueue.
			if (!feedback.IsDirty) { return; }
			var snapshot = feedback.GetDTO();

			if (writeToLogs)
			{
				var info = AlgoEventType.Feedback;
				var ale = new AlgoLogEntryDTO(_clock.UTCNow, info,
					SWSerializer.Serialize(snapshot, null), GetAlgoGuid().ToString());

				await LogItemIfLoggerIsCreated(ale);
				await _logNotificationBuffer!.Enqueue(ale);
			}

			if (addSnapshot)
			{
				_feedbackSnapshots.Add(snapshot);
			}

			feedback.IsDirty = false;
			await _feedbackNotificationBuffer!.Enqueue(snapshot);
		}

		/// <summary>
		/// Each trade feedback goes to the log and, as a one-item list, to the placement feedback
		/// channel.
		/// </summary>
		protected async Task AddLogEntryAndNotify(SWTradeFeedback tradeFeedback)
		{
			var info = AlgoEventType.TradeNotification;
			var ale = new AlgoLogEntryDTO(_clock.UTCNow, info,
				tradeFeedback.DisplayString, GetAlgoGuid().ToString());

			await LogItemIfLoggerIsCreated(ale);
			await _logNotificationBuffer!.Enqueue(ale);
			await NotifyOrderPlacementFeedback(new List<SWTradeFeedback>() { tradeFeedback });
		}

		protected async Task NotifyOrdersChanged(List<SWOrderDTO> orders)
		{
			// We don't need to log all orders but this notification can buffer
			// them for our UI to consume
			var feedback = new AlgoOrders()
			{
				AlgoGuid = GetAlgoGuid(),
				DateTimeUTC = _clock.UTCNow,
				Orders = orders
			};
			await _orderDeltaNotificationBuffer!.Enqueue(feedback);
		}

		protected async Task NotifyOrderPlacementFeedback(List<SWTradeFeedback> tf)
		{
			var feedback = new AlgoOrderPlacementFeedback()
			{
				AlgoGuid = GetAlgoGuid(),
				DateTimeUTC = _clock.UTCNow,
				TradeFeedback = tf
			};
			await _orderPlacementFeedbackNotificationBuffer!.Enqueue(feedback);
		}
		protected void DisposeAlgoEventLogger()
		{
			_algoEventLogger?.Dispose();
		}

		// Give algos the option to override the sending of logs
		public virtual async Task<SendAlgoLogsFeedback> SendAlgoLogs(string userExplanation = null)
		{
			// Needs a signed-in user and the algo's cache and log files. It copies the files into
			// a temporary folder, zips them and emails the zip. It then records the send time in
			// engine settings and on the info, and queues the algo for persistence. A file that
			// fails to copy is logged and left out, and the zip and temporary folder are removed
			// whatever happens.
			var user = _algosServicePackage.CredentialsManager.SignedInUser;
			if (user == null)
			{
				return new SendAlgoLogsFeedback("Could not find signed in user");
			}
			if (!_executionAlgoHelper.GetAlgoCacheAndLogFilePath(GetAlgoGuid(), out var filesToCompress))
			{
				return new SendAlgoLogsFeedback("Could not find algo cache file.");
			}

			var algoParams = GetParamsBase();
			var algoInfo = GetAlgoInfo();
			var subject = LogSubmissionContract.LegacySubjectPrefix(LogSubmissionType.AlgoLog);

			var extraText = $"{algoInfo.AlgoName}";
			extraText += (Environment.NewLine + $"Exchange: {algoParams.ApiKeyDTO.ExchangeName}");

			var symbolSW = algoParams.SymbolSW;
			if (string.IsNullOrWhiteSpace(symbolSW))
			{
				symbolSW = algoInfo.SymbolSW;
			}
			extraText += (Environment.NewLine + "SymbolSW: " + symbolSW);
			extraText += (Environment.NewLine + "SymbolExchange: " + algoInfo.SymbolExchange);
			if (!string.IsNullOrWhiteSpace(userExplanation))
			{
				extraText += Environment.NewLine;
				extraText += (Environment.NewLine + "User Explanation:" + Environment.NewLine + userExplanation);
			}

			// The zip sits beside the cache folder, at its path plus .zip, while the temporary
			// copy folder sits inside it.
			var zipFilePath = FilePathService.GetExecutionAlgoCacheFolder() + ".zip";
			var newFolder = Path.Combine(FilePathService.GetExecutionAlgoCacheFolder(), "TempCompression");
			try
			{
				// Create a new temporary folder
				Directory.CreateDirectory(newFolder);

				var filesCopied = new List<string>();
				foreach (var file in filesToCompress)
				{
					try
					{
						// Copy each file to the temporary folder
						var destFile = Path.Combine(newFolder, Path.GetFileName(file));
						File.Copy(file, destFile, true);
						filesCopied.Add(destFile);
					}
					catch (Exception ex)
					{
						await _logger.Error(ex, "SendAlgoLogs");
					}
				}

				CompressionUtilities.CompressToZipFile(zipFilePath, filesCopied);

				await _algosServicePackage.EmailService.SendLogs(user.Email, LogSubmissionType.AlgoLog, subject, extraText, true, zipFilePath);
				var engineSettingsDTo = _algosServicePackage.EngineSettingsService.GetEngineSettingsClone();
				engineSettingsDTo.LogsLastSent = SWDateTime.UTCNow;
				_algosServicePackage.EngineSettingsService.UpdateTo(engineSettingsDTo);

				_algoInfoBase.LogsSent = SWDateTime.UTCNow;
				_executionAlgoManager.AddAlgoToTemporaryHistoricalAlgosForPersistence(this);

				return new SendAlgoLogsFeedback(GetAlgoGuid(), GetAlgoInfo());
			}
			catch (Exception ex)
			{
				await _logger.Error(ex, "SendAlgoLogs");
				return new SendAlgoLogsFeedback(ex.Message);
			}
			finally
			{
				if (File.Exists(zipFilePath))
				{
					File.Delete(zipFilePath);
				}
				if (Directory.Exists(newFolder))
				{
					Directory.Delete(newFolder, true);
				}
			}
		}

		#endregion

		#endregion

		#region IDisposable
		/// <summary>
		/// _disposed is set first so callbacks already queued return early. The timers are disposed
		/// and nulled and the event logger is disposed. All streams are dropped in the background,
		/// with order book and trade unsubscribe errors ignored, and the trade queue is cleared.
		/// The buffers are then disposed and the algo removed from the manager on the thread pool.
		/// </summary>
		public virtual void Dispose()
		{
			_disposed = true;

			// It is possible we dispose it before it has been Executed - so the callback is executed 
			// 'While' we are still disposing the algo (function called from the timer).
			_timer?.Dispose();
			_timer = null;
			_dataCaptureAndFeedbackTimer?.Dispose();
			_dataCaptureAndFeedbackTimer = null;
			_algoEventLogger?.Dispose();

			// Tell the exchange we no longer need these updates
			UnsubscribeFromPrivateDataIntheBackground(0);   // Positions, Fills & Orders
			StopPublicAndOnlineMonitorSubscriptions(ignoreExceptionsWhenUnsubscribing: true);

			_tradeQueueForFirstTwoMinutes.Clear();

			Task.Run(async () =>
			{
				try
				{
					_algosServicePackage.BufferManager.DisposeOfBuffer(_logNotificationBuffer!);
					_algosServicePackage.BufferManager.DisposeOfBuffer(_infoNotificationBuffer!);
					_algosServicePackage.BufferManager.DisposeOfBuffer(_feedbackNotificationBuffer!);
					_algosServicePackage.BufferManager.DisposeOfBuffer(_orderDeltaNotificationBuffer!);
					_algosServicePackage.BufferManager.DisposeOfBuffer(_orderPlacementFeedbackNotificationBuffer!);
					await _executionAlgoManager.RemoveAlgo(this);
				}
				catch (Exception ex)
				{
					try
					{
						await _logger.Error(ex, "Dispose");
					}
					catch (Exception)
					{
					}
				}
			});
		}
		#endregion
	}
}
