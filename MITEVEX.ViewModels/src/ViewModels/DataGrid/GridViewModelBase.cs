/*
 * Base class for view models that host one data grid. Subclasses supply the grid through
 * DataGridBase, and the public DataGrid property and the pause and resume methods all route
 * through it. Pausing and resuming finish synchronously and only switch the grid's update
 * suspension on or off.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Helpers;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.DataGrid;

public abstract class GridViewModelBase : ViewModelBase, IHasDataGrid
{
    protected abstract DataGridViewModel DataGridBase { get; }

    public IInstrumentLinkMenuProvider InstrumentLinkMenuProvider { get; set; }
    public DataGridViewModel DataGrid => DataGridBase;

    public Task PauseAsync()
    {
        DataGridBase.SuspendUpdates();
        return Task.CompletedTask;
    }

    public Task ResumeAsync()
    {
        DataGridBase.ResumeUpdates();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the registered file dialog for a CSV save path. It returns null after logging a warning
    /// when no dialog service is registered, and also null when the picker yields an empty or
    /// whitespace path, so callers only need a single null check.
    /// </summary>
    protected async Task<string> GetExportPathAsync()
    {
        IFileDialog dialog = GetService<IFileDialog>();

        if (dialog == null)
        {
            await GlobalServices.Logger.Warn("IFileDialog service is not registered.");
            return null;
        }

        string exportPath = await dialog.SaveFilePickerAsync("Save As", "Export", "csv");

        return string.IsNullOrWhiteSpace(exportPath) ? null : exportPath;
    }
}
