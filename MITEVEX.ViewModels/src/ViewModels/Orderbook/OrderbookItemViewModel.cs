/*
 * One displayed price row on a book side. Its decimal and shading settings follow the shared book
 * data through bindings. Update refreshes it from a new level. Progress is recomputed whenever
 * Total or MaxDomQty changes. Dispose ends the bindings; until then the row keeps the book data
 * alive.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI.Binding;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.Orderbook;

public partial class OrderbookItemViewModel : ViewModelBase, IDisposable
{
    public ColumnType CellTypeClicked { get; private set; }

    public ObservableCollection<SWOrderDTO> OpenOrders { get; } = [];

    private readonly OrderbookDataViewModel _data;

    /// <summary>
    /// The bindings to the book's display settings, ended when the book discards this row.
    /// </summary>
    private readonly CompositeDisposable _bindings = new();

    [ObservableProperty]
    private decimal _price;

    [ObservableProperty]
    private decimal _quantity;

    [ObservableProperty]
    private decimal _total;

    [ObservableProperty]
    private decimal _maxDomQty;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    public partial bool IsVisible { get; set; } = true;

    [ObservableProperty]
    public partial int PriceDecimals { get; set; }

    [ObservableProperty]
    public partial int QtyDecimals { get; set; }

    [ObservableProperty]
    public partial int SignificantQtyDecimals { get; set; }

    [ObservableProperty]
    public partial bool IsShaded { get; set; }

    public OrderbookItemViewModel(OrderbookItem orderBookEntry, BuySell side, OrderbookDataViewModel data)
    {
        _data = data;

        Side = side;

        // Each binding takes the book's current value at once and keeps tracking it until
        // _bindings is disposed.
        _data.WhenAnyValue(x => x.PriceDecimals).BindTo(this, x => x.PriceDecimals).DisposeWith(_bindings);
        _data.WhenAnyValue(x => x.QtyDecimals).BindTo(this, x => x.QtyDecimals).DisposeWith(_bindings);
        _data.WhenAnyValue(x => x.IsShaded).BindTo(this, x => x.IsShaded).DisposeWith(_bindings);
        _data.WhenAnyValue(x => x.SignificantQtyDecimals).BindTo(this, x => x.SignificantQtyDecimals).DisposeWith(_bindings);

        Update(orderBookEntry);

        // MaxDomQty is still 0 at this point, so Progress stays 0 until a maximum is set.
        InvalidateProgress();
    }

    public BuySell Side { get; }

    public void Update(OrderbookItem model)
    {
        // On HyperLiquid, when grouping equals the instrument's step size, a present override sets the
        // price decimals.
        if (_data.SelectedInstrument?.ExchangeName is MITEVEX.WebService.Models.ExchangeName.HyperLiquid
            && _data.PriceGrouping == _data.SelectedInstrument.PriceStepSize
            && _data.PriceStepSizeOverride.HasValue)
        {
            PriceDecimals = _data.PriceStepSizeOverride.Value;
        }

        Price = model.Price;
        Quantity = model.Size;
        // Setting Total runs OnTotalChanged, which refreshes Progress.
        Total = model.Total;
    }

    [RelayCommand]
    private void CellClicked(object? sender)
    {
        // Reset first, so a sender that is not a ColumnType leaves Unknown rather than the earlier
        // click.
        CellTypeClicked = ColumnType.Unknown;

        if (sender is ColumnType columnType)
            CellTypeClicked = columnType;
    }

    private void InvalidateProgress()
    {
        // Fraction of the largest total: Total 30 with MaxDomQty 120 gives 0.25. A zero or
        // negative maximum gives 0 and avoids dividing by zero.
        if (MaxDomQty > 0)
            Progress = (double)(Total / MaxDomQty);
        else
            Progress = 0;
    }

    partial void OnTotalChanged(decimal value) => InvalidateProgress();

    partial void OnMaxDomQtyChanged(decimal value) => InvalidateProgress();

    public void Dispose() => _bindings.Dispose();
}
