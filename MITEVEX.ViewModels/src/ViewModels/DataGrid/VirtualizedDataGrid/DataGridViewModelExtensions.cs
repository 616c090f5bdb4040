/*
 * Connects a grid's column chooser to a dialog: the grid hands the callback all columns and the
 * visible ones, a ChooseColumnsDialogViewModel is shown through the desktop window dialog service,
 * and the dialog's result goes back to the grid.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.ViewModels.Services;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

public static class DataGridViewModelExtensions
{
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithColumnChooser<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        DialogSize? initialSize = null,
        DialogSize? minimumSize = null)
        where TModel : class, new()
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        // The service is read once, when the chooser is set up, not each time the dialog opens.
        var dialogService = DesktopServices.WindowDialogService;
        return grid.WithColumnChooser(async (all, visible) =>
        {
            // ConfigureAwait(false) means code after this await may not resume on the UI thread.
            return await new ChooseColumnsDialogViewModel(all, visible)
                .ShowDialogAsync(dialogService, initialSize, minimumSize)
                .ConfigureAwait(false);
        });
    }
}
