/*
 * Keeps a UI-side snapshot of one execution algo, built from the session algo's parameters, info
 * and feedback and then kept current by notifications. The constructor stores the algo, key and
 * source, runs SetProperties, and then subscribes to exchange-load progress, feedback and info
 * notifications. SetProperties applies parameters, then info, then feedback. Every setter
 * overwrites its fields and then calls _source?.Update(this) so the source can refresh. Instrument
 * details arrive later through an observable whose subscriptions live in _disposables, and Dispose
 * releases those subscriptions and unsubscribes the same three handlers.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Algos;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Models;

/// <summary>
/// An instance built with the parameterless constructor has no SessionAlgo and no _source, so its
/// Update calls do nothing and Dispose skips the two SessionAlgo unsubscribes.
/// </summary>
public class UIAlgoRepresentation : IRequiredInstrumentPropertiesForSymbolDisplay, IDisposable
{
    public bool IsDisposed { get; private set; } = false;

    /// <summary>
    /// Receives Update(this) after every change to this object, and is null when the parameterless
    /// constructor was used.
    /// </summary>
    private readonly UIAlgoRepresentationSource? _source;

    public ISessionAlgo? SessionAlgo { get; }

    /// <summary>
    /// Holds the two instrument-observable subscriptions from SetParameterProperties until Dispose.
    /// </summary>
    private readonly CompositeDisposable _disposables = new();

    #region Round 2 Algo Execution.

    public ApiKeyWithExchange ApiKeyWithExchange{ get; set; }
    public string ExchangeCurrency { get; set; } = string.Empty;
    public Guid AlgoGuid { get; init; }
    
    public ExchangeName ExchangeName { get; set; }
    public InstrumentKind InstrumentKind { get; set; }
    public string BaseCurrency { get; set; } = string.Empty;
    public string SWDisplayBaseCurrency { get; set; }
    public string QuoteCurrency { get; set; } = string.Empty;
    public string SettlementCurrency { get; set; }
    public DateTime? ExpiryDateTime { get; set; }
    public OptionKind OptionKind { get; set; }
    public decimal? StrikePrice { get; set; }
    public string AccountName { get; set; }
    
    public string SymbolSW { get; set; }
    public string SymbolExchange { get; set; }

    public int InstrumentHashCode { get; set; }
    
    public decimal? LeverageInCurrentMarginMode { get; set; }
    public bool HedgeMode { get; set; }
    public ExecutionAlgoName? AlgoName { get; set; }
    public OrderSide OrderSide { get; set; }
    public string? UserCurrencyAtTimeOfCreation { get; set; }
    public decimal? TotalOrderVolume { get; set; }
    public decimal? TotalOrderVolumeUser { get; set; }
    public decimal? VolumePlaced { get; set; }
    public decimal? FilledQuantity { get; set; }
    public decimal? FilledQuantityUser { get; set; }
    public decimal? AverageExecutionPrice { get; set; }
    public decimal? FilledPercentage { get; set; }
    public AlgorithmState LastKnownState { get; set; }
    public AlgorithmStopReason StopReason { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public decimal? ArrivalPrice { get; set; }
    public decimal? ArrivalSlippageBps { get; set; }
    public decimal? SweepPrice { get; set; }
    public decimal? SweepSlippageBps { get; set; }
    public decimal? MarketVWAP { get; set; }
    public decimal? VwapSlippageBps { get; set; }
    public decimal? MarketTWAP { get; set; }
    public decimal? TwapSlippageBps { get; set; }
    public decimal? ExchangeFeesUser { get; set; }
    public decimal? ExchangeFeesBps { get; set; }
    public decimal? MakerPercentage { get; set; }
    public decimal? ParticipationRate { get; set; }

    public bool Archived { get; set; } = false;
    public int Menu { get; set; } = 0;
    public bool IsHistorical { get; set; }
    public string ApiKeyUniqueId { get; set; }
    /// <summary>
    /// Read from the current key on every access, so a key whose LoadedStatus changes shows the new
    /// status without any field being copied here.
    /// </summary>
    public SWExchangeLoadingStatus? AccountLoadStatus => ApiKeyWithExchange?.LoadedStatus;
    

    

    #endregion

    /// <summary>
    /// Written only by SetInfoProperties and UpdateHadUnfilledOrders, whichever runs last.
    /// </summary>
    public bool HadUnfilledOrders { get; private set; } = false;
    public DateTime? LogsSent { get; set; }
    public bool CanArchive { get; set; }
    public bool CanDelete { get; set; }
    public bool CanHaltAndSweep { get; set; }
    public bool AttemptedToCancelAllOrdersInTerminalState { get; set; }
    public bool ShowAlgoVolumeInUserCurrency { get; set; }
    public DateTime? CreationTime { get; set; }

    public int? NumberOfOpenOrders { get; set; }
    public int? NumberOfFailedOrders { get; set; }
    public int? NumberOfAcknowledgedFailedOrders { get; set; }

    public string DisplayState { get; set; } = string.Empty;
    public UIAlgoRepresentation()
    {
        
    }
    
    /// <summary>
    /// SessionAlgo and _source are assigned before SetProperties, so the initial setters already
    /// push updates to the source. The notification subscriptions are registered only after that
    /// first snapshot.
    /// </summary>
    public UIAlgoRepresentation(ISessionAlgo sessionAlgo,ApiKeyWithExchange key,UIAlgoRepresentationSource source)
    {
        SessionAlgo = sessionAlgo;

        _source = source;
        AlgoGuid = sessionAlgo.GetAlgoGuid();
        ApiKeyUniqueId = sessionAlgo.GetParamsBase().ApiKeyDTO.UniqueId;
        ApiKeyWithExchange = key;
        SetProperties(sessionAlgo);
        
        DesktopServices.Subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Subscribe,ExchangeLoadStateChange);
        sessionAlgo.SubscribeToFeedbackNotifications(SWSubscribeType.Subscribe, SetFeedbackProperties);
        sessionAlgo.SubscribeToInfoNotifications(SWSubscribeType.Subscribe, SetInfoProperties);

    }

    /// <summary>
    /// Only a progress event for the key with the same UniqueId triggers a refresh, and no field is
    /// changed here because AccountLoadStatus is read live from the key.
    /// </summary>
    private Task ExchangeLoadStateChange(SWExchangeLoadProgressDTO arg)
    {
        //For us the original API KEY should get updated every time the exchange does an info status change.
        if (arg.ChangedApiKey.UniqueId == ApiKeyUniqueId)
        {
            _source?.Update(this);
        } 
        return Task.CompletedTask;
    }


    private void SetParameterProperties(ExecutionAlgoParameters paramsBase)
    {

        
        OrderSide = paramsBase.OrderSide;
        //SwID/ApiKey/Exchange stuff
        ExchangeName = paramsBase.ApiKeyDTO.ExchangeName;
        AccountName = paramsBase.ApiKeyDTO.AccountName;
        
        SymbolSW = paramsBase.SymbolSW;
        
        // The hash combines the exchange, the key's site and the platform symbol, so the same
        // symbol on another site gives a different value.
        InstrumentHashCode = paramsBase.ApiKeyDTO.ExchangeName.GetSWInstrumentHash(paramsBase.ApiKeyDTO.Site, paramsBase.SymbolSW);

        //Wire up IRequiredInstrumentPropertiesForSymbolDisplay.
        var instrumentObs = DesktopServices.InstrumentsService.GetInstrument(paramsBase.SymbolSW,paramsBase.ApiKeyDTO)
            .WhereNotNull();




        // Take(1) means only the first non-null instrument fills these descriptive fields. Its
        // ExchangeName replaces the one copied from the API key just above.
        instrumentObs.Take(1).Do(x =>
            {
                ExchangeName = x.Instrument.ExchangeName;
                InstrumentKind = x.Instrument.InstrumentKind;
                BaseCurrency = x.Instrument.BaseCurrency;
                SWDisplayBaseCurrency = x.Instrument.SWDisplayBaseCurrency;
                QuoteCurrency = x.Instrument.QuoteCurrency;
                SettlementCurrency = x.Instrument.SettlementCurrency;
                ExpiryDateTime = x.Instrument.ExpiryDateTime;
                OptionKind = x.Instrument.OptionKind;
                StrikePrice = x.Instrument.StrikePrice;
                
                ExchangeCurrency = x.Instrument.GetDefaultQuantityCurrency();

                _source?.Update(this);
            })
            .Subscribe()
            .DisposeWith(_disposables);


        // Runs for every emitted instrument, unlike the block above, so leverage and hedge mode
        // follow later changes. Values that are not account instruments are ignored.
        instrumentObs.Do(x =>
            {
                if (x.Instrument is not AccountInstrumentDTO accountInstrument)
                    return;
                
                LeverageInCurrentMarginMode = accountInstrument.GetLeverageForCurrentMarginMode();
                HedgeMode = accountInstrument.HedgeMode;
                
                _source?.Update(this);
            })
            .Subscribe()
            .DisposeWith(_disposables);
            
        // Runs straight after subscribing, whether or not an instrument has arrived yet. If the
        // observable emits synchronously, the source is updated up to three times here.
        _source?.Update(this);
    }

    public Task SetInfoProperties(AlgoInfoDTO algoInfo)
    {
        LastKnownState = algoInfo.State;
        StopReason = algoInfo.AlgoStopReason;

        SymbolExchange = algoInfo.SymbolExchange;
        SymbolSW = algoInfo.SymbolSW;
        AlgoName = algoInfo.AlgoName;
        ExchangeName= algoInfo.ExchangeName;



        // Archived is sticky: once any info marks the algo archived, it stays true even if later
        // info reports another display state.
        Archived = Archived || algoInfo.DisplayState == AlgorithmDisplayState.Archived;


        HadUnfilledOrders = algoInfo.HadUnfilledOrders;

        // Only a non-null time that differs from the stored one is applied. A later null
        // StartedUTC or EndedUTC leaves the previous value in place rather than clearing it.
        if (algoInfo.StartedUTC?.ToLocalTime() is { } newStart && newStart != StartTime)
        {
            StartTime = newStart;
        }
        if (algoInfo.EndedUTC?.ToLocalTime() is { } newEnd && newEnd != EndTime)
        {
            EndTime = newEnd;
        }

        // CreatedUTC is not nullable and "is var" always matches, so only the inequality decides.
        // While CreationTime is still null, the first call always sets it.
        if (algoInfo.CreatedUTC.ToLocalTime() is var newCreated && newCreated != CreationTime)
        {
            CreationTime = newCreated;
        }


        LogsSent = algoInfo.LogsSent;
        
        _source?.Update(this);
        return Task.CompletedTask;
    }


    /// <summary>
    /// Slippage here depends on OrderSide, which SetParameterProperties sets. That is why
    /// SetProperties applies parameters before the first feedback.
    /// </summary>
    public Task SetFeedbackProperties(ExecutionAlgoFeedbackDTO feedback)
    {
        UserCurrencyAtTimeOfCreation = feedback.UserCurrencyAtTimeOfCreation;
        AverageExecutionPrice = feedback.AverageExecutionPrice;

        ExchangeFeesUser = feedback.ExchangeFeesPaidInUserCurrency;
        ExchangeFeesBps = feedback.ExchangeFeesPaidInBasisPoints;
        MakerPercentage = feedback.MakerPercentage;
        ParticipationRate = feedback.RealisedParticipationRate;

        TotalOrderVolume = feedback.TotalVolumeToPlace;
        TotalOrderVolumeUser = feedback.TotalOrderQuantityInCurrentUserCurrency;
        VolumePlaced = feedback.VolumePlaced;

        FilledQuantity = feedback.FilledVolume;
        FilledQuantityUser = feedback.FilledVolumeInCurrentUserCurrency;
        // The feedback carries a fraction, which is scaled to a percentage for display, so 0.25
        // becomes 25. A null value stays null.
        FilledPercentage = feedback.PercentageofVolumeFilled*100;

        ArrivalPrice= feedback.ArrivalPrice;
        // All four slippage figures compare the same average execution price against a different
        // benchmark: arrival, sweep at start, market VWAP and market TWAP. Each uses the buy/sell
        // direction derived from OrderSide.
        ArrivalSlippageBps = AlgoUIHelper.CalculateSlippageInBasisPoints(feedback.AverageExecutionPrice, feedback.ArrivalPrice,ExchangeUtils.GetBuySellFromOrderSide(OrderSide));
        SweepPrice = feedback.SweepPriceAtAlgoStart;
        SweepSlippageBps = AlgoUIHelper.CalculateSlippageInBasisPoints(feedback.AverageExecutionPrice, feedback.SweepPriceAtAlgoStart,ExchangeUtils.GetBuySellFromOrderSide(OrderSide));
        MarketVWAP = feedback.MarketVWAP;
        VwapSlippageBps = AlgoUIHelper.CalculateSlippageInBasisPoints(feedback.AverageExecutionPrice, feedback.MarketVWAP, ExchangeUtils.GetBuySellFromOrderSide(OrderSide));
        MarketTWAP = feedback.MarketTWAP;
        TwapSlippageBps = AlgoUIHelper.CalculateSlippageInBasisPoints(feedback.AverageExecutionPrice, feedback.MarketTWAP,ExchangeUtils.GetBuySellFromOrderSide(OrderSide));

        NumberOfOpenOrders = feedback.NumberOfActiveOrders;
        NumberOfFailedOrders = feedback.NumberOfFailedOrders;
        NumberOfAcknowledgedFailedOrders = feedback.NumberOfAcknowledgedFailedOrders;

        _source?.Update(this);
        return Task.CompletedTask;
    }

    private void SetProperties(ISessionAlgo sessionAlgo)
    {
        // Marks algos that were restored from cache rather than run in this session.
        IsHistorical = sessionAlgo.WasLoadedFromCache();
        ExecutionAlgoParameters paramsBase = sessionAlgo.GetParamsBase();
        ApiKeyUniqueId = paramsBase.ApiKeyDTO.UniqueId;
        SetParameterProperties(paramsBase); 
        // Both setters shown here complete synchronously, so ignoring their returned tasks loses
        // nothing.
        SetInfoProperties(sessionAlgo.GetAlgoInfo());
        SetFeedbackProperties(sessionAlgo.GetFeedbackBase());
    }

    /// <summary>
    /// Lets callers override the flag between info notifications. The next SetInfoProperties call
    /// overwrites it with the value from the algo info.
    /// </summary>
    public void UpdateHadUnfilledOrders(bool newValue)
    {
        HadUnfilledOrders = newValue;
        _source?.Update(this);
    }

    /// <summary>
    /// IsDisposed is set first, then the instrument subscriptions are stopped. The handlers are
    /// removed with the same method groups that were used to subscribe them.
    /// </summary>
    public void Dispose()
    {
        IsDisposed = true;
        _disposables.Dispose();

        DesktopServices.Subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Unsubscribe,ExchangeLoadStateChange);
        SessionAlgo?.SubscribeToFeedbackNotifications(SWSubscribeType.Unsubscribe, SetFeedbackProperties);
        SessionAlgo?.SubscribeToInfoNotifications(SWSubscribeType.Unsubscribe, SetInfoProperties);
    }
}
