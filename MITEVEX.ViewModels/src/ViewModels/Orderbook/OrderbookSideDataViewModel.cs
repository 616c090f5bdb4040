/*
 * Holds one side's rows, its display depth and the row the view has selected. The click command
 * republishes that selected row on EntryClicked, so other code learns of clicks by subscribing.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Subjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Orderbook;

public partial class OrderbookSideDataViewModel : ViewModelBase
{
    private readonly Subject<OrderbookItemViewModel> _eventSelectedEntry = new();

    [ObservableProperty]
    private OrderbookItemViewModel? _selectedEntry;

    [ObservableProperty]
    public partial int DisplayDepth { get; set; }

    public IObservable<OrderbookItemViewModel> EntryClicked => _eventSelectedEntry;

    public ObservableCollection<OrderbookItemViewModel> Entries { get; set; } = [];

    public OrderbookSideDataViewModel()
    {
    }

    [RelayCommand]
    private void SomethingClicked(object? sender)
    {
        // With no selection, a click publishes nothing.
        if (SelectedEntry is not null)
            _eventSelectedEntry.OnNext(SelectedEntry);
    }
}
