/*
 * Shows an iceberg order's parameters read-only. The constructor copies them from IcebergParams,
 * then keeps ClipSizeUserCurrency up to date through a ReactiveUI pipeline. Unlike its siblings,
 * it recalculates when UserCurrency changes rather than on the bid stream, and it values clips at
 * LimitPrice.
 */
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using ReactiveUI;

public partial class IcebergParametersViewModel : AlgoParametersViewModelBase
{
    public IcebergParametersViewModel(IcebergParams algoParam)
        : base(algoParam)
    {
        LimitPrice = algoParam.LimitPrice;
        NumberOfClips = algoParam.NumberOfClips;
        // Math.Abs makes the clip show as a positive size, so a quantity of -500 displays as 500.
        ClipSize = Math.Abs(algoParam.IndividualOrderQuantity);
        // True whenever SizeVariability has a value, even a value of zero.
        RandomiseClips = algoParam.SizeVariability.HasValue;
        // SelectMany runs the async conversion for each currency change. ObserveOn moves the
        // result to the UI thread before BindTo sets the property.
        this
            .WhenAnyValue(x => x.UserCurrency)
            .SelectMany(async x => await GetUserCurrencyFromDefaultQuantityCurrency(_instrument, LimitPrice, ClipSize))
            .ObserveOn(RxApp.MainThreadScheduler)
            .BindTo(this, x => x.ClipSizeUserCurrency)
            .DisposeWith(_disposables);
    }

    public override ExecutionAlgoName AlgoName => ExecutionAlgoName.Iceberg;

    public decimal LimitPrice { get; }

    public int NumberOfClips { get; }

    public decimal ClipSize { get; }

    public bool RandomiseClips { get; }

    [ObservableProperty] public partial decimal? ClipSizeUserCurrency { get; private set; }

    /// <summary>
    /// Ignores bestBid, so the price is always the fixed limit.
    /// </summary>
    protected override decimal GetPriceForParameters(decimal bestBid)
    {
        return LimitPrice;
    }
}
