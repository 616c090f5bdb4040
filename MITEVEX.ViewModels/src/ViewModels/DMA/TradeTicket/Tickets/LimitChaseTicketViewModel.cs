/*
 * Builds and validates a limit-chase algo order ticket: the chase distance, chase speed, optional
 * price limit, optional minimum chase size and optional min/max clip sizes. The constructor wires
 * reactive pipelines that rebuild the size helpers and price picker whenever the ticket data
 * changes, clear a field's error flag when the user edits it, and fold six validity flags into
 * IsTicketParametersValid. TryGetTradeAction checks every field, marks the invalid ones and
 * returns an AlgoTradeAction only when all checks pass. Trading-default changes arrive through a
 * subject and are throttled to once per second before they update the clip percentages.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using ReactiveUI.Binding.Generated;
using ReactiveUI.SourceGenerators;
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using MITEVEX.WebService.Models;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public partial class LimitChaseTicketViewModel : AlgoTicketViewModelBase
{
    public override TradeTicketType TicketType => TradeTicketType.PassiveLimitChase;

    public override OrderCreationSource? TicketCreationSource => OrderCreationSource.LimitChaseTicket;

    public override bool HasOwnTradeButtons => false;

    /// <summary>
    /// Set once in the constructor from the algo helper's description of the LimitChase algo.
    /// </summary>
    public override string TicketDescription { get; }

    #region ChaseDistance --------------------------------------------------------------------------------------------------
    [ObservableProperty] public partial decimal? ChaseDistance { get; set; }

    /// <summary>
    /// Starts true and is set false only by TryGetTradeAction; editing ChaseDistance sets it back
    /// to true.
    /// </summary>
    [ObservableProperty] public partial bool IsChaseDistanceValid { get; set; } = true;

    public string ChaseDistanceInformation { get; } = "The Chase Distance in a limit chase algo defines the maximum allowed deviation from the current best bid/offer. \r\n\r\nFor buy orders, the algo adjusts the price upward to stay within the chase distance, while for sell orders, it adjusts downward.";
    #endregion -----------------------------------------------------------------------------------------------------

    #region ChaseSpeed -----------------------------------------------------------------------------------------------------
    /// <summary>
    /// TryGetTradeAction accepts values from 3 to 60 inclusive, so 2 and 61 are rejected and 3 and
    /// 60 pass.
    /// </summary>
    [ObservableProperty] public partial decimal? ChaseSpeed { get; set; }
    [ObservableProperty] public partial bool IsChaseSpeedValid { get; set; } = true;

    public string ChaseSpeedInformation { get; } = "The number of seconds between each price refresh.";
    #endregion -----------------------------------------------------------------------------------------------------

    #region Price Limit ---------------------------------------------------------------------------------------------

    /// <summary>
    /// The price picker inside this parameter is disposed and rebuilt for each new instrument, and
    /// its value is cleared at the same time.
    /// </summary>
    [ObservableProperty]
    public partial OptionalPriceTicketParameter PriceLimit { get; private set; } = new OptionalPriceTicketParameter();

    #endregion -------------------------------------------------------------------------------------------------------

    #region Min Chase Size ---------------------------------------------------------------------------------------------

    [ObservableProperty]
    public partial OptionalTicketParameter<AlgoClipSizeConversionHelper> MinChaseSize { get; private set; } = new OptionalTicketParameter<AlgoClipSizeConversionHelper>();

    public string MinChaseSizeInformation { get; } = "When enabled, the Limit Chase algo will only adjust its price if the total quantity at the best bid or offer exceeds the specified Min Chase Size. \r\n\r\nFor BUY orders, this applies to the total quantity at best bid. \r\n\r\nFor SELL orders, this applies to the total quantity at best offer.";
    #endregion -------------------------------------------------------------------------------------------------------

    #region Clip Size ---------------------------------------------------------------------------------------------

    /// <summary>
    /// These have no inline value; the TicketData subscription in the constructor assigns both, and
    /// WhenAnyValue runs it at once on subscribe.
    /// </summary>
    [ObservableProperty] public partial AlgoClipSizeRatioConversionHelper MinClipSize { get; private set; }
    [ObservableProperty] public partial AlgoClipSizeRatioConversionHelper MaxClipSize { get; private set; }

    /// <summary>
    /// When false, TryGetTradeAction skips both clip sizes entirely, and MinOrderSize/MaxOrderSize
    /// stay unset.
    /// </summary>
    [ObservableProperty] public partial bool UseMultipleClips { get; set; } = false;

    #endregion -------------------------------------------------------------------------------------------------------

    /// <summary>
    /// Buffers settings pushes from the settings service so the constructor's Sample pipeline can
    /// forward only the latest one each second.
    /// </summary>
    private Subject<TradingDefaultsSettingsDTO> _settingsSubject = new Subject<TradingDefaultsSettingsDTO>();

    public LimitChaseTicketViewModel(TicketDataViewModel ticketData, TicketsPurpose purpose, IExecutionAlgoHelper algoHelper) : base(ticketData, purpose, algoHelper)
    {
        TicketDescription = algoHelper.GetAlgoDescription(ExecutionAlgoName.LimitChase);

        // Registration is undone in Dispose with the same handler, so both calls must pass
        // OnSettingsChanged.
        TradingDefaultsSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subject, OnSettingsChanged);

        // Sample drops all but the newest settings within each one-second window, and ObserveOn
        // moves UpdateSettings onto the UI thread before it touches bound properties.
        _settingsSubject.Sample(TimeSpan.FromSeconds(1)).ObserveOn(RxApp.MainThreadScheduler).Do(UpdateSettings).Subscribe().DisposeWith(_disposable);

        // On each TicketData change the size helpers are rebuilt for the new data with fresh
        // default percentages. The old price picker is then disposed before a new one is created
        // for the selected instrument, which may be null. This runs before the later
        // subscriptions, which read MinChaseSize.ParameterValue and the clip helpers.
        this.WhenAnyValue(x => x.TicketData).Do(x =>
        {
            var settings = TradingDefaultsSettingsService.GetTradingDefaultsClone();

            MinChaseSize.ParameterValue = new AlgoClipSizeConversionHelper(x);

            MinClipSize = new AlgoClipSizeRatioConversionHelper(x, isMaxClipSize: false) { PercentageOfTotalQuantity = settings.LimitChaseMinClipSize };
            MaxClipSize = new AlgoClipSizeRatioConversionHelper(x, isMaxClipSize: true) { PercentageOfTotalQuantity = settings.LimitChaseMaxClipSize };
        })
        .Select(x => x.SelectedInstrument?.Instrument)
        .Do(x => PriceLimit.PricePickerViewModel?.Dispose())
        .Do(x => PriceLimit.ParameterValue = null)
        .Do(x => PriceLimit.PricePickerViewModel = new PricePickerViewModel(x))
        .Subscribe()
        .DisposeWith(_disposable);

        // WhereNotNull skips emissions with no instrument, so the minimums and reduce-only support
        // keep their last values until an instrument is chosen.
        this.WhenAnyValue(x => x.TicketData.SelectedInstrument.Instrument).WhereNotNull()
            .Do(x =>
            {
                MinOrderValue = _executionAlgoHelper.GetMinValueForAlgoInMinValueCurrency(ExecutionAlgoName.LimitChase, x);
                MinOrderQuantity = _executionAlgoHelper.GetMinQuantityForAlgoInDefaultQuantityCurrency(ExecutionAlgoName.LimitChase, x);
            })
            .Do(x =>
            {
                IsReduceOnlySupported = AlgoSupportsReduceOnly(ExecutionAlgoName.LimitChase, x);
            })
            .Subscribe()
            .DisposeWith(_disposable);

        // These four pipelines clear an error flag as soon as the user changes the matching input,
        // so a red field resets on edit rather than on the next submit.
        this.WhenAnyValue(x => x.ChaseDistance).Do(_ =>
        {
            IsChaseDistanceValid = true;
        })
        .Subscribe()
        .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.ChaseSpeed).Do(_ =>
        {
            IsChaseSpeedValid = true;
        })
        .Subscribe()
        .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.MinChaseSize.UseParameter).Do(_ =>
        {
            MinChaseSize.ParameterValue.IsParameterValid = true;
        })
        .Subscribe()
        .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.UseMultipleClips).Do(_ =>
        {
            MinClipSize.IsParameterValid = MaxClipSize.IsParameterValid = true;
        })
        .Subscribe()
        .DisposeWith(_disposable);

        // The ticket is valid only while all six flags are true; a single false flag, such as an
        // empty chase speed after submit, makes the whole ticket invalid.
        this.WhenAnyValue(x => x.IsChaseDistanceValid, x => x.IsChaseSpeedValid, x => x.PriceLimit.IsParameterValid, x => x.MinChaseSize.ParameterValue.IsParameterValid, x => x.MinClipSize.IsParameterValid, x => x.MaxClipSize.IsParameterValid).Do(x =>
        {
            IsTicketParametersValid = (x.Property1 && x.Property2 && x.Property3 && x.Property4 && x.Property5 && x.Property6);
        })
        .Subscribe()
        .DisposeWith(_disposable);
    }

    public override void SetupFromTradeAction(TradeAction tradeAction)
    {
        // Actions that are not limit-chase algo actions are ignored and leave the ticket
        // unchanged.
        if (tradeAction is not AlgoTradeAction algoAction ||
            algoAction.Parameters is not LimitChaseParams limitChaseParams)
            return;

        ChaseDistance = limitChaseParams.ChaseDistance;
        ChaseSpeed = limitChaseParams.TimeIntervalSeconds;

        // UseParameter is set from whether a value exists, so a null LimitPrice turns the price
        // limit off and also clears its value.
        PriceLimit.UseParameter = limitChaseParams.LimitPrice.HasValue;
        PriceLimit.ParameterValue = limitChaseParams.LimitPrice;

        MinChaseSize.UseParameter = limitChaseParams.MinChaseSize.HasValue;
        if (limitChaseParams.MinChaseSize.HasValue)
        {
            MinChaseSize.ParameterValue.ValueInDefaultCurrency = limitChaseParams.MinChaseSize.Value;
        }

        // Either bound alone turns clips on; the other clip helper then keeps its current value.
        UseMultipleClips = limitChaseParams.MinOrderSize.HasValue || limitChaseParams.MaxOrderSize.HasValue;

        if (limitChaseParams.MinOrderSize.HasValue)
        {
            MinClipSize.ValueInDefaultCurrency = limitChaseParams.MinOrderSize.Value;
        }
        if (limitChaseParams.MaxOrderSize.HasValue)
        {
            MaxClipSize.ValueInDefaultCurrency = limitChaseParams.MaxOrderSize.Value;
        }
    }

    public override async Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
    {
        const int MIN_CHASE_SPEED_SECONDS = 3;
        const int MAX_CHASE_SPEED_SECONDS = 60;
        // Field checks count errors instead of returning early, so every invalid field is marked
        // in one pass.
        int errorCount = 0;
        var errorMessage = string.Empty;

        // Missing account data returns straight away, before any field is checked or marked.
        var accInstr = await TryGetAccountInstrument();
        if (accInstr == null)
            return (false, null);

        var account = await TryGetAccount();
        if (account == null)
            return (false, null);

        LimitChaseParams limitChaseParams = new LimitChaseParams();

        SetupDefaultAlgoParams(limitChaseParams, accInstr, account);

        // A rejected side also returns early, with no error count or message set here.
        if (!await ValidateOrderSide(limitChaseParams.OrderSide))
        {
            return (false, null);
        }

        if (!ValidateQuantity(limitChaseParams.TotalOrderQuantity))
        {
            // errorMessage holds whatever the most recent UpdateValidationMessage call returned.
            errorMessage = UpdateValidationMessage(nameof(limitChaseParams.TotalOrderQuantity), "");
            errorCount++;
        }
        
        // The distance is a fraction in the ticket's (0-5%) range: 0 to 0.05 inclusive, so 1 %
        // (0.01) passes and 6 % (0.06) is rejected.
        if (ChaseDistance is null or < 0m or > 0.05m)
        {
            IsChaseDistanceValid = false;
            errorMessage = UpdateValidationMessage(nameof(ChaseDistance), "");
            errorCount++;
        }
        else
        {
            limitChaseParams.ChaseDistance = ChaseDistance;
        }

        if (ChaseSpeed == null || ChaseSpeed < MIN_CHASE_SPEED_SECONDS || ChaseSpeed > MAX_CHASE_SPEED_SECONDS)
        {
            IsChaseSpeedValid = false;
            errorMessage = UpdateValidationMessage(nameof(ChaseSpeed), "");
            errorCount++;
        }
        else
        {
            // The cast truncates toward zero, so an accepted speed of 3.7 is sent as 3 seconds.
            limitChaseParams.TimeIntervalSeconds = (long)(ChaseSpeed ?? 1);
        }

        // An enabled price limit without a value is an error; a disabled one leaves LimitPrice
        // unset.
        if (PriceLimit.UseParameter)
        {
            if (PriceLimit.ParameterValue is null)
            {
                PriceLimit.IsParameterValid = false;
                errorMessage = UpdateValidationMessage(nameof(PriceLimit), "");
                errorCount++;
            }
            else
            {
                limitChaseParams.LimitPrice = PriceLimit.ParameterValue;
            }
        }

        if (MinChaseSize.UseParameter)
        {
            // Both null and zero count as missing, so an enabled minimum chase size must be a
            // non-zero value.
            if (MinChaseSize.ParameterValue.ValueInDefaultCurrency == null || MinChaseSize.ParameterValue.ValueInDefaultCurrency == 0m)
            {
                MinChaseSize.ParameterValue.IsParameterValid = false;
                errorMessage = UpdateValidationMessage(nameof(MinChaseSize), "");
                errorCount++;
            }
            else
            {
                limitChaseParams.MinChaseSize = MinChaseSize.ParameterValue.ValueInDefaultCurrency;
            }
        }

        if (UseMultipleClips)
        {
            bool clipSizeError = false;
            // Both clip sizes are checked so that each one can be marked invalid, yet together
            // they add only one to errorCount. A valid bound is still written to the params even
            // when the other fails.
            if (MinClipSize.ValueInDefaultCurrency == null || MinClipSize.ValueInDefaultCurrency == 0m)
            {
                MinClipSize.IsParameterValid = false;
                clipSizeError = true;
            }
            else
            {
                limitChaseParams.MinOrderSize = MinClipSize.ValueInDefaultCurrency;
            }

            if (MaxClipSize.ValueInDefaultCurrency == null || MaxClipSize.ValueInDefaultCurrency == 0m)
            {
                MaxClipSize.IsParameterValid = false;
                clipSizeError = true;
            }
            else
            {
                limitChaseParams.MaxOrderSize = MaxClipSize.ValueInDefaultCurrency;
            }

            if (clipSizeError)
            {
                errorMessage = UpdateValidationMessage("Max / Min Clip Sizes", "");
                errorCount++;
            }
        }

        // Any field error stops the method here, so ValidateAlgoParams runs only for parameters
        // that passed every local check.
        if (errorCount > 0)
        {
            SetValidationErrorMessage(errorMessage, errorCount);
            return (false, null);
        }

        if (!await ValidateAlgoParams(ExecutionAlgoName.LimitChase, limitChaseParams))
        {
            return (false, null);
        }

        return (true, new AlgoTradeAction(ExecutionAlgoName.LimitChase, limitChaseParams, accInstr));
    }

    /// <summary>
    /// Only queues the settings on the subject; the actual update happens later in UpdateSettings,
    /// on the UI thread.
    /// </summary>
    private Task OnSettingsChanged(TradingDefaultsSettingsDTO settingsDTO)
    {
        _settingsSubject.OnNext(settingsDTO);
        return Task.CompletedTask;
    }

    private void UpdateSettings(TradingDefaultsSettingsDTO settingsDTO)
    {
        // A null push is ignored, so the clip percentages keep their previous values.
        if (settingsDTO == null)
            return;

        // This changes only the percentages on the current helpers; they are not rebuilt as they
        // are when TicketData changes.
        MinClipSize.PercentageOfTotalQuantity = settingsDTO.LimitChaseMinClipSize;
        MaxClipSize.PercentageOfTotalQuantity = settingsDTO.LimitChaseMaxClipSize;
    }

    public override void Dispose()
    {
        // Unregistering first stops new settings pushes from reaching the subject while the rest
        // of the ticket is torn down.
        TradingDefaultsSettingsService.SubscribeToSettingsChanged(SWSubscribeType.UnSubscribe, OnSettingsChanged);

        PriceLimit?.Dispose();
        base.Dispose();
    }
}
