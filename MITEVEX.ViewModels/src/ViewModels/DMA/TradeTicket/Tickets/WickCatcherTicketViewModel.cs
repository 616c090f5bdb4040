/*
 * A trade-ticket view model that collects the settings for a wick-catcher execution algo and turns
 * them into an AlgoTradeAction. These settings are stalk distance, stalk speed, price sensitivity,
 * an optional limit price and optional min/max clip sizes. The constructor wires reactive
 * pipelines: a new TicketData rebuilds the clip helpers and the price picker, and a new instrument
 * refreshes the minimum order value, minimum quantity and reduce-only support. Editing a field
 * clears its error flag, and five flags combine into IsTicketParametersValid. Trading-default
 * changes arrive through a subject that is sampled once a second and applied to the clip
 * percentages. Dispose unsubscribes from the settings service and disposes the price limit.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities.Algos;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public partial class WickCatcherTicketViewModel : AlgoTicketViewModelBase
{
    public override TradeTicketType TicketType => TradeTicketType.WickCatcher;
    public override OrderCreationSource? TicketCreationSource => OrderCreationSource.TradingViewAlgoWickCatcher;
    public override bool HasOwnTradeButtons => false;

    /// <summary>
    /// Set once in the constructor from the algo helper's description for WickCatcher.
    /// </summary>
    public override string TicketDescription { get; }

    [ObservableProperty]
    public partial decimal? StalkDistance { get; set; }

    /// <summary>
    /// Set to false only by TryGetTradeAction, and set back to true whenever StalkDistance changes,
    /// so an error mark lasts until the user edits the value.
    /// </summary>
    [ObservableProperty]
    public partial bool IsStalkDistanceValid { get; private set; } = true;

    public string StalkSpeedInformation { get; } = "The number of seconds between each price refresh.";

    [ObservableProperty]
    public partial decimal? StalkSpeed { get; set; }

    [ObservableProperty]
    public partial bool IsStalkSpeedValid { get; private set; } = true;

    public string StalkDistanceInformation { get; } = "Percentage distance from market best bid or offer price.";

    [ObservableProperty]
    public partial OptionalPriceTicketParameter PriceLimit { get; private set; } = new OptionalPriceTicketParameter();

    [ObservableProperty]
    public partial bool UseMultipleClips { get; set; }

    /// <summary>
    /// Replaced with a fresh helper each time TicketData changes, seeded with the
    /// WickCatcherMinClipSize percentage from the trading defaults.
    /// </summary>
    [ObservableProperty]
    public partial AlgoClipSizeRatioConversionHelper MinClipSize { get; private set; }

    [ObservableProperty]
    public partial AlgoClipSizeRatioConversionHelper MaxClipSize { get; private set; }

    /// <summary>
    /// Filled in the constructor with every WickCatcherSensitivityLevel value, in enum declaration
    /// order.
    /// </summary>
    public ObservableCollection<WickCatcherSensitivityLevel> PriceSensitivities { get; } = [];

    [ObservableProperty]
    private WickCatcherSensitivityLevel _PriceSensitivity = WickCatcherSensitivityLevel.Medium;

    public string PriceSensitivityInformation { get; } = "Defines how sensitive the algo is to market price changes, determining when to place or adjust orders based on the movement of the market price.";

    /// <summary>
    /// Receives settings pushed by the settings service so that they can be throttled and moved to
    /// the UI thread before they touch the clip helpers.
    /// </summary>
    private readonly global::System.Reactive.Subjects.Subject<TradingDefaultsSettingsDTO> _settingsSubject = new();

    public WickCatcherTicketViewModel(TicketDataViewModel ticketData, TicketsPurpose purpose, IExecutionAlgoHelper algoHelper)
        : base(ticketData, purpose, algoHelper)
    {
        TicketDescription = algoHelper.GetAlgoDescription(ExecutionAlgoName.WickCatcher);

        foreach (var trailCompleteLevel in Enum.GetValues<WickCatcherSensitivityLevel>())
        {
            PriceSensitivities.Add(trailCompleteLevel);
        }

        TradingDefaultsSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnSettingsChanged);
        // Sample forwards at most the latest settings once per second, so a burst of changes
        // becomes one update. ObserveOn applies that update on the main thread, and the
        // subscription ends with _disposable.
        _settingsSubject.Sample(TimeSpan.FromSeconds(1))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(UpdateSettings)
            .DisposeWith(_disposable);

        // WhenAnyValue emits the current TicketData at subscription and again on each replacement.
        // Each emission rebuilds both clip helpers from the defaults, disposes the old price
        // picker, clears the limit value and then builds a new picker for the new instrument,
        // which may be null.
        this.WhenAnyValue(x => x.TicketData)
            .Do(x =>
            {
                var defaults = TradingDefaultsSettingsService.GetTradingDefaultsClone();

                MinClipSize = new AlgoClipSizeRatioConversionHelper(x, false)
                {
                    PercentageOfTotalQuantity = defaults.WickCatcherMinClipSize
                };

                MaxClipSize = new AlgoClipSizeRatioConversionHelper(x, true)
                {
                    PercentageOfTotalQuantity = defaults.WickCatcherMaxClipSize
                };
            })
            .Select(x => x.SelectedInstrument?.Instrument)
            .Do(x => PriceLimit.PricePickerViewModel?.Dispose())
            .Do(x => PriceLimit.ParameterValue = null)
            .Do(x => PriceLimit.PricePickerViewModel = new PricePickerViewModel(x))
            .Subscribe();

        // The property path emits when any link changes, and WhereNotNull skips the cases where no
        // instrument is selected.
        this.WhenAnyValue(x => x.TicketData.SelectedInstrument.Instrument)
            .WhereNotNull()
            .Do(x =>
            {
                MinOrderValue = _executionAlgoHelper
                    .GetMinValueForAlgoInMinValueCurrency(ExecutionAlgoName.WickCatcher, x);
                MinOrderQuantity = _executionAlgoHelper
                    .GetMinQuantityForAlgoInDefaultQuantityCurrency(ExecutionAlgoName.WickCatcher, x);
            })
            .Do(x => IsReduceOnlySupported = AlgoSupportsReduceOnly(ExecutionAlgoName.WickCatcher, x))
            .Subscribe();

        this.WhenAnyValue(x => x.StalkDistance)
            .Do(_ => IsStalkDistanceValid = true)
            .Subscribe();

        this.WhenAnyValue(x => x.StalkSpeed)
            .Do(_ => IsStalkSpeedValid = true)
            .Subscribe();

        // Turning clips on or off clears both clip error flags, because TryGetTradeAction checks
        // the clip sizes only when UseMultipleClips is set.
        this.WhenAnyValue(x => x.UseMultipleClips)
            .Do(_ => MinClipSize.IsParameterValid = MaxClipSize.IsParameterValid = true)
            .Subscribe();

        // Property1 to Property5 follow the order of the five selectors, and a single false flag
        // makes the whole ticket invalid.
        this.WhenAnyValue(
            x => x.IsStalkDistanceValid,
            x => x.IsStalkSpeedValid,
            x => x.PriceLimit.IsParameterValid,
            x => x.MinClipSize.IsParameterValid,
            x => x.MaxClipSize.IsParameterValid)
            .Do(x =>
                IsTicketParametersValid =
                    x.Property1 &&
                    x.Property2 &&
                    x.Property3 &&
                    x.Property4 &&
                    x.Property5)
            .Subscribe();
    }

    public override void SetupFromTradeAction(TradeAction tradeAction)
    {
        // Only an algo action that carries WickCatcherParams is copied in; any other action leaves
        // the ticket unchanged.
        if (tradeAction is not AlgoTradeAction { Parameters: WickCatcherParams wickCatcherParams })
            return;

        StalkDistance = wickCatcherParams.StalkDistance;
        StalkSpeed = wickCatcherParams.TimeIntervalSeconds;
        // This maps the stored distance and raw sensitivity back to a level, the reverse of the
        // GetPriceSensitivity call in TryGetTradeAction.
        PriceSensitivity = WickCatcherPriceSensitivityDefaults.GetDefaultSensitivityLevel(wickCatcherParams.StalkDistance, wickCatcherParams.PriceSensitivity);
        PriceLimit.UseParameter = wickCatcherParams.LimitPrice.HasValue;
        PriceLimit.ParameterValue = wickCatcherParams.LimitPrice;
        // Clips are switched on if either size is present, but only the sizes that are present are
        // written, so a missing one keeps its helper's current value.
        UseMultipleClips = wickCatcherParams.MinOrderSize.HasValue || wickCatcherParams.MaxOrderSize.HasValue;

        if (wickCatcherParams.MinOrderSize.HasValue)
            MinClipSize.ValueInDefaultCurrency = wickCatcherParams.MinOrderSize.Value;

        if (wickCatcherParams.MaxOrderSize.HasValue)
            MaxClipSize.ValueInDefaultCurrency = wickCatcherParams.MaxOrderSize.Value;
    }

    /// <summary>
    /// A missing account instrument, account or order side ends the method at once. Field errors
    /// are instead counted so that every invalid field gets flagged. errorMessage keeps only the
    /// text from the last failing field.
    /// </summary>
    public override async Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
    {
        var errorCount = 0;
        var errorMessage = string.Empty;

        //check the validity of the ticket members individually so as to to show validation for all invalid members
        var accountInstrument = await TryGetAccountInstrument();
        if (accountInstrument == null)
            return (false, null);

        var account = await TryGetAccount();
        if (account == null)
            return (false, null);

        var wickCatcherParams = new WickCatcherParams();
        SetupDefaultAlgoParams(wickCatcherParams, accountInstrument, account);

        if (!await ValidateOrderSide(wickCatcherParams.OrderSide))
            return (false, null);

        if (!ValidateQuantity(wickCatcherParams.TotalOrderQuantity))
        {
            errorMessage = UpdateValidationMessage(nameof(wickCatcherParams.TotalOrderQuantity));
            errorCount++;
        }

        // The distance is a fraction, as the algo takes it (it refuses more than 0.5, 50%); the
        // lower bound of 0.5% is exclusive.
        if (!StalkDistance.HasValue || StalkDistance.Value <= 0.005m)
        {
            IsStalkDistanceValid = false;
            errorMessage = UpdateValidationMessage(nameof(StalkDistance));
            errorCount++;
        }
        else
        {
            wickCatcherParams.StalkDistance = StalkDistance.Value;
        }

        // The inclusive range is 3 to 60 seconds: 2.5 fails and 60 passes.
        if (!StalkSpeed.HasValue || StalkSpeed.Value < 3 || StalkSpeed.Value > 60)
        {
            IsStalkSpeedValid = false;
            errorMessage = UpdateValidationMessage(nameof(StalkSpeed));
            errorCount++;
        }
        else
        {
            // The cast drops any fraction, so 7.9 seconds is sent as 7.
            wickCatcherParams.TimeIntervalSeconds = (long)StalkSpeed.Value;
        }

        // This runs even when the distance failed, which leaves wickCatcherParams.StalkDistance at
        // its initial value, but that action is discarded by the error check below.
        wickCatcherParams.PriceSensitivity = WickCatcherPriceSensitivityDefaults.GetPriceSensitivity(wickCatcherParams.StalkDistance, PriceSensitivity);
        // A typed limit price is sent only while UseParameter is on; otherwise the algo gets null.
        wickCatcherParams.LimitPrice = PriceLimit.UseParameter ? PriceLimit.ParameterValue : null;

        // When clips are off, MinOrderSize and MaxOrderSize are left unset on the parameters.
        if (UseMultipleClips)
        {
            if (!MinClipSize.ValueInDefaultCurrency.HasValue)
            {
                MinClipSize.IsParameterValid = false;
                errorMessage = UpdateValidationMessage(nameof(MinClipSize));
                errorCount++;
            }
            else
            {
                wickCatcherParams.MinOrderSize = MinClipSize.ValueInDefaultCurrency;
            }

            if (!MaxClipSize.ValueInDefaultCurrency.HasValue)
            {
                MaxClipSize.IsParameterValid = false;
                errorMessage = UpdateValidationMessage(nameof(MaxClipSize));
                errorCount++;
            }
            else
            {
                wickCatcherParams.MaxOrderSize = MaxClipSize.ValueInDefaultCurrency;
            }
        }

        // All field errors are reported together, and the algo-level check below runs only once
        // every field has passed.
        if (errorCount > 0)
        {
            SetValidationErrorMessage(errorMessage, errorCount);
            return (false, null);
        }

        // Server-side or algo-specific rules are applied to the fully built parameters before the
        // action is created.
        if (!await ValidateAlgoParams(ExecutionAlgoName.WickCatcher, wickCatcherParams))
            return (false, null);

        var tradeAction = new AlgoTradeAction(ExecutionAlgoName.WickCatcher, wickCatcherParams, accountInstrument);
        
        return (true, tradeAction);
    }

    /// <summary>
    /// The service callback only queues the settings and returns a completed task; the real work
    /// happens in UpdateSettings after sampling.
    /// </summary>
    private Task OnSettingsChanged(TradingDefaultsSettingsDTO settingsDTO)
    {
        _settingsSubject.OnNext(settingsDTO);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null settings object is ignored. Only the clip percentages change here; the ticket's other
    /// fields keep their values.
    /// </summary>
    private void UpdateSettings(TradingDefaultsSettingsDTO settingsDTO)
    {
        if (settingsDTO == null)
            return;

        MinClipSize.PercentageOfTotalQuantity = settingsDTO.WickCatcherMinClipSize;
        MaxClipSize.PercentageOfTotalQuantity = settingsDTO.WickCatcherMaxClipSize;
    }

    public override void Dispose()
    {
        // The same OnSettingsChanged delegate that the constructor subscribed is passed, so the
        // service can remove it before the view model is torn down.
        TradingDefaultsSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnSettingsChanged);
        PriceLimit?.Dispose();

        base.Dispose();
    }
}
