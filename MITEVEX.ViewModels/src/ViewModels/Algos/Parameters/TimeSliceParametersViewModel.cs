/*
 * Shows a time-slice order's parameters read-only. The constructor turns the total duration and
 * interval into display strings through TimeUtils, and copies the clip, order type and pricing
 * fields. One pipeline on UserCurrencyBidStream converts ClipSize at each emission's best bid and
 * binds the result to ClipSizeUserCurrency on the UI thread. That subscription ends when
 * _disposables is disposed.
 */
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using ReactiveUI;

public partial class TimeSliceParametersViewModel : AlgoParametersViewModelBase
{
    public TimeSliceParametersViewModel(TimeSliceParams timeSliceParams)
        : base(timeSliceParams)
    {
        // Seconds become a TimeSpan before formatting, so 90 gives a span of one minute thirty
        // seconds.
        TotalTimeSpan = TimeUtils.GetTimeStringFromSpan(TimeSpan.FromSeconds(timeSliceParams.TotalTimeSpanInSeconds));
        NumberOfClips = timeSliceParams.NumberOfClips;
        // Math.Abs makes a negative quantity such as -200 display as 200.
        ClipSize = Math.Abs(timeSliceParams.IndividualOrderQuantity);
        TimeInterval = TimeUtils.GetTimeStringFromSpan(TimeSpan.FromSeconds(timeSliceParams.TimeIntervalInSeconds));
        // True whenever SizeVariability has a value, even zero.
        RandomiseClips = timeSliceParams.SizeVariability.HasValue;
        OrderType = timeSliceParams.OrderType;
        MaxSlippage = timeSliceParams.MaxSlippage;
        PriceLimit = timeSliceParams.LimitPrice;
        WouldFillPrice = timeSliceParams.WouldFillPrice;

        // SelectMany emits each converted amount as its task completes. ObserveOn then moves it to
        // the UI thread, where the bound property raises change notification.
        UserCurrencyBidStream
            .SelectMany(async x => await GetUserCurrencyFromDefaultQuantityCurrency(_instrument, x.bestBid, ClipSize))
            .ObserveOn(RxApp.MainThreadScheduler)
            .BindTo(this, x => x.ClipSizeUserCurrency)
            .DisposeWith(_disposables);
    }

    public override ExecutionAlgoName AlgoName => ExecutionAlgoName.TimeSlice;

    public string TotalTimeSpan { get; }

    public int NumberOfClips { get; }

    public decimal ClipSize { get; }

    public string TimeInterval { get; }

    public bool RandomiseClips { get; }

    public TimeSliceOrderTypes OrderType { get; }

    public decimal? MaxSlippage { get; }

    public decimal? PriceLimit { get; }

    public decimal? WouldFillPrice { get; }

    [ObservableProperty] public partial decimal? ClipSizeUserCurrency { get; private set; }
}
