/*
 * Drives the form for a time-sliced execution algo. It holds the total duration, clip count and
 * clip frequency, plus optional max slippage, limit price and would-fill price and the order type,
 * and turns them into an AlgoTradeAction. Reactive pipelines set up in the constructor rebuild the
 * clip helper and price pickers when the ticket data changes, and refresh the algo minimums per
 * instrument. They also keep the shown clip frequency in step with duration and clip count, and
 * fold the field validity flags into IsTicketParametersValid. SetupFromTradeAction fills the form
 * from saved params, and TryGetTradeAction reads it back.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using ReactiveUI.Binding;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public partial class TimeSliceTicketViewModel : AlgoTicketViewModelBase
{
    /// <summary>
    /// A zero span counts as unset: UpdateClipFrequency blanks the frequency for it and
    /// TryGetTradeAction reports it as an error.
    /// </summary>
    [ObservableProperty] public partial TimeSpan TotalTimeSpan { get; set; } = TimeSpan.Zero;
    /// <summary>
    /// Reset to true on every TotalTimeSpan change by the constructor pipeline, and set false only
    /// by TryGetTradeAction when the whole-second span is zero.
    /// </summary>
    [ObservableProperty] public partial bool IsTotalTimeSpanValid { get; private set; } = true;
    /// <summary>
    /// Replaced whenever TicketData changes; each new instance copies the previous NumberOfClips,
    /// so the user's clip count survives the swap.
    /// </summary>
    [ObservableProperty] public partial AlgoNumberOfClipsConversionHelperFomattedValue ClipHelper { get; private set; }
    [ObservableProperty]
    public partial AlgoClipFrequencyConversionHelperFormattedValue FrequencyHelper { get; private set; } =
        new();
    [ObservableProperty] private bool _randomiseClips;
    [ObservableProperty] public partial OptionalTicketParameter<decimal?> MaxSlippage { get; private set; } = new();
    [ObservableProperty] public partial OptionalPriceTicketParameter PriceLimit { get; private set; } = new();
    [ObservableProperty] public partial OptionalPriceTicketParameter WouldFillPrice { get; private set; } = new();
    [ObservableProperty] private TimeSliceOrderTypes _selectedOrderType;

    public ObservableCollection<TimeSliceOrderTypes> OrderTypes { get; } = new();
    public ObservableCollection<decimal> QuickFillNumberOfClips { get; } = new() { 5, 25, 50, 75, 100 };

    public override TradeTicketType TicketType => TradeTicketType.TimeSlice;
    public override OrderCreationSource? TicketCreationSource => OrderCreationSource.TimeSlice;
    public override bool HasOwnTradeButtons => false;
    public override string TicketDescription { get; }
    public string TimeIntervalInformation { get; } = "Time interval between individual clips determined by user inputs";

    public TimeSliceTicketViewModel(TicketDataViewModel ticketData, TicketsPurpose purpose,
        IExecutionAlgoHelper algoHelper)
        : base(ticketData, purpose, algoHelper)
    {
        TicketDescription = algoHelper.GetAlgoDescription(ExecutionAlgoName.Timeslice);
        // Every TimeSliceOrderTypes value is offered, in enum declaration order.
        foreach (var field in Enum.GetValues<TimeSliceOrderTypes>())
            OrderTypes.Add(field);

        // The order of the steps matters. The clip helper is rebuilt first, with bounds of 2 to
        // 100 clips. Then the old price pickers are disposed and both price values cleared before
        // new pickers are created for the new instrument, so a price picked for one instrument is
        // not carried to another.
        this.WhenAnyValue(x => x.TicketData)
            .Do(x => ClipHelper = new AlgoNumberOfClipsConversionHelperFomattedValue(x)
            {
                NumberOfClips = this.ClipHelper?.NumberOfClips,
                MaxNumberOfClips = 100,
                MinNumberOfClips = 2
            })
            .Select(x => x.SelectedInstrument?.Instrument)
            .Do(x => PriceLimit.PricePickerViewModel?.Dispose())
            .Do(x => WouldFillPrice.PricePickerViewModel?.Dispose())
            .Do(x => WouldFillPrice.ParameterValue = null)
            .Do(x => PriceLimit.ParameterValue = null)
            .Do(x => PriceLimit.PricePickerViewModel = new PricePickerViewModel(x))
            .Do(x => WouldFillPrice.PricePickerViewModel = new PricePickerViewModel(x))
            .Subscribe().DisposeWith(_disposable);

        // WhereNotNull skips emissions while no instrument is selected, so the previous minimums
        // and reduce-only flag stay in place until one is chosen.
        this.WhenAnyValue(x => x.TicketData.SelectedInstrument.Instrument)
            .WhereNotNull()
            .Do(x =>
            {
                MinOrderValue =
                    _executionAlgoHelper.GetMinValueForAlgoInMinValueCurrency(ExecutionAlgoName.Timeslice, x);
                MinOrderQuantity = _executionAlgoHelper.GetMinQuantityForAlgoInDefaultQuantityCurrency(
                    ExecutionAlgoName.Timeslice, x);
            })
            .Do(x => IsReduceOnlySupported = AlgoSupportsReduceOnly(ExecutionAlgoName.Timeslice, x))
            .Subscribe().DisposeWith(_disposable);
        
        // CombineLatest emits only after both streams have a value; WhenAnyValue emits the current
        // value on subscribe, so the frequency is computed at once. Because the path goes through
        // ClipHelper, it follows each replacement helper's NumberOfClips.
        this.WhenAnyValue(x => x.TotalTimeSpan)
            .Do(_ => IsTotalTimeSpanValid = true)
            .CombineLatest(this.WhenAnyValue(x => x.ClipHelper.NumberOfClips))
            .Subscribe(x =>
            {
                UpdateClipFrequency(x.Item1, x.Item2);
            }).DisposeWith(_disposable);
        
        // The ticket is valid only when all five flags are true, so one failing field, such as an
        // enabled but empty slippage flagged on submit, makes the whole ticket invalid.
        this.WhenAnyValue(
                x => x.IsTotalTimeSpanValid,
                x => x.ClipHelper.IsParameterValid,
                x => x.MaxSlippage.IsParameterValid,
                x => x.PriceLimit.IsParameterValid,
                x => x.WouldFillPrice.IsParameterValid)
            .Do(x => IsTicketParametersValid =
                x.Property1 && x.Property2 && x.Property3 && x.Property4 && x.Property5
            )
            .Subscribe().DisposeWith(_disposable);
        // Seeded after the pipelines exist. UseParameter is left untouched, so the value is sent
        // only once the user enables slippage.
        MaxSlippage.ParameterValue = UISettingsService.GetUISettingsClone().MaxSlippageForMarketOrders;
        
    }
    
    public override void SetupFromTradeAction(TradeAction tradeAction)
    {
        // Actions that are not algo actions carrying TimeSliceParams are ignored, leaving the form
        // unchanged.
        if (tradeAction is not AlgoTradeAction algoTradeAction ||
            algoTradeAction.Parameters is not TimeSliceParams timeSlicePars)
        {
            return;
        }

        TotalTimeSpan = TimeSpan.FromSeconds(timeSlicePars.TotalTimeSpanInSeconds);
        ClipHelper.NumberOfClips = timeSlicePars.NumberOfClips;
        SelectedOrderType = timeSlicePars.OrderType;
        // Only whether variability was nonzero is restored; the exact SizeVariability figure is
        // dropped and TimeVariability is not read.
        RandomiseClips = timeSlicePars.SizeVariability > 0;
        // Each optional parameter is switched on exactly when its saved value is non-null.
        MaxSlippage.UseParameter = timeSlicePars.MaxSlippage != null;
        MaxSlippage.ParameterValue = timeSlicePars.MaxSlippage;
        PriceLimit.UseParameter = timeSlicePars.LimitPrice != null;
        PriceLimit.ParameterValue = timeSlicePars.LimitPrice;
        WouldFillPrice.UseParameter = timeSlicePars.WouldFillPrice != null;
        WouldFillPrice.ParameterValue = timeSlicePars.WouldFillPrice;
    }
    
    /// <summary>
    /// Missing account instrument, missing account or a failed side check returns at once. Field
    /// errors are counted instead, so every bad field is flagged in one pass, though errorMessage
    /// keeps only the last one. Algo-level validation runs only when no field failed.
    /// </summary>
    public override async Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
    {
        var errorMessage = string.Empty;
        var errorCount = 0;

        var accountInstrument = await TryGetAccountInstrument();
        if (accountInstrument == null)
            return (false, null);

        var account = await TryGetAccount();
        if (account == null)
            return (false, null);

        var parameters = new TimeSliceParams();
        SetupDefaultAlgoParams(parameters, accountInstrument, account);

        if (!await ValidateOrderSide(parameters.OrderSide))
            return (false, null);
        
        if (!ValidateQuantity(parameters.TotalOrderQuantity))
        {
            errorMessage = UpdateValidationMessage(nameof(parameters.TotalOrderQuantity), "");
            ++errorCount;
        }
        
        // Truncates to whole seconds: 0.8 s becomes 0 and is rejected, while 90.9 s is sent as 90.
        var totalTimeSpanInSeconds = (int)TotalTimeSpan.TotalSeconds;
        if (totalTimeSpanInSeconds == 0)
        {
            IsTotalTimeSpanValid = false;
            errorMessage = UpdateValidationMessage(nameof(TotalTimeSpan), "");
            ++errorCount;
        }
        parameters.TotalTimeSpanInSeconds = totalTimeSpanInSeconds;
        
        if (ClipHelper.NumberOfClips == null || ClipHelper.NumberOfClips.Value == 0)
        {
            ClipHelper.IsParameterValid = false;
            errorMessage = UpdateValidationMessage(nameof(ClipHelper.NumberOfClips), "");
            ++errorCount;
        }
        // Clip size is read even when the clip count was just flagged invalid; the params are
        // thrown away in that case because errorCount is above zero.
        parameters.IndividualOrderQuantity = ClipHelper.GetClipSizeToTrade();
        
        parameters.OrderType = SelectedOrderType;
        // Size and time variability both follow the one RandomiseClips switch.
        parameters.SizeVariability = GetVariability(RandomiseClips);
        parameters.TimeVariability = GetVariability(RandomiseClips);
        
        // An enabled but empty parameter is an error; a disabled one leaves its params field at
        // its default, whatever value was entered.
        if (MaxSlippage.UseParameter)
        {
            if (MaxSlippage.ParameterValue == null)
            {
                MaxSlippage.IsParameterValid = false;
                errorMessage = UpdateValidationMessage(nameof(MaxSlippage), "");
                ++errorCount;
            }
            else
            {
                parameters.MaxSlippage = MaxSlippage.ParameterValue;
            }
        }

        if (PriceLimit.UseParameter)
        {
            if (PriceLimit.ParameterValue == null)
            {
                PriceLimit.IsParameterValid = false;
                errorMessage = UpdateValidationMessage(nameof(PriceLimit), "");
                ++errorCount;
            }
            else
            {
                parameters.LimitPrice = PriceLimit.ParameterValue;
            }
        }
        
        if (WouldFillPrice.UseParameter)
        {
            if (WouldFillPrice.ParameterValue == null)
            {
                WouldFillPrice.IsParameterValid = false;
                errorMessage = UpdateValidationMessage(nameof(WouldFillPrice), "");
                ++errorCount;
            }
            else
            {
                parameters.WouldFillPrice = WouldFillPrice.ParameterValue;
            }
        }

        if (errorCount > 0)
        {
            SetValidationErrorMessage(errorMessage, errorCount);
            return (false, null);
        }

        if (!await ValidateAlgoParams(ExecutionAlgoName.Timeslice, parameters))
            return (false, null);
        
        return (true, new AlgoTradeAction(ExecutionAlgoName.Timeslice, parameters, accountInstrument));
    }
    
    [RelayCommand]
    private async Task UpdateNumberOfClipsFromClipFrequency(decimal clipFrequencyRaw)
    {
        try
        {
            // No clip count can be derived without a duration, so the entry is ignored until
            // TotalTimeSpan is set.
            if (TotalTimeSpan == TimeSpan.Zero)
            {
                return;
            }
            
            // The unit "mins" means minutes; any other selection is read as seconds.
            var clipFrequency = FrequencyHelper.SelectedCurrency == "mins"
                ? TimeSpan.FromMinutes((double)clipFrequencyRaw)
                : TimeSpan.FromSeconds((double)clipFrequencyRaw);
            if (clipFrequency == TimeSpan.Zero)
            {
                return;
            }
            
            // For a 10-minute total and a 30-second frequency this gives 600 / 30 = 20 clips. For
            // 7 minutes it gives 600 / 420 ≈ 1.43, which Convert.ToInt32 rounds to 1.
            var numberOfClips = Convert.ToInt32(TotalTimeSpan.TotalSeconds / clipFrequency.TotalSeconds);
            ClipHelper.NumberOfClips = numberOfClips;
        }
        catch (Exception ex)
        {
            // Exceptions, such as an overflow converting a huge ratio from a tiny frequency, are
            // logged and not rethrown to the command.
            await GlobalServices.Logger.Error(ex, nameof(UpdateNumberOfClipsFromClipFrequency));
        }
    }

    private void UpdateClipFrequency(TimeSpan totalTime, int? numberOfClips)
    {
        if (totalTime == TimeSpan.Zero)
        {
            FrequencyHelper.ValueInDefaultCurrency = null;
            return;
        }
        
        if (numberOfClips == null || numberOfClips == 0)
        {
            FrequencyHelper.ValueInDefaultCurrency = null;
            return;
        }
        
        // The frequency is always given in minutes: 15 minutes over 6 clips gives 2.5.
        var clipFrequency = totalTime.TotalMinutes / numberOfClips.Value;
        FrequencyHelper.ValueInDefaultCurrency = (decimal)clipFrequency;
    }
    
    /// <summary>
    /// Only the price parameters, which own their price pickers, are disposed here; the
    /// subscriptions were registered with _disposable before base.Dispose runs.
    /// </summary>
    public override void Dispose()
    {
        PriceLimit?.Dispose();
        WouldFillPrice?.Dispose();
        base.Dispose();
    }
}
