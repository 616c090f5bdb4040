/*
 * Adds a header control that opens a modal dialog for adding instruments to the watchlist. The
 * generated command builds a new dialog view model around the shared favourite-instruments service
 * and waits for the dialog to close. Any failure is logged instead of thrown.
 */
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.Watchlist;

public partial class WatchlistAddItemViewModel : ViewModelBase
{
    private readonly IFavouriteInstrumentsService _favouriteService;

    public WatchlistAddItemViewModel(IFavouriteInstrumentsService favouriteService)
    {
        _favouriteService = favouriteService;
    }

    /// <summary>
    /// The toolkit generates an async command property named ShowAddWatchlistItemDialogCommand from
    /// this method, so views bind to that name.
    /// </summary>
    [RelayCommand]
    private async Task ShowAddWatchlistItemDialog()
    {
        try
        {
            // A new dialog view model is built on each call, so no dialog state carries over
            // between openings.
            var viewModel = new AddWatchlistItemViewModel(_favouriteService);
            await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
            {
                Title = "Add Watchlist Items",
                Content = viewModel,
                YesText = "Close",
                InitialSize = new DialogSize(600, 800),
                MinimumSize = new DialogSize(600, 600),
            });
        }
        catch (Exception ex)
        {
            // Errors are logged with the method name, so a failed dialog never reaches the
            // command's caller.
            await GlobalServices.Logger.Error_UI(ex, nameof(ShowAddWatchlistItemDialog));
        }
    }
}
