/*
 * Holds the socket summary grid and ties it to a shared socket model cache and to saved grid
 * configuration. The constructor only builds the grid with a column chooser. InitializeAsync loads
 * the configuration stored under TableConfigId, connects the cache and starts auto-saving.
 * StopAsync undoes this by ending auto-save and disposing the header content and the grid.
 * StartAsync does nothing.
 */
using DynamicData.Binding;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using System.Runtime.Serialization;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

namespace MITEVEX.ViewModels.ViewModels.SocketSummary;

[DataContract]
public class BosSocketsGridViewModel : GridViewModelBase, IDockableContent
{
    public const string Header = "Socket Summary";
    public const string IconKey = "iconWebSocketSummary";

    private readonly BosSocketModelSource _bosSocketModelSource;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;
    private IDisposable? _autoSaveDisposable;

    public BosSocketsGridViewModel(
        BosSocketModelSource bosSocketModelSource,
        DataGridConfigurationManager dataGridConfigurationManager)
    {
        _bosSocketModelSource = bosSocketModelSource;
        _dataGridConfigurationManager = dataGridConfigurationManager;
        
        // As a required DataContract member, this id is the value persisted with the view model.
        // InitializeAsync uses it as the key for loading and saving the grid layout.
        TableConfigId = Guid.NewGuid();

        DataGrid = BosSocketGridMetaData.CreateDataGrid().WithColumnChooser();
    }
    
    [DataMember(IsRequired = true)]
    public Guid TableConfigId { get; set; }

    public VirtualGrid.Avalonia.ViewModels.DataGridViewModel<BosSocketModel, Guid, BosSocketModelViewModel> DataGrid { get; }

    protected override VirtualGrid.Avalonia.ViewModels.DataGridViewModel DataGridBase => DataGrid;

    public Task InitializeAsync()
    {
        DataGrid.LoadConfiguration(_dataGridConfigurationManager, TableConfigId)
            .Connect(_bosSocketModelSource.Cache);

        _autoSaveDisposable = DataGrid.AutoSaveConfiguration(_dataGridConfigurationManager, TableConfigId);

        return Task.CompletedTask;
    }

    public Task StartAsync()
    {
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // Auto-save is stopped before the grid is disposed. The null check covers a StopAsync call
        // when InitializeAsync never ran.
        _autoSaveDisposable?.Dispose();
        
        if (DataGrid.HeaderContent is IDisposable headerDisposable)
        {
            headerDisposable.Dispose();
        }

        DataGrid.Dispose();

        return Task.CompletedTask;
    }
}
