/*
 * Holds one orderbook row for a given quantity: nullable bid, offer, slippage, spread and
 * worst-price values, precision settings, and buy and sell commands. The toolkit generator turns
 * each private field into a public property that raises change notifications, so bound views
 * refresh whenever a value is set.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;

public partial class QuantityOrderbookViewModelItem : ObservableObject
{
    [ObservableProperty]
    private decimal quantity;

    [ObservableProperty]
    private decimal? bidPrice;

    [ObservableProperty]
    private decimal? buySlippage;

    [ObservableProperty]
    private decimal? offerPrice;

    [ObservableProperty]
    private decimal? sellSlippage;

    [ObservableProperty]
    private decimal? spread;

    [ObservableProperty]
    private decimal? bboSpread;

    [ObservableProperty]
    private int numberOfDecimals;

    [ObservableProperty]
    private int significantDigits;

    [ObservableProperty]
    private bool isLargePrice;

    [ObservableProperty]
    private double? sellSlippageDepth;

    [ObservableProperty]
    private double? buySlippageDepth;

    [ObservableProperty]
    private decimal? buyWorstPrice;

    [ObservableProperty]
    private decimal? sellWorstPrice;

    /// <summary>
    /// The commands have no initializer, so they stay null until assigned.
    /// </summary>
    [ObservableProperty]
    private ICommand buyCommand;

    [ObservableProperty]
    private ICommand sellCommand;
}
