/*
 * Shows a limit-chase order's parameters read-only, converting each from LimitChaseParams into
 * display form. It then sets up three identical pipelines on UserCurrencyBidStream. On each
 * emission, every pipeline converts one size (minimum chase, minimum clip or maximum clip) at that
 * emission's best bid. The result goes back to the UI thread and is bound to the matching
 * *UserCurrency property. All three subscriptions end when _disposables is disposed.
 */
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using ReactiveUI;

public partial class LimitChaseParametersViewModel : AlgoParametersViewModelBase
{
    public LimitChaseParametersViewModel(LimitChaseParams algoParam)
        : base(algoParam)
    {
        PriceLimit = algoParam.LimitPrice;
        // Formats the raw seconds directly rather than through TimeUtils, so 30 becomes "30s".
        TimeInterval = $"{algoParam.TimeIntervalSeconds}s";
        // A null chase distance displays as 0.
        ChaseDistance = algoParam.ChaseDistance ?? 0;
        MinChaseSize = algoParam.MinChaseSize;
        // Null stays null, so an unset minimum order size is not shown as zero. A set value loses
        // its sign, so -10 becomes 10.
        MinClipSize = algoParam.MinOrderSize.HasValue ? Math.Abs(algoParam.MinOrderSize.Value) : null;
        MaxClipSize = algoParam.MaxOrderSize.HasValue ? Math.Abs(algoParam.MaxOrderSize.Value) : null;

        // SelectMany emits results in the order the conversions complete, not the order the bids
        // arrive.
        UserCurrencyBidStream
            .SelectMany(async x => await GetUserCurrencyFromDefaultQuantityCurrency(_instrument, x.bestBid, MinChaseSize))
            .ObserveOn(RxApp.MainThreadScheduler)
            .BindTo(this, x => x.MinChaseSizeUserCurrency)
            .DisposeWith(_disposables);

        UserCurrencyBidStream
            .SelectMany(async x =>
                await GetUserCurrencyFromDefaultQuantityCurrency(_instrument, x.bestBid, MinClipSize))
            .ObserveOn(RxApp.MainThreadScheduler)
            .BindTo(this, x => x.MinClipSizeUserCurrency)
            .DisposeWith(_disposables);

        UserCurrencyBidStream
            .SelectMany(async x =>
                await GetUserCurrencyFromDefaultQuantityCurrency(_instrument, x.bestBid, MaxClipSize))
            .ObserveOn(RxApp.MainThreadScheduler)
            .BindTo(this, x => x.MaxClipSizeUserCurrency)
            .DisposeWith(_disposables);
    }

    public override ExecutionAlgoName AlgoName => ExecutionAlgoName.LimitChase;

    public decimal? PriceLimit { get; }

    public string TimeInterval { get; }

    public decimal ChaseDistance { get; }

    public decimal? MinChaseSize { get; }

    public decimal? MinClipSize { get; }

    public decimal? MaxClipSize { get; }

    /// <summary>
    /// The generated setter raises change notification. It is private, so only the bindings above
    /// assign it.
    /// </summary>
    [ObservableProperty] public partial decimal? MinChaseSizeUserCurrency { get; private set; }
    [ObservableProperty] public partial decimal? MinClipSizeUserCurrency { get; private set; }
    [ObservableProperty] public partial decimal? MaxClipSizeUserCurrency { get; private set; }
}
