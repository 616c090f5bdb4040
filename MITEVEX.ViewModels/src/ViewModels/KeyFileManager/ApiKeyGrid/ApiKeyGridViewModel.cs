/*
 * Shows API keys in a virtualized grid. Rows come from the source's AllApiKeys stream, and
 * ConfigureRow hands each row view model its services. Column layout is restored from the
 * configuration manager, and saved back to it, under a fixed table id. The constructor finishes
 * all setup before ResumeUpdates. Dispose releases the grid, the auto-save subscription and the
 * header.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid;

public sealed class ApiKeyGridViewModel : GridViewModelBase, IDisposable
{
    private readonly ApiKeyWithExchangeSource _provider;
    private readonly IDisposable _autoSaveDisposable;
    /// <summary>
    /// A fixed id, so the stored layout for this table is found again across sessions; loading and
    /// auto-saving both use it.
    /// </summary>
    private readonly Guid _tableId = Guid.Parse("a11fa11f-c0de-4e67-b3c1-ba5e0c0de123");

    public ApiKeyGridViewModel(
        ApiKeyWithExchangeSource withExchangeSource,
        DataGridConfigurationManager dataGridConfigurationManager)
    {
        _provider = withExchangeSource;
        // The default sort is exchange name, then account, both ascending. LoadConfiguration runs
        // after the columns and sort are declared, and Connect attaches the key stream last.
        DataGrid = ApiKeyWithExchangeGridMetadata.CreateDataGrid()
            .ConfigureRow(ConfigureRow)
            .WithColumns(ApiKeyWithExchangeGridMetadata.Columns.All,ApiKeyWithExchangeGridMetadata.Columns.Visible)
            .WithSort((ApiKeyWithExchangeGridMetadata.Columns.ExchangeName, global::System.ComponentModel.ListSortDirection.Ascending),(ApiKeyWithExchangeGridMetadata.Columns.Account, global::System.ComponentModel.ListSortDirection.Ascending))
            .WithColumnChooser()
            .LoadConfiguration(dataGridConfigurationManager, _tableId)
            .Connect(_provider.AllApiKeys);

        // Persists layout changes under the same table id; the handle is kept so Dispose can stop
        // saving.
        _autoSaveDisposable = DataGrid.AutoSaveConfiguration(dataGridConfigurationManager, _tableId);

        DataGrid.HeaderContent = new ApiKeyTableHeaderViewModel(DataGrid, _provider);

        DataGrid.Settings.ShowToolbox = false;
        // Called only after the header and settings are in place, so the grid resumes with its
        // final setup.
        DataGrid.ResumeUpdates();
    }

    public DataGridViewModel<Models.ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel> DataGrid { get; }
    protected override DataGridViewModel DataGridBase => DataGrid;
    public VirtualGrid.Common.VirtualGrid<Models.ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel> Grid => DataGrid.Grid;

    private void ConfigureRow(ApiKeyWithExchangeViewModel x)
    {
        // Resolved each time a row is configured; every row gets the provider's managers, the JSON
        // errors, the grid itself and this window-scoped dialog service.
        var dialogService = GetService<IOverlayDialogService>(OverlayScope.Window);
        x.SetServices( 
            _provider.KeyFileManager,
            _provider.AlgoManager,
            _provider.AutomationManager,
            _provider.ApiKeyPreLoadService,
            _provider.JsonErrors,
            DataGrid, dialogService);
    }

    public void Dispose()
    {
        DataGrid.Dispose();
        _autoSaveDisposable.Dispose();
        (DataGrid.HeaderContent as IDisposable)?.Dispose(); // ApiKeyTableHeaderViewModel
    }
}
