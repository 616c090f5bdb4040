/*
 * Turns an adaptive-chase parameter set into read-only display values, and keeps the two clip
 * sizes restated in the user's currency. The constructor copies the plain fields once. It then
 * subscribes twice to UserCurrencyBidStream, which comes from the base class. On each bid update,
 * an async conversion of one clip size runs, its result is moved to the UI thread, and it is
 * written into the matching observable property. Both subscriptions are tied to _disposables, so
 * they end when the base disposes them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using ReactiveUI;
using global::System.Reactive.Linq;
using global::System.Reactive.Disposables.Fluent;

public partial class AdaptiveChaseParametersViewModel : AlgoParametersViewModelBase
{
    public override ExecutionAlgoName AlgoName => ExecutionAlgoName.AdaptiveChase;

    public string Strategy { get; }
    public decimal ChaseDistance { get; }
    public decimal MinClipSize { get; }
    public decimal MaxClipSize { get; }
    public decimal? PriceLimit { get; }
    public decimal? WouldFillPrice { get; }
    public string LockoutPeriod { get; }
    public bool IsPostOnly { get; }

    [ObservableProperty] public partial decimal? MinClipSizeUserCurrency { get; private set; }
    [ObservableProperty] public partial decimal? MaxClipSizeUserCurrency { get; private set; }

    public AdaptiveChaseParametersViewModel(AdaptiveChaseParams algoParam) : base(algoParam)
    {
        // When the UI dictionary has no "AlgoStrategy" entry, the label falls back to "Override".
        Strategy = algoParam.ConvenienceDictionaryForUserInterface.TryGetValue("AlgoStrategy", out var on) ? on : "Override";
        ChaseDistance = algoParam.ChaseDistance;
        // Sizes are shown without sign, so an order size of -5 displays as 5.
        MinClipSize = Math.Abs(algoParam.MinOrderSize);
        MaxClipSize = Math.Abs(algoParam.MaxOrderSize);
        PriceLimit = algoParam.LimitPrice;
        WouldFillPrice = algoParam.WouldFillPrice;
        // A missing lockout period, or a null result from the time formatter, both give an empty
        // string.
        LockoutPeriod = algoParam.LockoutPeriod.HasValue ? TimeUtils.GetTimeStringFromSpan(algoParam.LockoutPeriod.Value) ?? "" : string.Empty;
        IsPostOnly = algoParam.PostOnly;

        // Each best-bid update converts MinClipSize at that bid. ObserveOn is needed because
        // BindTo sets a change-notifying property that the view reads.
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
