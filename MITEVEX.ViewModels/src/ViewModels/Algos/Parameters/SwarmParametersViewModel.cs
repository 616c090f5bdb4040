/*
 * Shows a swarm order's parameters read-only: clip count, rate, absolute clip size and whether
 * sizes vary. ClipSizeUserCurrency is recalculated from ClipSize at the best bid of each
 * UserCurrencyBidStream emission, then bound on the UI thread.
 */
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using ReactiveUI;

public partial class SwarmParametersViewModel : AlgoParametersViewModelBase
{
    public SwarmParametersViewModel(SwarmParams algoParam)
        : base(algoParam)
    {
        NumberOfClips = algoParam.NumberOfClips;
        ClipsPerSecond = algoParam.OrdersPerSecond;
        ClipSize = Math.Abs(algoParam.IndividualOrderQuantity);
        // True whenever SizeVariability has a value, even zero.
        RandomiseClips = algoParam.SizeVariability.HasValue;

        // The subscription stays active until _disposables is disposed.
        UserCurrencyBidStream
            .SelectMany(async x => await GetUserCurrencyFromDefaultQuantityCurrency(_instrument, x.bestBid, ClipSize))
            .ObserveOn(RxApp.MainThreadScheduler)
            .BindTo(this, x => x.ClipSizeUserCurrency)
            .DisposeWith(_disposables);
    }

    public override ExecutionAlgoName AlgoName => ExecutionAlgoName.Swarm;

    public int NumberOfClips { get; }

    public int ClipsPerSecond { get; }

    public decimal ClipSize { get; }

    public bool RandomiseClips { get; }

    [ObservableProperty] public partial decimal? ClipSizeUserCurrency { get; private set; }
}
