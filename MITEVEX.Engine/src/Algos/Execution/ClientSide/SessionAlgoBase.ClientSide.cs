/*
 * Wraps an execution algo whose logic runs on a server: the client keeps a local copy of the
 * algo's info, params and feedback, drives the server through HTTP calls, and updates that copy
 * from socket channel messages. Create connects the socket, fits the order quantity to the
 * instrument, asks the server for a guid, and then registers the algo with the manager and with
 * the socket pipeline under that guid. Start and Stop go through the same requestor and check the
 * local state first. Incoming feedback, info, logs and order messages replace the latest server
 * copy and are queued to the notification buffers, and the getters prefer that copy over the
 * locally built one. Persistence writes the preferred copies and restores them without resuming
 * the algo. Each derived class only fixes the algo name, its parameter and feedback types, and its
 * initial feedback object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using MITEVEX.Engine.Exchanges.ClientSide;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;

namespace MITEVEX.Engine.Algos.Execution.ClientSide;

/// <summary>
/// Client-side handle for an execution algo that runs on the server. HTTP calls drive creation,
/// start, stop and log upload. Socket channel messages arrive through the pipeline methods and are
/// forwarded to the local notification buffers. The state moves from Created to Ready to
/// Running, and then to Finished or Shelved.
/// </summary>
public class ClientSideAlgo<TParams, TFeedback, TExpectations> : SessionAlgoBase<TParams, TFeedback, TExpectations>, IClientSideAlgoPipeline<ExecutionAlgoFeedbackDTO>
    where TParams : ExecutionAlgoParameters
    where TFeedback : ExecutionAlgoFeedbackDTO
    where TExpectations : AlgoExpectations
{
    /// <summary>
    /// Socket used to connect, to subscribe to channels and to register this object as the
    /// pipeline. Messages for the algo reach the explicit interface methods below only after Create
    /// registers it under the server guid.
    /// </summary>
    private protected readonly IClientSideAlgoBosSocket _clientSideAlgoSocket;
    /// <summary>
    /// Requestor for the create, start, stop and log-upload calls. Start and Stop change the local
    /// state only according to the boolean it returns.
    /// </summary>
    protected readonly NewDelhiHttpRequestor _newDelhiHttpRequestor;

    /// <summary>
    /// Constructor for a new algo. The name is stored on the info object here so that
    /// SetupAlgoInfoOnCreation in Create receives it. Derived constructors build their own feedback
    /// object after this runs.
    /// </summary>
    internal ClientSideAlgo(ILogger logger, IClock clock,
        ExecutionAlgoName name,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, algosServicePackage, executionAlgoManager, executionAlgoHelper)
    {
        _algoInfoBase.AlgoName = name;
        _clientSideAlgoSocket = clientSideAlgoBosSocket;
        _newDelhiHttpRequestor = newDelhiHttpRequestor;
    }

    /// <summary>
    /// Constructor for a restored algo: the serialised text goes to the base constructor. The name
    /// is assigned after the base constructor returns, so the name given here wins over any name
    /// set during base construction.
    /// </summary>
    internal ClientSideAlgo(ILogger logger, IClock clock, string serialisedAlgo,
        ExecutionAlgoName name,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, serialisedAlgo, algosServicePackage, executionAlgoManager, executionAlgoHelper)
    {
        // Assigned again after the base constructor so the concrete class's name overrides any
        // name set during restore.
        _algoInfoBase.AlgoName = name;
        _clientSideAlgoSocket = clientSideAlgoBosSocket;
        _newDelhiHttpRequestor = newDelhiHttpRequestor;
    }

    public override async Task<AlgoCreationFeedback> Create(ExecutionAlgoParameters prms, MITEVEX.WebService.Models.OrderCreationSource creationSource)
    {
        try
        {
            // The socket is connected before anything else, so pipeline registration and channel
            // subscription later in the algo's life have a connection. A connect failure lands in
            // the outer catch.
            await _clientSideAlgoSocket.Connect();

            try
            {
                // A failed instrument lookup returns error feedback at once, without the outer
                // catch's exception handlers and before any state or params are set.
                _accountInstrumentAtCreation = _executionAlgoHelper.GetAccountInstrument(prms.ApiKeyDTO.UniqueId, prms.SymbolSW);
            }
            catch (Exception e)
            {
                return new AlgoCreationFeedback(e);
            }

            // Setup runs before the state check, so the check sees the state as it stands after
            // setup; only Created lets creation go on.
            SetupAlgoInfoOnCreation(prms, _algoInfoBase.AlgoName, _clock.UTCNow, creationSource, _accountInstrumentAtCreation.SymbolExchange);

            if (_algoInfoBase.State != AlgorithmState.Created)
            {
                var warning = "Cannot create " + _algoInfoBase.AlgoName + " Algo more than once.";
                await AddWarningLogEntryAndNotify(warning);
                return new AlgoCreationFeedback(new Exception(warning));
            }

            // The cast throws InvalidCastException when prms is not of this algo's parameter type,
            // for example POV parameters passed to ClientSideIceberg, and the outer catch turns
            // that into error feedback. For a reference type the cast yields the same object, so
            // edits to _algoParams below also change prms.
            _algoParams = (TParams)prms;
            CreateAlgoEventLogger();

            // With no step size on the instrument, the quantity is sent as given.
            if (_accountInstrumentAtCreation.QuantityStepSize != null)
            {
                // Buys go through the round-down helper and sells through the round-up helper. The
                // result is written into the shared params object, so the CreateAlgo call below
                // sends the adjusted quantity to the server.
                if (_algoParams.BuySell == BuySell.Buy)
                {
                    _algoParams.TotalOrderQuantity = InstrumentHelper.RoundQuantityStepSizeDown(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity);
                }
                else
                {
                    _algoParams.TotalOrderQuantity = InstrumentHelper.RoundQuantityStepSizeUp(_accountInstrumentAtCreation, _algoParams.TotalOrderQuantity);
                }
            }

            await SetUserCurrencyTotalOrderAmountAtCreation();

            // Ready is set before the server call because Start accepts only Ready. If the call or
            // the guid parse below throws, the state stays Ready and the outer catch returns error
            // feedback.
            _algoInfoBase.State = AlgorithmState.Ready;

            var creationFeedback = await _newDelhiHttpRequestor.CreateAlgo(prms, _algoInfoBase.AlgoName);
            // The Guid constructor throws FormatException on a string it cannot parse, which sends
            // control to the outer catch.
            var algoGuid = new Guid(creationFeedback.Guid);

            _algoInfoBase.AlgoGuid = algoGuid;
            // The derived constructors built the feedback object before any server guid existed,
            // so it is given the server guid here.
            _algoFeedbackBase.AlgoGuid = algoGuid;

            await _executionAlgoManager.AddAlgo(this);
            // The pipeline key is the guid string. SubscribeToAPIChannels uses the same string, so
            // channel messages for this algo are routed back to this object.
            _clientSideAlgoSocket.RegisterPipeline(algoGuid.ToString(), this);

            await AddLogEntryAndNotify(_algoInfoBase);
            await AddLogEntryAndNotify(_algoFeedbackBase, true, false);

            return creationFeedback;
        }
        catch (Exception ex)
        {
            // On any failure the two handlers run in this order, then the exception travels back
            // inside the creation feedback instead of being thrown.
            await HandleExceptionInMainCodePath(ex);
            await AlgoSpecificExceptionHandling(ex);
            return new AlgoCreationFeedback(ex);
        }
    }

    public override async Task Start()
    {
        try
        {
            // Start works only from Ready. Any other state logs a warning and returns with nothing
            // changed.
            var req = AlgorithmState.Ready;
            if (_algoInfoBase.State != req)
            {
                await AddWarningLogEntryAndNotify(_algoInfoBase.AlgoName + " Algo was not in a '" + req + "' state - can only start an algo when its state is '" + req + "'.");
                return;
            }

            // The online-monitor handler is attached before the server call. Stop removes it
            // through StopPublicAndOnlineMonitorSubscriptions.
            _algosServicePackage.OnlineMonitor.SubscribeToOnlineStatusChanged(SWSubscribeType.Subscribe, OnlineMonitor_OnlineStatusChanged);

            // Seeds the feedback with the last known status so it has a value before the first
            // status-change event arrives.
            _algoFeedbackBase.OnlineStatus = _algosServicePackage.OnlineMonitor.StatusAtLastCheck;

            // Throws into the catch below when the account or exchange is missing, and otherwise
            // fills _swExchange.
            RaiseExceptionIfAccountOrSWExchangeIsNull(out _swExchange);

            // The server's answer sets the state: true gives Running with a start time, false
            // gives Shelved with a warning.
            if (await _newDelhiHttpRequestor.StartAlgo(GetAlgoGuid()))
            {
                _algoInfoBase.State = AlgorithmState.Running;
                _algoInfoBase.StartedUTC = _clock.UTCNow;
            }
            else
            {
                _algoInfoBase.State = AlgorithmState.Shelved;
                await AddWarningLogEntryAndNotify("Could not start algo on server side");
            }

            // Channels are subscribed whether the algo ended up Running or Shelved.
            await SubscribeToAPIChannels(SWSubscribeType.Subscribe);

            await AddLogEntryAndNotify(_algoInfoBase);
        }
        catch (Exception ex)
        {
            await HandleExceptionInMainCodePath(ex);
            await AlgoSpecificExceptionHandling(ex);
        }
    }

    public override async Task Stop(AlgorithmStopReason stopReason)
    {
        try
        {
            // Stop works only from Running, so a Shelved, Finished or restored algo is refused
            // with a warning.
            var req = AlgorithmState.Running;
            if (_algoInfoBase.State != req)
            {
                await AddWarningLogEntryAndNotify(_algoInfoBase.AlgoName + " Algo was not in a '" + req + "' state - can only stop an algo when its state is '" + req + "'.");
                return;
            }

            // Only a true answer moves the algo to Finished, records the end time and logs the
            // stop reason. A false answer leaves it Running, so Stop can be called again.
            if (await _newDelhiHttpRequestor.StopAlgo(GetAlgoGuid()))
            {
                _algoInfoBase.State = AlgorithmState.Finished;
                _algoInfoBase.EndedUTC = _clock.UTCNow;
                await AddLogEntryAndNotify(stopReason);
            }
            else
            {
                await AddWarningLogEntryAndNotify("Could not stop algo on server side");
            }

            await AddLogEntryAndNotify(_algoInfoBase);

            // Open orders are cancelled and subscriptions stopped whatever the server answered.
            await CancelAllOpenOrdersInternal();

            // With false, an exception raised while unsubscribing propagates into the catch below.
            StopPublicAndOnlineMonitorSubscriptions(ignoreExceptionsWhenUnsubscribing: false);
        }
        catch (Exception ex)
        {
            await HandleExceptionInMainCodePath(ex);
            await AlgoSpecificExceptionHandling(ex);
        }
    }

    public override async Task<SendAlgoLogsFeedback> SendAlgoLogs(string userExplanation = null)
    {
        try
        {
            // A null explanation is sent as an empty string.
            return await _newDelhiHttpRequestor.SendAlgoLogs(GetAlgoGuid(), userExplanation ?? "");
        }
        catch (Exception ex)
        {
            await HandleExceptionInMainCodePath(ex);
            await AlgoSpecificExceptionHandling(ex);
            // Failures come back as feedback carrying the exception message, so callers never see
            // an exception from this method.
            return new SendAlgoLogsFeedback(ex.Message);
        }
    }

    /// <summary>
    /// Subscribes or unsubscribes the five algo channels for this guid, one after another, and
    /// records the result in _subscribed.
    /// </summary>
    private async Task SubscribeToAPIChannels(SWSubscribeType subscribe)
    {
        if (subscribe == SWSubscribeType.Unsubscribe)
        {
            // Unsubscribing waits 5 s (5 * 1000 ms) first. HandleAlgoInfo awaits this method, so
            // that handler returns only after the delay and the five unsubscribe calls.
            await Task.Delay(5 * 1000);
        }

        var guid = GetAlgoGuid().ToString();
        await _clientSideAlgoSocket.SubscribeToChannel(subscribe, guid, SWChannel.OnAlgoFeedback);
        await _clientSideAlgoSocket.SubscribeToChannel(subscribe, guid, SWChannel.OnAlgoOrderbook);
        await _clientSideAlgoSocket.SubscribeToChannel(subscribe, guid, SWChannel.OnAlgoOrderbookDelta);
        await _clientSideAlgoSocket.SubscribeToChannel(subscribe, guid, SWChannel.OnAlgoLogs);
        await _clientSideAlgoSocket.SubscribeToChannel(subscribe, guid, SWChannel.OnAlgoInfo);

        // The flag changes only after all five calls finish. If one throws, it keeps its previous
        // value.
        _subscribed = subscribe == SWSubscribeType.Subscribe;
    }

    // feedback path

    async Task IClientSideAlgoPipeline<ExecutionAlgoFeedbackDTO>.HandleAlgoFeedback(ExecutionAlgoFeedbackDTO af)
    {
        // The latest feedback replaces the previous one, while the snapshot list keeps every
        // message in arrival order. Those snapshots are persisted later.
        _feedbackDTO = af;
        _feedbackSnapshots.Add(af);

        await _feedbackNotificationBuffer.Enqueue(af);
    }

    async Task IClientSideAlgoPipeline<ExecutionAlgoFeedbackDTO>.HandleAlgoInfo(AlgoInfoDTO info)
    {
        // Stored before the terminal check because IsInTerminalState reads _infoDTO.
        _infoDTO = info;

        await _infoNotificationBuffer.Enqueue(info);

        // Unsubscribes only once: afterwards _subscribed is false, so later terminal info messages
        // skip this step.
        if (IsInTerminalState() && _subscribed)
        {
            await SubscribeToAPIChannels(SWSubscribeType.Unsubscribe);
        }
    }

    async Task IClientSideAlgoPipeline<ExecutionAlgoFeedbackDTO>.HandleAlgoLogs(AlgoLogEntryDTO logs)
    {
        await _logNotificationBuffer.Enqueue(logs);
    }

    async Task IClientSideAlgoPipeline<ExecutionAlgoFeedbackDTO>.HandleAlgoOrderPlacementFeedback(AlgoOrderPlacementFeedback bopf)
    {
        // Trade feedback items are processed one at a time in list order, each awaited before the
        // next.
        foreach (var f in bopf.TradeFeedback)
        {
            await ProcessOrderPlacementFeedback(f);
        }
    }

    async Task IClientSideAlgoPipeline<ExecutionAlgoFeedbackDTO>.HandleAlgoOrders(AlgoOrders bo)
    {
        foreach (var item in bo.Orders)
        {
            // Orders are keyed by ClientOrderId, so a later message overwrites an earlier one. For
            // example, two updates for id A followed by one for id B leave two entries: the last A
            // and the B.
            _orders[item.ClientOrderId] = item;
        }

        // The whole batch is queued once the map already reflects it.
        await _orderDeltaNotificationBuffer.Enqueue(bo);
    }

    // base overrides

    public override ExecutionAlgoFeedbackDTO GetFeedbackBase()
    {
        // Once any server feedback has arrived, the locally built feedback is no longer returned.
        if (_feedbackDTO != null)
        {
            return _feedbackDTO;
        }

        return base.GetFeedbackBase();
    }

    /// <summary>
    /// The server's feedback when it is of the algo's own kind, else the feedback built here.
    /// </summary>
    public override TFeedback GetFeedback()
    {
        // When the server copy is not the algo's own feedback type, the as-cast yields null and
        // the local feedback is used. For example, ClientSideIceberg receiving a plain
        // ExecutionAlgoFeedbackDTO returns its locally built Iceberg feedback.
        return GetFeedbackBase() as TFeedback ?? (TFeedback)base.GetFeedbackBase();
    }

    public override AlgoInfoDTO GetAlgoInfo()
    {
        // Same preference as feedback: the latest server info, if any, else the local info.
        if (_infoDTO != null)
        {
            return _infoDTO;
        }

        return base.GetAlgoInfo();
    }

    public override string GetSerialisedAlgoToPersist()
    {
        // Persists the server copies when present. A restored algo writes back its cached logs
        // rather than the current recent logs, so logs survive a second save.
        return MITEVEX.Core.Utilities.SWSerializer.Serialize(new PersistedAlgo<TParams, TFeedback, TExpectations>
        {
            AlgoInfo = GetAlgoInfo(),
            AlgoParams = GetParams(),
            AlgoFeedback = GetFeedback(),
            AccountInstrumentAtCreation = _accountInstrumentAtCreation,
            RecentAlgoLogs = _wasLoadedFromCache ? _cachedLogs : GetRecentAlgoLogs(),
            AlgoExpectationsBase = GetAlgoExpectations(),
            AlgoFeedbackSnapshots = GetFeedbackSnapshots()
        });
    }

    protected override void ConstructAlgoFromSerialisedFileContents(string serialisedAlgo)
    {
        // A null result or missing AlgoInfo throws here, outside the try, so no warning is logged
        // for that case.
        var persisted = MITEVEX.Core.Utilities.SWSerializer.Deserialize<PersistedAlgo<TParams, TFeedback, TExpectations>>(serialisedAlgo);

        if (persisted == null || persisted.AlgoInfo == null)
        {
            throw new Exception("Failed to deserialize " + GetType().Name + " algo.");
        }

        try
        {
            // The info object is rebuilt with the persisted guid, so GetAlgoGuid matches the saved
            // algo.
            _algoInfoBase = new Models.InternalAlgoInfo(_clock, persisted.AlgoInfo.AlgoGuid, persisted.AlgoInfo);

            // A restored algo is never treated as running. Start requires Ready and Stop
            // requires Running, so this state cannot be started or stopped, and no channels are
            // subscribed on this path.
            if (_algoInfoBase.State == AlgorithmState.Running)
            {
                _algoInfoBase.State = AlgorithmState.Shutdown_Invalid_State_After_Restart;
            }

            _algoParams = persisted.AlgoParams;
            _algoFeedbackBase = new Models.InternalExecutionAlgoFeedback(_clock, persisted.AlgoFeedback);
            _algoExpectations = persisted.AlgoExpectationsBase;
            _accountInstrumentAtCreation = persisted.AccountInstrumentAtCreation;
            _cachedLogs = persisted.RecentAlgoLogs;
            // Snapshots are appended to whatever the list already holds. A null persisted list
            // makes AddRange throw ArgumentNullException, which is logged below and rethrown.
            _feedbackSnapshots.AddRange(persisted.AlgoFeedbackSnapshots);
            _uniqueOrderIds = persisted.AlgoInfo.UniqueOrderIds;
            // Makes GetSerialisedAlgoToPersist reuse _cachedLogs.
            _wasLoadedFromCache = true;
        }
        catch (Exception)
        {
            _logger.Warn("Failed to construct " + GetType().Name + " algo from serialised file contents.");
            throw;
        }
    }

    /// <summary>
    /// Reads the server info, so it depends on _infoDTO being set. HandleAlgoInfo calls it only
    /// after assigning that field.
    /// </summary>
    protected virtual bool IsInTerminalState()
    {
        return _terminalStates.Contains(_infoDTO.State);
    }

    /// <summary>
    /// A fixed 5000 ms interval, whether or not firstRequest is set.
    /// </summary>
    protected override long GetNextTimerMillisecondInterval(bool firstRequest = false)
    {
        return 5000;
    }

    /// <summary>
    /// Latest feedback and info pushed by the server. Both stay null until the first message of
    /// each kind, and the getters fall back to local objects while they are null.
    /// </summary>
    protected ExecutionAlgoFeedbackDTO _feedbackDTO;
    protected AlgoInfoDTO _infoDTO;
    /// <summary>
    /// True only between a completed channel subscribe and the unsubscribe that follows a terminal
    /// info message.
    /// </summary>
    private bool _subscribed;
}

/// <summary>
/// Binds the client algo to the BusyBastard_Victor name and its parameter and feedback types. The
/// sibling classes below follow the same pattern, each with its own name and types.
/// </summary>
public class ClientSideBusyBastard : ClientSideAlgo<TheBusyBastardParams, TheBusyBastardFeedbackDTO, AlgoExpectations>
{
    internal ClientSideBusyBastard(ILogger logger, IClock clock,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, ExecutionAlgoName.BusyBastard_Victor, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
        // The feedback object is built with the guid known at construction. Create later
        // overwrites its AlgoGuid with the server's guid.
        _algoFeedbackBase = new Models.TheBusyBastardFeedback(clock, GetAlgoGuid());
    }

    /// <summary>
    /// The restore constructor builds no feedback object of its own and relies on the base restore
    /// path.
    /// </summary>
    internal ClientSideBusyBastard(ILogger logger, IClock clock, string fileContents,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, fileContents, ExecutionAlgoName.BusyBastard_Victor, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
    }
}

/// <summary>
/// Same pattern, for the Iceberg name and types.
/// </summary>
public class ClientSideIceberg : ClientSideAlgo<IcebergParams, IcebergFeedbackDTO, AlgoExpectations>
{
    internal ClientSideIceberg(ILogger logger, IClock clock,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, ExecutionAlgoName.Iceberg, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
        // Gets the server guid later in Create, as in every sibling class.
        _algoFeedbackBase = new Models.IcebergFeedback(clock, GetAlgoGuid());
    }

    internal ClientSideIceberg(ILogger logger, IClock clock, string fileContents,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, fileContents, ExecutionAlgoName.Iceberg, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
    }
}

/// <summary>
/// Same pattern, for the LimitChase name and types.
/// </summary>
public class ClientSideLimitChase : ClientSideAlgo<LimitChaseParams, LimitChaseFeedbackDTO, AlgoExpectations>
{
    internal ClientSideLimitChase(ILogger logger, IClock clock,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, ExecutionAlgoName.LimitChase, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
        _algoFeedbackBase = new Models.LimitChaseFeedback(clock, GetAlgoGuid());
    }

    internal ClientSideLimitChase(ILogger logger, IClock clock, string fileContents,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, fileContents, ExecutionAlgoName.LimitChase, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
    }
}

/// <summary>
/// Same pattern, for the POV name and types.
/// </summary>
public class ClientSidePOV : ClientSideAlgo<POVParams, POVFeedbackDTO, AlgoExpectations>
{
    internal ClientSidePOV(ILogger logger, IClock clock,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, ExecutionAlgoName.POV, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
        _algoFeedbackBase = new Models.POVFeedback(clock, GetAlgoGuid());
    }

    internal ClientSidePOV(ILogger logger, IClock clock, string fileContents,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, fileContents, ExecutionAlgoName.POV, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
    }
}

/// <summary>
/// Same pattern, for the Scale name and types.
/// </summary>
public class ClientSideScale : ClientSideAlgo<ScaleParams, ScaleFeedbackDTO, AlgoExpectations>
{
    internal ClientSideScale(ILogger logger, IClock clock,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, ExecutionAlgoName.Scale, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
        _algoFeedbackBase = new Models.ScaleFeedback(clock, GetAlgoGuid());
    }

    internal ClientSideScale(ILogger logger, IClock clock, string fileContents,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, fileContents, ExecutionAlgoName.Scale, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
    }
}

/// <summary>
/// Same pattern, for the AdaptiveChase name and types.
/// </summary>
public class ClientSideAdaptiveChase : ClientSideAlgo<AdaptiveChaseParams, AdaptiveChaseFeedbackDTO, AlgoExpectations>
{
    internal ClientSideAdaptiveChase(ILogger logger, IClock clock,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, ExecutionAlgoName.AdaptiveChase, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
        _algoFeedbackBase = new Models.AdaptiveChaseFeedback(clock, GetAlgoGuid());
    }

    internal ClientSideAdaptiveChase(ILogger logger, IClock clock, string fileContents,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, fileContents, ExecutionAlgoName.AdaptiveChase, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
    }
}

/// <summary>
/// The only class here with its own expectations type, SmartTWAPExpectations, which is persisted
/// and restored through the AlgoExpectationsBase member.
/// </summary>
public class ClientSideSmartTWAP : ClientSideAlgo<SmartTWAPParams, SmartTWAPFeedbackDTO, SmartTWAPExpectations>
{
    internal ClientSideSmartTWAP(ILogger logger, IClock clock,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, ExecutionAlgoName.SmartTWAP, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
        _algoFeedbackBase = new Models.SmartTWAPFeedback(clock, GetAlgoGuid());
    }

    internal ClientSideSmartTWAP(ILogger logger, IClock clock, string fileContents,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, fileContents, ExecutionAlgoName.SmartTWAP, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
    }
}

/// <summary>
/// Same pattern, for the Swarm name and types.
/// </summary>
public class ClientSideSwarm : ClientSideAlgo<SwarmParams, SwarmFeedbackDTO, AlgoExpectations>
{
    internal ClientSideSwarm(ILogger logger, IClock clock,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, ExecutionAlgoName.Swarm, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
        _algoFeedbackBase = new Models.SwarmFeedback(clock, GetAlgoGuid());
    }

    internal ClientSideSwarm(ILogger logger, IClock clock, string fileContents,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, fileContents, ExecutionAlgoName.Swarm, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
    }
}

/// <summary>
/// Same pattern, for the TimeSlice name and types.
/// </summary>
public class ClientSideTimeSlice : ClientSideAlgo<TimeSliceParams, TimeSliceFeedbackDTO, AlgoExpectations>
{
    internal ClientSideTimeSlice(ILogger logger, IClock clock,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, ExecutionAlgoName.TimeSlice, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
        _algoFeedbackBase = new Models.TimeSliceFeedback(clock, GetAlgoGuid());
    }

    internal ClientSideTimeSlice(ILogger logger, IClock clock, string fileContents,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, fileContents, ExecutionAlgoName.TimeSlice, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
    }
}

/// <summary>
/// Same pattern, for the WickCatcher name and types.
/// </summary>
public class ClientSideWickCatcher : ClientSideAlgo<WickCatcherParams, WickCatcherFeedbackDTO, AlgoExpectations>
{
    internal ClientSideWickCatcher(ILogger logger, IClock clock,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, ExecutionAlgoName.WickCatcher, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
        _algoFeedbackBase = new Models.WickCatcherFeedback(clock, GetAlgoGuid());
    }

    internal ClientSideWickCatcher(ILogger logger, IClock clock, string fileContents,
        AlgosServicePackage algosServicePackage,
        IClientSideAlgoBosSocket clientSideAlgoBosSocket,
        NewDelhiHttpRequestor newDelhiHttpRequestor,
        ExecutionAlgoManager executionAlgoManager,
        ExecutionAlgoHelper executionAlgoHelper)
        : base(logger, clock, fileContents, ExecutionAlgoName.WickCatcher, algosServicePackage, clientSideAlgoBosSocket, newDelhiHttpRequestor, executionAlgoManager, executionAlgoHelper)
    {
    }
}
