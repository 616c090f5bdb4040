/*
 * Central helper that execution algos and their callers share: it builds algo instances and empty
 * parameter objects for each ExecutionAlgoName, clones a running algo's parameters into a new
 * algo, routes validation to each algo type's static Validate, and answers per-algo capability
 * questions such as reduce-only support, limit price and minimum size. Algo creation reads the
 * static EngineStatics.ClientSide flag: in client-side mode a per-API-key socket and HTTP
 * requestor are fetched from SubWay before the algo is built, otherwise the engine-side class is
 * used. Every created algo receives this helper, so algos can call back into it. CloneAlgoFrom
 * runs CloneAlgoParameters, then InstantiateSessionAlgo, then Create on the new algo.
 */
using System.IO;
using System.Runtime.InteropServices;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.ClientSide;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Settings;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Execution;

/// <summary>
/// Holds no per-algo state; all of its fields are set once in the constructor and are read-only
/// afterwards, apart from the init-only logger.
/// </summary>
public class ExecutionAlgoHelper : IExecutionAlgoHelper
{
    /// <summary>
    /// Passed unchanged to every algo built by the two instantiation methods.
    /// </summary>
    private ILogger _logger { get; init; }
    /// <summary>
    /// Source of loaded exchanges, account instruments and, in client-side mode, the per-API-key
    /// connections given to client-side algos.
    /// </summary>
    private readonly SubWay _subWay;
    private readonly ExecutionAlgoManager _executionAlgoManager;
    /// <summary>
    /// Bundle passed to each new algo; it also supplies the billing policy, the credentials manager
    /// and the sleep helper read below.
    /// </summary>
    private readonly ServicePackages.AlgosServicePackage _algosServicePackage;
    /// <summary>
    /// The ten creation sources counted as algo-originated by OrderCreationSourceWasAnyOfTheAlgos;
    /// a new algo's source has to be added here to be recognised there.
    /// </summary>
    private readonly List<OrderCreationSource> _algoSources;
    
    public ExecutionAlgoHelper(ILogger logger, SubWay subWay, ExecutionAlgoManager executionAlgoManager, ServicePackages.AlgosServicePackage algosServicePackage)
    {
        _algoSources = new List<OrderCreationSource>
        {
            OrderCreationSource.IcebergAlgo,
            OrderCreationSource.LimitChaseAlgo,
            OrderCreationSource.POVAlgo,
            OrderCreationSource.ScaleAlgo,
            OrderCreationSource.SmartTWAPAlgo,
            OrderCreationSource.SwarmAlgo,
            OrderCreationSource.TimeSliceAlgo,
            OrderCreationSource.WickCatcherAlgo,
            OrderCreationSource.AdaptiveChaseAlgo,
            OrderCreationSource.BusyBastardAlgo,
        };
        _subWay = subWay;
        _logger = logger;
        _executionAlgoManager = executionAlgoManager;
        _algosServicePackage = algosServicePackage;
    }
    
    public IEngineSideBillingPolicy GetBillingPolicy()
    {
        return _algosServicePackage.EngineSideBillingPolicy;
    }

    public List<ExchangeName> GetPermissionedExchangesForAlgo(ExecutionAlgoName algoName)
    {
        // The cast throws InvalidCastException at run time if the credentials manager does not
        // implement ICredentials.
        return ((ICredentials)_algosServicePackage.CredentialsManager).GetPermissionedExchangesForAlgo(algoName);
    }

    /// <summary>
    /// Makes a deep copy of a running algo's parameters for a new algo, optionally reduced to what
    /// is still left to do. The exchange and account-instrument lookups act as checks: the method
    /// throws if the account or its symbol is not loaded, so a clone is never produced for an
    /// account that cannot trade it. No awaited work is done; the result is wrapped in a completed
    /// Task.
    /// </summary>
    public Task<ExecutionAlgoParameters> CloneAlgoParameters(ISessionAlgo algo, bool outstandingVolumeOnly)
    {
        var algoInfo = algo.GetAlgoInfo();
        // The lookup is keyed by the API key id stored in the algo's info, so the clone stays on
        // the same account as the source algo.
        if (!_subWay.TryGetSWExchangeInternal(algoInfo.ApiKeyUniqueId, out SWExchangeBase? swExchange))
        {
            throw new Exception("Account not loaded");
        }

        if (swExchange == null)
        {
            throw new Exception("Could not get SWExchange! Reload exchange and try again.");
        }
        
        // The instrument found here is not used further; the call only confirms the symbol is
        // loaded on this exchange.
        if (!swExchange.TryGetAccountInstrument(algoInfo.SymbolSW, out AccountInstrumentDTO? accountInstrument))
        {
            throw new Exception($"Could not get AccountInstrument from SWExchange! Reload exchange and try again.");
        }

        var originalParams = algo.GetParamsBase();
        // A serialize/deserialize round trip using the algo's runtime parameter type, so subclass
        // fields such as TimeSliceParams values survive and the copy shares no references with the
        // running algo. If the result is not an ExecutionAlgoParameters, the null check below
        // throws.
        var cloneParams = SWSerializer.Deserialize(SWSerializer.Serialize(originalParams), algo.GetParamType())
                          as ExecutionAlgoParameters;

        if (cloneParams == null)
        {
            throw new Exception("Could not clone algo parameters");
        }
        
        // Replaces the serialized key data with the key held by the loaded exchange.
        cloneParams.ApiKeyDTO = swExchange.SWExchangeInfo.KeyDTO;
        
        var feedbackDTO = algo.GetFeedbackBase();
        if (outstandingVolumeOnly)
        {
            // Example: a total of 10 with 4 already filled gives a clone total of 6. Only the
            // quantity is reduced for most algo types; the time-based types below also shorten
            // their schedule.
            cloneParams.TotalOrderQuantity = originalParams.TotalOrderQuantity - feedbackDTO.FilledVolume;
            if (cloneParams is TimeSliceParams tsp)
            {
                // Elapsed time is the gap from algo start to the last feedback timestamp, rounded
                // to whole seconds; an algo that never started counts as zero elapsed.
                int secondsElapsed = algoInfo.StartedUTC is not null ? Convert.ToInt32(feedbackDTO.FeedbackDateTimeUTC.Subtract(algoInfo.StartedUTC.Value).TotalSeconds) : 0;
                // Example: a 3600 s span with 1000 s elapsed leaves 2600 s; with 4000 s elapsed
                // the span is clamped to 0 rather than going negative.
                tsp.TotalTimeSpanInSeconds = Math.Max(tsp.TotalTimeSpanInSeconds - secondsElapsed, 0);
            }
            else if (cloneParams is SmartTWAPParams stp)
            {
                // Same elapsed-time rule as the TimeSlice branch, applied to the Smart TWAP span.
                int secondsElapsed = algoInfo.StartedUTC is not null ? Convert.ToInt32(feedbackDTO.FeedbackDateTimeUTC.Subtract(algoInfo.StartedUTC.Value).TotalSeconds) : 0;
                stp.TotalTimeSpanInSeconds = Math.Max(stp.TotalTimeSpanInSeconds - secondsElapsed, 0);
            }
        }

        return Task.FromResult(cloneParams);
    }

    /// <summary>
    /// Builds a new algo of the same kind and account as the given one and creates it with the
    /// cloned parameters, tagged with the given creation source. Exceptions from the clone or
    /// lookup steps propagate to the caller.
    /// </summary>
    public async Task<AlgoCreationFeedback> CloneAlgoFrom(ISessionAlgo algo, bool outstandingVolumeOnly, OrderCreationSource creationSource)
    {
        var cloneParams = await CloneAlgoParameters(algo, outstandingVolumeOnly);
        var algoInfo = algo.GetAlgoInfo();
        // Takes the algo name and API key id from the source algo, so in client-side mode the new
        // algo gets the same account's connection.
        var instantiateResult = await InstantiateSessionAlgo(algoInfo.AlgoName, algoInfo.ApiKeyUniqueId);
        
        if (!instantiateResult.Item1)
        {
            throw new Exception($"Unable to Instantiate algo from {algoInfo.AlgoName}");
        }
        
        // Item2 is non-null whenever Item1 is true, since every matching case constructs an algo.
        return await instantiateResult.Item2.Create(cloneParams, creationSource);
    }
    
    /// <summary>
    /// Factory for a fresh, not yet created algo. It returns a success flag, the new algo, and an
    /// empty parameters object of the matching type that callers can fill in. An unknown name gives
    /// (false, null, null) instead of throwing. In client-side mode it throws if the API key id is
    /// null or empty.
    /// </summary>
    public async Task<(bool, ISessionAlgo?, ExecutionAlgoParameters?)> InstantiateSessionAlgo(ExecutionAlgoName algoName, string apiKeyUniqueId)
    {
        // Client-side mode: get per-user connection tied to this BE's API key
        IClientSideAlgoBosSocket? socket = null;
        NewDelhiHttpRequestor? httpRequestor = null;
        // The connections are fetched once, before the switch, and shared by whichever client-side
        // algo the switch builds; in engine-side mode both stay null and are not passed.
        if (EngineStatics.ClientSide)
        {
            if (string.IsNullOrEmpty(apiKeyUniqueId))
                throw new Exception("apiKeyUniqueId is required for client-side algo instantiation. The algo must be associated with a loaded API key.");
            socket = await _subWay.GetAlgoBosSocketForApiKey(apiKeyUniqueId);
            httpRequestor = _subWay.GetHttpRequestorForApiKey(apiKeyUniqueId);
        }
        switch (algoName)
        {
            case ExecutionAlgoName.AdaptiveChase:
                // Each case follows the same pattern: its own clock instance, the client-side or
                // engine-side class chosen by the static flag, this helper passed last, and a new
                // default parameters object for that algo.
                return (true, EngineStatics.ClientSide 
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideAdaptiveChase(_logger, new Time.SWClock(), _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this) 
                        : new AdaptiveChase(_logger, new Time.SWClock(), _algosServicePackage, _executionAlgoManager, this),
                    new AdaptiveChaseParams());
            case ExecutionAlgoName.Iceberg:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideIceberg(_logger, new Time.SWClock(), _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new Iceberg(_logger, new Time.SWClock(), _algosServicePackage, _executionAlgoManager, this),
                    new IcebergParams());
            case ExecutionAlgoName.LimitChase:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideLimitChase(_logger, new Time.SWClock(), _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new LimitChase(_logger, new Time.SWClock(), _algosServicePackage, _executionAlgoManager, this),
                    new LimitChaseParams());
            case ExecutionAlgoName.POV:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSidePOV(_logger, new Time.SWClock(), _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new POV(_logger, new Time.SWClock(), _algosServicePackage, _executionAlgoManager, this),
                    new POVParams());
            case ExecutionAlgoName.Scale:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideScale(_logger, new Time.SWClock(), _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new Scale(_logger, new Time.SWClock(), _algosServicePackage, _executionAlgoManager, this),
                    new ScaleParams());
            case ExecutionAlgoName.SmartTWAP:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideSmartTWAP(_logger, new Time.SWClock(), _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new SmartTWAP(_logger, new Time.SWClock(), _algosServicePackage, _executionAlgoManager, this),
                    new SmartTWAPParams());
            case ExecutionAlgoName.Swarm:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideSwarm(_logger, new Time.SWClock(), _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new Swarm(_logger, new Time.SWClock(), _algosServicePackage, _executionAlgoManager, this),
                    new SwarmParams());
            // The enum member is TheBusyBastard while the client-side class is
            // ClientSideBusyBastard; both names are used as they stand.
            case ExecutionAlgoName.TheBusyBastard:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideBusyBastard(_logger, new Time.SWClock(), _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new TheBusyBastard(_logger, new Time.SWClock(), _algosServicePackage, _executionAlgoManager, this),
                    new TheBusyBastardParams());
            case ExecutionAlgoName.TimeSlice:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideTimeSlice(_logger, new Time.SWClock(), _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new TimeSlice(_logger, new Time.SWClock(), _algosServicePackage, _executionAlgoManager, this),
                    new TimeSliceParams());
            case ExecutionAlgoName.WickCatcher:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideWickCatcher(_logger, new Time.SWClock(), _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new WickCatcher(_logger, new Time.SWClock(), _algosServicePackage, _executionAlgoManager, this),
                    new WickCatcherParams());
            // Returned for any ExecutionAlgoName without a case; CloneAlgoFrom turns this into an
            // exception.
            default:
                return (false, default(ISessionAlgo), default(ExecutionAlgoParameters));
        }
    }

    /// <summary>
    /// Same dispatch as InstantiateSessionAlgo, but each constructor also receives fileContents,
    /// letting an algo be rebuilt from previously saved file text. The client-side API-key rule and
    /// the (false, null, null) result for unknown names are the same.
    /// </summary>
    internal async Task<(bool, ISessionAlgo?, ExecutionAlgoParameters?)> TryInstantiateAlgoFromFileContents(ExecutionAlgoName algoName, string fileContents, string apiKeyUniqueId)
    {
        // Client-side mode: get per-user connection tied to this BE's API key
        IClientSideAlgoBosSocket? socket = null;
        NewDelhiHttpRequestor? httpRequestor = null;
        // The connection is fetched before the switch, so a client-side restore needs the API key
        // loaded even when the name turns out to be unknown.
        if (EngineStatics.ClientSide)
        {
            if (string.IsNullOrEmpty(apiKeyUniqueId))
                throw new Exception("apiKeyUniqueId is required for client-side algo instantiation. The algo must be associated with a loaded API key.");
            socket = await _subWay.GetAlgoBosSocketForApiKey(apiKeyUniqueId);
            httpRequestor = _subWay.GetHttpRequestorForApiKey(apiKeyUniqueId);
        }
        switch (algoName)
        {
            case ExecutionAlgoName.AdaptiveChase:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideAdaptiveChase(_logger, new Time.SWClock(), fileContents, _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new AdaptiveChase(_logger, new Time.SWClock(), fileContents, _algosServicePackage, _executionAlgoManager, this),
                    new AdaptiveChaseParams());
            case ExecutionAlgoName.Iceberg:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideIceberg(_logger, new Time.SWClock(), fileContents, _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new Iceberg(_logger, new Time.SWClock(), fileContents, _algosServicePackage, _executionAlgoManager, this),
                    new IcebergParams());
            case ExecutionAlgoName.LimitChase:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideLimitChase(_logger, new Time.SWClock(), fileContents, _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new LimitChase(_logger, new Time.SWClock(), fileContents, _algosServicePackage, _executionAlgoManager, this),
                    new LimitChaseParams());
            case ExecutionAlgoName.POV:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSidePOV(_logger, new Time.SWClock(), fileContents, _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new POV(_logger, new Time.SWClock(), fileContents, _algosServicePackage, _executionAlgoManager, this),
                    new POVParams());
            case ExecutionAlgoName.Scale:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideScale(_logger, new Time.SWClock(), fileContents, _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new Scale(_logger, new Time.SWClock(), fileContents, _algosServicePackage, _executionAlgoManager, this),
                    new ScaleParams());
            case ExecutionAlgoName.SmartTWAP:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideSmartTWAP(_logger, new Time.SWClock(), fileContents, _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new SmartTWAP(_logger, new Time.SWClock(), fileContents, _algosServicePackage, _executionAlgoManager, this),
                    new SmartTWAPParams());
            case ExecutionAlgoName.Swarm:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideSwarm(_logger, new Time.SWClock(), fileContents, _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new Swarm(_logger, new Time.SWClock(), fileContents, _algosServicePackage, _executionAlgoManager, this),
                    new SwarmParams());
            case ExecutionAlgoName.TheBusyBastard:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideBusyBastard(_logger, new Time.SWClock(), fileContents, _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new TheBusyBastard(_logger, new Time.SWClock(), fileContents, _algosServicePackage, _executionAlgoManager, this),
                    new TheBusyBastardParams());
            case ExecutionAlgoName.TimeSlice:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideTimeSlice(_logger, new Time.SWClock(), fileContents, _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new TimeSlice(_logger, new Time.SWClock(), fileContents, _algosServicePackage, _executionAlgoManager, this),
                    new TimeSliceParams());
            case ExecutionAlgoName.WickCatcher:
                return (true, EngineStatics.ClientSide
                        ? new MITEVEX.Engine.Algos.Execution.ClientSide.ClientSideWickCatcher(_logger, new Time.SWClock(), fileContents, _algosServicePackage, socket, httpRequestor, _executionAlgoManager, this)
                        : new WickCatcher(_logger, new Time.SWClock(), fileContents, _algosServicePackage, _executionAlgoManager, this),
                    new WickCatcherParams());
            default:
                return (false, default(ISessionAlgo), default(ExecutionAlgoParameters));
        }
    }
    
    /// <summary>
    /// Decides per algo which reduce-only features the instrument must support. Limit-only algos
    /// need reduce-only PostOnly; the time- and volume-driven group needs reduce-only market orders
    /// plus reduce-only PostOnly and GoodTillCancel; Swarm needs only reduce-only market orders;
    /// AdaptiveChase needs market and PostOnly. Unknown names return false.
    /// </summary>
    public bool ReduceOnlySupportedForAlgo(ExecutionAlgoName algoName, SWInstrumentDTO swInstrument)
    {
        switch (algoName)
        {
            case ExecutionAlgoName.TheBusyBastard:
            case ExecutionAlgoName.Iceberg:
            case ExecutionAlgoName.LimitChase:
            case ExecutionAlgoName.Scale:
            case ExecutionAlgoName.WickCatcher:
                return swInstrument.ReduceOnlyTIFSupported.Contains(TimeInForce.PostOnly);
            case ExecutionAlgoName.POV:
            case ExecutionAlgoName.TimeSlice:
            case ExecutionAlgoName.SmartTWAP:
                return swInstrument.ReduceOnlyMarketSupported &&
                       swInstrument.ReduceOnlyTIFSupported.Contains(TimeInForce.PostOnly) &&
                       swInstrument.ReduceOnlyTIFSupported.Contains(TimeInForce.GoodTillCancel);
            case ExecutionAlgoName.Swarm:
                return swInstrument.ReduceOnlyMarketSupported;
            case ExecutionAlgoName.AdaptiveChase:
                return swInstrument.ReduceOnlyMarketSupported && 
                       swInstrument.ReduceOnlyTIFSupported.Contains(TimeInForce.PostOnly);
            default:
                return false;
        }
    }

    /// <summary>
    /// Gives an empty parameters object for the named algo, matching the type
    /// InstantiateSessionAlgo returns for the same name; false with null for an unknown name.
    /// </summary>
    public bool CreateAlgoParameters(ExecutionAlgoName algoName, out ExecutionAlgoParameters? algoParameters)
    {
        switch (algoName)
        {
            case ExecutionAlgoName.AdaptiveChase:
                algoParameters = new AdaptiveChaseParams();
                return true;
            case ExecutionAlgoName.Iceberg:
                algoParameters = new IcebergParams();
                return true;
            case ExecutionAlgoName.LimitChase:
                algoParameters = new LimitChaseParams();
                return true;
            case ExecutionAlgoName.POV:
                algoParameters = new POVParams();
                return true;
            case ExecutionAlgoName.Scale:
                algoParameters = new ScaleParams();
                return true;
            case ExecutionAlgoName.SmartTWAP:
                algoParameters = new SmartTWAPParams();
                return true;
            case ExecutionAlgoName.Swarm:
                algoParameters = new SwarmParams();
                return true;
            case ExecutionAlgoName.TheBusyBastard:
                algoParameters = new TheBusyBastardParams();
                return true;
            case ExecutionAlgoName.TimeSlice:
                algoParameters = new TimeSliceParams();
                return true;
            case ExecutionAlgoName.WickCatcher:
                algoParameters = new WickCatcherParams();
                return true;
            default:
                algoParameters = null;
                return false;
        }
    }

    /// <summary>
    /// Returns true only for TimeSlice or POV parameters whose order type is Limit; all other
    /// parameter types, including limit-order algos like Iceberg, return false with an empty
    /// message.
    /// </summary>
    public bool HasLimitOrders(ExecutionAlgoParameters prms, out string warningMessage)
    {
        warningMessage = "";
        if (prms is TimeSliceParams { OrderType: TimeSliceOrderTypes.Limit } ||
            prms is POVParams { OrderType: POVOrderTypes.Limit })
        {
            warningMessage = "You are not placing taker orders. You could be left with open orders when the algo is finished running";
            return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Returns user-facing help text; any name without a case returns "Unknown".
    /// </summary>
    public string GetAlgoDescription(ExecutionAlgoName algoName)
    {
        switch (algoName)
        {
            case ExecutionAlgoName.Iceberg:
                return @"An Iceberg algorithm is a large order that has been broken down into smaller limit orders, with the intention of hiding the full order size from the market. 

The individual clip sizes of the order are determined by the Number of Clips selected. 

The user is able to specify the degree of randomness for individual clip order size to further reduce market visibility.";
            case ExecutionAlgoName.LimitChase:
                return @"A Limit Chase algorithm places a limit order at a user-defined Chase Distance away from the prevailing best bid or offer and continually adjusts its price to ensure that it is within the maximum Chase Distance from the best bid or offer. 

Selecting a Chase Distance of 0% will match the prevailing best bid or offer price. 

Note that for BUY orders the limit price will only be adjusted HIGHER to remain within the maximum Chase Distance. 

For SELL orders the limit price will only be adjusted LOWER to remain within the maximum Chase Distance.";
            case ExecutionAlgoName.WickCatcher:
                return @"A Wick Catcher algorithm places a limit order at a user-defined Stalk Distance away from the prevailing best bid or offer and continually adjusts its price up or down to ensure that it maintains this Stalk Distance from the best bid or offer +- the user-defined Stalk Tolerance. 

Selecting a Stalk Distance of 0% will match the prevailing best bid or offer price.";
            case ExecutionAlgoName.POV:
                return @"A POV algorithm is used to execute the total order volume as a percentage of market trade volume, at a user-defined participation rate and time interval between individual clip entries. 

POV is useful in executing larger trade orders, whilst looking to reduce market impact, at a market participation rate defined by the user. 

The user is further able to specify the degree of randomness for the time interval between clips.";
            case ExecutionAlgoName.Scale:
                return @"The Scale algorithm places multiple limit orders across a user-defined price range, with the user further able to adjust the price distribution factor. 

The individual clip sizes of the order are determined by the Number of Clips selected. 

This algorithm is also referred to as ""Ladder Orders"".";
            case ExecutionAlgoName.SmartTWAP:
                return @"The Smart TWAP algo attempts to achieve an average execution price targeting the market TWAP over a period.";
	        case ExecutionAlgoName.Swarm:
                return @"A Swarm algorithm is used to fragment a large order into smaller market orders. 
Aiming to reduce the slippage typically incurred in a large single order and to reduce visibility in the market. 

Orders are executed in parallel as fast as possible, with the individual clip sizes of the order determined by the Number of Clips selected.";
            case ExecutionAlgoName.TimeSlice:
                return @"A Time Slice algorithm is used to break large orders into multiple smaller orders placed over a specific, user-defined time period.

Time Slice is useful in executing larger trade orders, whilst looking to reduce market impact, by breaking up the orders into smaller clips.

The individual clip sizes of the order are determined by the Number of Clips selected, distributed over the Total Timespan.

The user is further able to specify the degree of randomness for both individual clip order size and the time interval between clips.";
            case ExecutionAlgoName.AdaptiveChase:
                // Single-line text, unlike the other descriptions, which use blank lines between
                // paragraphs inside the verbatim strings.
                return @"An Adaptive Chase pursues the market price up to a limit. If that limit is set, it will behave like an Iceberg. If that limit is not set, it will behave like a Limit Chase. To ensure that the algo fills in its entirety, the last order will trade at market even if post-only or a limit price is specified.";
            default:
                return "Unknown";
        }
    }

    /// <summary>
    /// Reads the optional limit price from the parameter types that have one. Parameter types not
    /// listed here leave limitPrice null, so the method returns false for them, and also for listed
    /// types whose LimitPrice is null.
    /// </summary>
    public bool TryGetLimitPrice(ExecutionAlgoParameters executionAlgoParameters, out decimal? limitPrice)
    {
        limitPrice = null;
        if (executionAlgoParameters is IcebergParams icebergParams)
        {
            limitPrice = icebergParams.LimitPrice;
        }
        else if (executionAlgoParameters is LimitChaseParams limitChaseParams)
        {
            limitPrice = limitChaseParams.LimitPrice;
        }
        else if (executionAlgoParameters is POVParams povParams)
        {
            limitPrice = povParams.LimitPrice;
        }
        else if (executionAlgoParameters is TimeSliceParams timeSliceParams)
        {
            limitPrice = timeSliceParams.LimitPrice;
        }
        else if (executionAlgoParameters is SmartTWAPParams smartTWAPParams)
        {
            limitPrice = smartTWAPParams.LimitPrice;
        }
        else if (executionAlgoParameters is AdaptiveChaseParams adaptiveChaseParams)
        {
            limitPrice = adaptiveChaseParams.LimitPrice;
        }
        else if (executionAlgoParameters is WickCatcherParams wickCatcherParams)
        {
            limitPrice = wickCatcherParams.LimitPrice;
        }

        return limitPrice.HasValue;
    }
    
    /// <summary>
    /// Routes to each algo class's static Validate, passing this helper so validation can use the
    /// lookups here. The engine-side class's Validate is called in both modes. An unknown name
    /// returns a one-item list with a GeneralError instead of throwing.
    /// </summary>
    public async Task<List<ValidationFeedback>> GetValdidationFeedBack(ExecutionAlgoName algoName, ExecutionAlgoParameters prms, OrderCreationSource orderCreationSource)
    {
        switch (algoName)
        {
            case ExecutionAlgoName.Iceberg:
                return await Iceberg.Validate(prms, this, orderCreationSource);
            case ExecutionAlgoName.LimitChase:
                return await LimitChase.Validate(prms, this, orderCreationSource);
            case ExecutionAlgoName.POV:
                return await POV.Validate(prms, this, orderCreationSource);
            case ExecutionAlgoName.Scale:
                return await Scale.Validate(prms, this, orderCreationSource);
            case ExecutionAlgoName.SmartTWAP:
                return await SmartTWAP.Validate(prms, this, orderCreationSource);
            case ExecutionAlgoName.Swarm:
                return await Swarm.Validate(prms, this, orderCreationSource);
            case ExecutionAlgoName.TimeSlice:
                return await TimeSlice.Validate(prms, this, orderCreationSource);
            case ExecutionAlgoName.AdaptiveChase:
                return await AdaptiveChase.Validate(prms, this, orderCreationSource);
            case ExecutionAlgoName.WickCatcher:
                return await WickCatcher.Validate(prms, this, orderCreationSource);
            case ExecutionAlgoName.TheBusyBastard:
                return await TheBusyBastard.Validate(prms, this, orderCreationSource);
            default:
                List<ValidationFeedback> returnData = new List<ValidationFeedback>();
                returnData.Add(new ValidationFeedback()
                {
                    ValidationFeedbackType = ValidationFeedbackType.GeneralError,
                    Message = "Algo validation has not yet been built"
                });
                
                return returnData;
        }
    }
    
    /// <summary>
    /// Thin pass-through to the Scale algo's quantity and price ladder calculation, so callers need
    /// only this helper; the defaults of 0 for scale factor and minimum value are passed through
    /// unchanged.
    /// </summary>
    public List<decimal[]> GetScaleAlgoTradeQuantitiesAndPrices(
        ISWInstrument instrument,
        decimal totalOrderQty,
        decimal individualOrderQty,
        decimal lowerPrice,
        decimal upperPrice,
        decimal scaleFactor = 0,
        decimal minValueInDefaultCurrency = 0)
    {
        return Scale.GetTradeQuantitiesAndPrices(
            instrument,
            totalOrderQty,
            individualOrderQty,
            lowerPrice,
            upperPrice,
            scaleFactor,
            minValueInDefaultCurrency);
    }
    
    /// <summary>
    /// Collects the files in the execution-algo cache folder whose full path contains the algo's
    /// GUID. Returns false with an empty list when the folder is missing, nothing matches, or every
    /// match has gone.
    /// </summary>
    public bool GetAlgoCacheAndLogFilePath(Guid algoGuid, out List<string> filePaths)
    {
        filePaths = new List<string>();
        string executionAlgoFolder = FilePathService.GetExecutionAlgoCacheFolder();
        if (!Directory.Exists(executionAlgoFolder))
        {
            return false;
        }
        // Only the top level of the folder is listed. Guid.ToString gives the lowercase hyphenated
        // form, and the ordinal Contains match is case-sensitive, so file names must use that
        // exact form.
        var executionAlgoCacheFilePaths = Directory.GetFiles(executionAlgoFolder).Where(x => x.Contains(algoGuid.ToString())).ToList();
        
        if (executionAlgoCacheFilePaths.Count == 0)
        {
            return false;
        }
        
        foreach (var filePath in executionAlgoCacheFilePaths)
        {
            // Checks each file again because files can be removed between the listing and this
            // loop; such files are skipped rather than returned.
            if (File.Exists(filePath))
            {
                filePaths.Add(filePath);
            }
        }
            
        return filePaths.Any();
        
    }

    /// <summary>
    /// Delegates to HasAny with the ten sources in _algoSources.
    /// </summary>
    public bool OrderCreationSourceWasAnyOfTheAlgos(OrderCreationSource source)
    {
        return source.HasAny(_algoSources);
    }
    /// <summary>
    /// Finds the account instrument or throws exception if it cannot find it 
    /// </summary>
    public AccountInstrumentDTO GetAccountInstrument(string apiKeyUniqueId, string symbolSW)
    {
        // Uses the public TryGetSWExchange, whereas CloneAlgoParameters uses
        // TryGetSWExchangeInternal.
        if (!_subWay.TryGetSWExchange(apiKeyUniqueId, out ISWExchange? swExchange))
        {
            throw new Exception("SWExchange not loaded. Please load the exchange.");
        }

        // The null-forgiving operator relies on a true result from TryGetSWExchange meaning
        // swExchange is set.
        if (!swExchange!.TryGetAccountInstrument(symbolSW, out AccountInstrumentDTO? accountInstrument))
        {
            throw new Exception($"Could not find instrument for symbolSW {symbolSW} on Exchange {swExchange.IBob.ExchangeName.ToString()}.");
        }
        
        return accountInstrument;
    }

    /// <summary>
    /// Returns (true, warning text) only when the sleep helper reports true; a null or false report
    /// gives (false, empty string).
    /// </summary>
    internal async Task<(bool, string)> ComputerIsSetToSleep()
    {
        string message = "";
        var sleepData = await _algosServicePackage.SleepHelper.ComputerIsSetToSleep();
        // A null first item means the sleep setting could not be determined, which is treated the
        // same as sleep not being allowed.
        if (sleepData.Item1 == null)
        {
            return (false, message);
        }

        if (sleepData.Item1 != null && sleepData.Item1.Value == false)
        {
            return (false, message);
        }
        
        message = "Your computer is set to allow sleep. Algos cannot run if your computer sleeps." + Environment.NewLine + Environment.NewLine;
        message += "Vantorix strongly recommends that you adjust your sleep settings to prevent your computer going to sleep. Unintended consequences can arise when a computer sleeps whilst an algo is running.";
        
        return (true, message);
    }

    /// <summary>
    /// SmartTWAP and AdaptiveChase need 30 times the instrument minimum; every other algo uses 1.
    /// The three methods below all scale by this value.
    /// </summary>
    public decimal GetMinQuantityOrValueMultiplier(ExecutionAlgoName algoName)
    {
        if (algoName == ExecutionAlgoName.SmartTWAP || algoName == ExecutionAlgoName.AdaptiveChase)
        {
            return 30;
        }

        return 1;
    }
    
    public decimal? GetMinQuantityForAlgoInDefaultQuantityCurrency(ExecutionAlgoName algoName, SWInstrumentDTO instrumentDTO)
    {
        decimal multiplier = GetMinQuantityOrValueMultiplier(algoName);
        // Example: an instrument MinQuantity of 0.001 gives 0.03 for SmartTWAP and 0.001 for
        // Iceberg.
        return instrumentDTO.MinQuantity * multiplier;
    }
    
    public decimal? GetMinValueForAlgoInMinValueCurrency(ExecutionAlgoName algoName, SWInstrumentDTO instrumentDTO)
    {
        decimal multiplier = GetMinQuantityOrValueMultiplier(algoName);
        // Same scaling applied to the instrument's minimum order value, still in that value's own
        // currency.
        return instrumentDTO.MinValue * multiplier;
    }
    
    public decimal? GetMinValueForAlgoInDefaultQuantityCurrency(ExecutionAlgoName algoName, decimal? instrumentMinValueInDefaultQuantityCurrency)
    {
        decimal multiplier = GetMinQuantityOrValueMultiplier(algoName);
        // Nullable arithmetic: a null instrument minimum yields null rather than zero, so callers
        // must treat null as no minimum known.
        return instrumentMinValueInDefaultQuantityCurrency * multiplier;
    }
}
