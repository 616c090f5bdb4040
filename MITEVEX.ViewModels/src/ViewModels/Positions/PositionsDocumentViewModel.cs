/*
 * Wraps the positions grid as a tradable dashboard document titled "Positions". When it is
 * initialised, it configures the grid's columns and default sort. It then keeps the document's
 * Count equal to the grid's leaf row count through a subscription that is released when the
 * document closes.
 */
using DynamicData;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;
using MITEVEX.ViewModels.ViewModels.Positions;
using MITEVEX.ViewModels.ViewModels.Portfolio;
using MITEVEX.ViewModels.ViewModels.Trading;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.Positions;

public class PositionsDocumentViewModel : CanTradeDocumentViewModel<PositionsGridViewModel>
{
    public PositionsDocumentViewModel(PositionsGridViewModel content, DashboardManager dashboardManager, ITabManager tabManager)
        : base(dashboardManager, content, tabManager, "Positions", "iconPositions")
    {
    }
    IDisposable _positionsCountSubscription;
    protected override async Task OnInitialized()
    {
        // Sets all and visible columns from the position grid metadata and sorts by current value
        // in user currency, largest first.
        Content.DataGrid
               .WithColumns(SWPositionGridMetadata.Columns.All, SWPositionGridMetadata.Columns.Visible)
               .WithSort((SWPositionGridMetadata.Columns.CurrentValueUserCurrency, ListSortDirection.Descending));
        // Any earlier subscription is disposed before a new one is made, so running initialisation
        // again does not leave two subscriptions updating Count.
        _positionsCountSubscription?.Dispose();
        // Do is used as a side effect so that every leaf-count change is copied into Count.
        // Subscribe only activates the pipeline.
        _positionsCountSubscription = Content.DataGrid.ObserveLeafCount().Do(x => Count = x).Subscribe();
        await base.OnInitialized();

    }

    protected override Task OnClosed()
    {
        // Clearing the field after disposing makes a later close or re-initialisation see nothing
        // left to dispose.
        _positionsCountSubscription?.Dispose();
        _positionsCountSubscription = null;
        return base.OnClosed();
    }
}
