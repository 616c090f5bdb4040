/*
 * Shows a scale order's parameters read-only: clip count, size, price bounds, distribution and
 * off-book flag. ClipSizeUserCurrency is recalculated on every UserCurrencyBidStream emission by
 * converting ClipSize at that emission's best bid. The result is bound on the UI thread, and the
 * subscription ends when _disposables is disposed.
 */
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using ReactiveUI;

public partial class ScaleParametersViewModel : AlgoParametersViewModelBase
{
    public ScaleParametersViewModel(ScaleParams algoParam)
        : base(algoParam)
    {
        NumberOfClips = algoParam.NumberOfClips;
        // The absolute value makes the clip size display as positive whatever its sign in the
        // params.
        ClipSize =  Math.Abs(algoParam.IndividualOrderQuantity);
        UpperPriceBound = algoParam.UpperPrice;
        LowerPriceBound = algoParam.LowerPrice;
        // Stored as text so the view can show it without knowing the distribution type.
        Distribution = algoParam.DistributionType.ToString();
        IsOffBook = algoParam.OffBook;

        UserCurrencyBidStream
            .SelectMany(async x => await GetUserCurrencyFromDefaultQuantityCurrency(_instrument, x.bestBid, ClipSize))
            .ObserveOn(RxApp.MainThreadScheduler)
            .BindTo(this, x => x.ClipSizeUserCurrency)
            .DisposeWith(_disposables);
    }

    public override ExecutionAlgoName AlgoName => ExecutionAlgoName.Scale;

    public int NumberOfClips { get; }

    public decimal ClipSize { get; }

    public decimal UpperPriceBound { get; }

    public decimal LowerPriceBound { get; }

    public string Distribution { get; }

    public bool IsOffBook { get; }

    [ObservableProperty] public partial decimal? ClipSizeUserCurrency { get; private set; }
}
