/*
 * Shows a wick-catcher algorithm's parameters for display. The constructor copies the values from
 * the params object once, then subscribes twice to the base class's bid stream to keep
 * user-currency versions of both clip sizes current. Each conversion result is moved onto the main
 * thread and bound to a property, and the subscriptions are disposed with the base class's
 * disposables.
 */
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using ReactiveUI;

public partial class WickCatcherParametersViewModel : AlgoParametersViewModelBase
{
    public override ExecutionAlgoName AlgoName => ExecutionAlgoName.WickCatcher;
    public string TimeInterval { get; }
    public decimal ChaseDistance { get; }
    public decimal PriceSensitivity { get; }
    public decimal? PriceLimit { get; }
    public decimal? MinClipSize { get; }
    public decimal? MaxClipSize { get; }

    [ObservableProperty]
    public partial decimal? MinClipSizeUserCurrency { get; private set; }

    [ObservableProperty]
    public partial decimal? MaxClipSizeUserCurrency { get; private set; }

    public WickCatcherParametersViewModel(WickCatcherParams algoParam) : base(algoParam)
    {
        // For example, an interval of 30 seconds is shown as "30s".
        TimeInterval = $"{algoParam.TimeIntervalSeconds}s";
        ChaseDistance = algoParam.StalkDistance;
        PriceSensitivity = algoParam.PriceSensitivity;
        PriceLimit = algoParam.LimitPrice;
        // The sign is dropped, so -5 becomes 5, while null stays null instead of becoming zero.
        MinClipSize = algoParam.MinOrderSize is null ? null : Math.Abs(algoParam.MinOrderSize.Value);
        MaxClipSize = algoParam.MaxOrderSize is null ? null : Math.Abs(algoParam.MaxOrderSize.Value);

        // SelectMany starts each async conversion without waiting for the previous one, so results
        // can arrive out of bid order. ObserveOn keeps the property change notifications on the UI
        // thread.
        UserCurrencyBidStream
            .SelectMany(async x => await GetUserCurrencyFromDefaultQuantityCurrency(_instrument, x.bestBid, MinClipSize))
            .ObserveOn(RxApp.MainThreadScheduler)
            .BindTo(this, x => x.MinClipSizeUserCurrency)
            .DisposeWith(_disposables);
        UserCurrencyBidStream
            .SelectMany(async x => await GetUserCurrencyFromDefaultQuantityCurrency(_instrument, x.bestBid, MaxClipSize))
            .ObserveOn(RxApp.MainThreadScheduler)
            .BindTo(this, x => x.MaxClipSizeUserCurrency)
            .DisposeWith(_disposables);
    }
}
