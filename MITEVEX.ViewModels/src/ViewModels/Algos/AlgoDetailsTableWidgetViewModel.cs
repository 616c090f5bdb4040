/*
 * Shows non-archived algos as a compact table widget, with no grid header or toolbox and a fixed
 * set of visible columns. It publishes the selected row and shows its own header content.
 * OnInitialized configures the grid, then binds the widget's Count to the grid's leaf row count.
 * OnClosed ends that binding. Because Count follows the grid, it reflects rows left after the
 * archive filter, whatever their state.
 */
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.Algos.TableHeader;
using MITEVEX.ViewModels.ViewModels.TaskManager;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.Algos;

public class AlgoDetailsTableWidgetViewModel : InstrumentAwareWidgetViewModel<AlgoGridViewModel>
{
    private const string _header = "Algos";
    private IDisposable? _titleCountSubscription;


    public AlgoDetailsTableWidgetViewModel(
        IServiceProvider provider,
        AlgoGridViewModel content,
        InstrumentSelectionService instrumentSelection) :
        base(provider, content, instrumentSelection, _header)
    {
        PublishSelection = true;
        EnableLinkStateOverlay = false;
        HeaderContent = new AlgoDetailsTableWidgetHeaderViewModel(content);
        HeaderVisible = true;
    }

    protected override async Task OnInitialized()
    {
        // The archive filter here is fixed, with no toggle, so archived algos never appear in this
        // widget.
        Content.DataGrid
            .WithFilter(x => !x.Archived)
            .Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
                x.HeaderSize = GridElementSize.Small;
                x.UserCanGroupColumns = false;
                x.IsRowSmall = true;
            })
            .WithColumns(UIAlgoRepresentationGridMetadata.Columns.All, [
                UIAlgoRepresentationGridMetadata.Columns.SymbolDisplay,
                UIAlgoRepresentationGridMetadata.Columns.AccountName,
                UIAlgoRepresentationGridMetadata.Columns.AlgoName,
                UIAlgoRepresentationGridMetadata.Columns.OrderSide,
                UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolume,
                UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolumeUser,
                UIAlgoRepresentationGridMetadata.Columns.FilledQuantity,
                UIAlgoRepresentationGridMetadata.Columns.AverageExecutionPrice,
                UIAlgoRepresentationGridMetadata.Columns.FilledPercentage,
                UIAlgoRepresentationGridMetadata.Columns.DisplayState,
                UIAlgoRepresentationGridMetadata.Columns.ActionText]);

        // Disposing any earlier subscription first means a repeated initialization leaves only one
        // subscription writing Count.
        _titleCountSubscription?.Dispose();
        _titleCountSubscription = Content.DataGrid.ObserveLeafCount().Do(x => Count = x).Subscribe();

        await base.OnInitialized();
    }

    protected override Task OnClosed()
    {
        _titleCountSubscription?.Dispose();
        // Clearing the field lets a later OnInitialized or OnClosed see there is nothing left to
        // dispose.
        _titleCountSubscription = null;
        return base.OnClosed();
    }
}
