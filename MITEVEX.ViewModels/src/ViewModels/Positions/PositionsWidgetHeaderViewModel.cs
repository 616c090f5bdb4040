/*
 * Builds the compact widget header from two child view models, a close-positions view model that
 * acts on the given positions grid and a DMA filter. Dispose disposes only the filter.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.DMA;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;

namespace MITEVEX.ViewModels.ViewModels.Positions;

public partial class PositionsWidgetHeaderViewModel : ViewModelBase, IDisposable
{
    public PositionsWidgetHeaderViewModel(PositionsGridViewModel positions)
    {
        ClosePositions = new ClosePositionsViewModel(positions);
        FilterOn = new FilterDMAWidgetViewModel();
    }

    [ObservableProperty]
    public partial ClosePositionsViewModel ClosePositions { get; private set; }

    [ObservableProperty]
    public partial FilterDMAWidgetViewModel FilterOn { get; private set; }

    public void Dispose()
    {
        FilterOn.Dispose();
    }
}
