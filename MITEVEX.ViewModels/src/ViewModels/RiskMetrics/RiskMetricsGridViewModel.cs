/*
 * Shows notional risk metric rows in a virtualized data grid fed from the DTO source's cache, and
 * saves the grid's column layout through a configuration manager under a per-instance key. The
 * constructor only builds the grid from its metadata. InitializeAsync loads the stored layout,
 * adds the column chooser, connects the cache and then starts auto-saving. StopAsync ends
 * auto-saving and disposes the grid and any disposable header content.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Avalonia.Controls.Models.TreeDataGrid;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.ViewModels.RiskMetrics;

[DataContract]
public class RiskMetricsGridViewModel : GridViewModelBase, IDockableContent
{
    private readonly RiskMetricsDTOSource _provider;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;
    private IDisposable? _autoSaveDisposable;

    public VirtualGrid.Avalonia.ViewModels.DataGridViewModel<NotionalRiskMetric, string, NotionalRiskMetricViewModel> DataGrid { get; }
    protected override VirtualGrid.Avalonia.ViewModels.DataGridViewModel DataGridBase => DataGrid;

    /// <summary>
    /// Serialized with the view model, so a restored instance passes the same key to load and save
    /// its layout; a new instance gets a fresh Guid.
    /// </summary>
    [DataMember(IsRequired = true)]
    public Guid TableConfigId { get; set; } = Guid.NewGuid();

    public RiskMetricsGridViewModel(RiskMetricsDTOSource dtoSource, DataGridConfigurationManager dataGridConfigurationManager)
    {
        _provider = dtoSource;
        _dataGridConfigurationManager = dataGridConfigurationManager;
        DataGrid = SWRiskMetricGridMetaData.CreateDataGrid();
    }

    public Task InitializeAsync()
    {
        // Load persisted configuration and hook up the column chooser before connecting the source
        DataGrid
            .LoadConfiguration(_dataGridConfigurationManager, TableConfigId)
            .WithColumnChooser()
            .Connect(_provider.Cache);

        // The returned handle is kept so StopAsync can end auto-saving.
        _autoSaveDisposable = DataGrid.AutoSaveConfiguration(_dataGridConfigurationManager, TableConfigId);

        return Task.CompletedTask;
    }

    public Task StartAsync() => Task.CompletedTask;

    public Task StopAsync()
    {
        // The handle is null if InitializeAsync never ran, hence the null check.
        _autoSaveDisposable?.Dispose();
        DataGrid.Dispose();
        // The header content is disposed separately, and only when it implements IDisposable.
        if (DataGrid.HeaderContent is IDisposable disposable)
            disposable.Dispose();
        return Task.CompletedTask;
    }
}
