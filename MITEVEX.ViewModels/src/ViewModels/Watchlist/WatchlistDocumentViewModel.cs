/*
 * Wraps the watchlist grid as a tradable dashboard document. Construction passes the grid's header
 * text and icon key to the base class. During initialization the grid's full and visible column
 * sets are applied, and a row callback gives each row view model its services. The grid is
 * configured before the base initialization runs.
 */
#nullable disable warnings

using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.UIModels.Watchlist;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.Watchlist;

/// <summary>
/// The grid view model is the document's Content, and Content is what ConfigureRow hands to each
/// row.
/// </summary>
public class WatchlistDocumentViewModel : CanTradeDocumentViewModel<WatchlistGridViewModel>
{
    private IFavouriteInstrumentsService _favouriteInstrumentsService;

    public WatchlistDocumentViewModel(WatchlistGridViewModel content,
        DashboardManager dashboardManager,
        ITabManager tabManager,
        IFavouriteInstrumentsService favouriteInstrumentsService
        ) : base(dashboardManager, content, tabManager, WatchlistGridViewModel.Header, WatchlistGridViewModel.IconKey)
    {
        _favouriteInstrumentsService = favouriteInstrumentsService;
    }

    protected override async Task OnInitialized()
    {
        // ConfigureRow is registered as the per-row callback, so rows created later receive their
        // services through it.
        Content.DataGrid
            .WithColumns(SWWatchlistGridMetadata.Columns.All, SWWatchlistGridMetadata.Columns.Visible)
            .ConfigureRow(ConfigureRow);

        await base.OnInitialized();
    }

    void ConfigureRow(WatchlistItemViewModel x)
    {
        // The grid view model is passed in two argument positions, and the last argument is null.
        x.SetServices(Content, _favouriteInstrumentsService, Content, null);
    }
}
