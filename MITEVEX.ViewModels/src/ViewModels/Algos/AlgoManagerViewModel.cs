/*
 * Hosts the algo grid and a details panel for one selected algo. The constructor builds the grid
 * and its header, and turns the header's ShowArchived changes into signals that re-run the row
 * filter. InitializeAsync sets the table id, columns, sort, filter and layout, then initializes
 * the grid. StartAsync hooks selection changes and the header, and StopAsync undoes both. Each
 * selection change rebuilds AlgoInsight, and PauseAsync and ResumeAsync forward to both the grid
 * and the current insight.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Attributes;
using MITEVEX.Utilities.Buffers;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using VirtualGrid.Avalonia.TreeDataGridSupport.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI.Binding.Generated;
using System.Windows.Input;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.Algos.TableHeader;
using VirtualGrid.Common;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Algos;

[DataContract]
public partial class AlgoManagerViewModel : ViewModelBase, IDockableContent, ICanRequestToTrade
{
    /// <summary>
    /// Starts true and becomes false only once exactly one selected row carries a non-null session
    /// algo.
    /// </summary>
    [ObservableProperty, AutoPropertiesIgnore] public partial bool IsEmptySelection { get; private set; } = true;
    private readonly OrdersDTOSource _ordersDTOSource;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;
    private readonly IBufferManager _bufferManager;
    private readonly IClassificationHelper _classificationHelper;
    /// <summary>
    /// Emits one Unit for each ShowArchived change on the header, telling the grid filter to run
    /// FilterAlgos again over the rows.
    /// </summary>
    private readonly IObservable<Unit> _reapplySignals;
    private readonly UIAutomationRepresentationSource _automationProvider;
    private readonly ITabManager _tabManager;
    private IDiagnosticTool _diagnosticTool;
    private readonly AlgoManagerTableHeaderViewModel _headerContent;
    /// <summary>
    /// Holds the details for the single selected algo, and is null otherwise. Every assignment runs
    /// OnAlgoInsightChanged.
    /// </summary>
    [ObservableProperty, AutoPropertiesIgnore] public partial AlgoInsightsViewModel? AlgoInsight { get; private set; }

    [ObservableProperty, AutoPropertiesIgnore]
    public partial AlgoGridViewModel AlgoGrid { get; private set; }


    /// <summary>
    /// Its current value is copied into the grid at construction and in InitializeAsync, and into
    /// each new insight. An assignment made after InitializeAsync therefore reaches only insights
    /// created later, not the grid.
    /// </summary>
    public ICommand? RequestInstrumentCommand { get; set; }

    public string? RequestInstrumentMenuHeader { get; set; }

    /// <summary>
    /// Each instance gets a fresh id unless deserialization replaces it. InitializeAsync passes it
    /// to the grid through SetTableId.
    /// </summary>
    [DataMember(IsRequired = true)]
    public Guid TableConfigId { get; set; } = Guid.NewGuid();


    public static string Header = "Algo Manager";
    public static string IconKey = "iconAlgoManager";

    public AlgoManagerViewModel(DashboardManager dashboardManager,
        UIAlgoRepresentationSource algoSource,
        OrdersDTOSource ordersDTOSource,
        DataGridConfigurationManager dataGridConfigurationManager,
        IBufferManager bufferManager,
        ITabManager tabManager,
        ApiKeyWithExchangeSource apiKeyWithExchangeSource,
        IClassificationHelper classificationHelper,
        UIAutomationRepresentationSource automationProvider,
        IDiagnosticTool diagnosticTool)
    {
        _ordersDTOSource = ordersDTOSource;
        _dataGridConfigurationManager = dataGridConfigurationManager;
        _bufferManager = bufferManager;
        _classificationHelper = classificationHelper;
        _automationProvider = automationProvider;
        _tabManager = tabManager;
        _diagnosticTool = diagnosticTool;
        // RequestInstrumentCommand has no initializer, so this copies null here; InitializeAsync
        // copies it again once callers may have set it.
        AlgoGrid = new AlgoGridViewModel(algoSource, ordersDTOSource, dataGridConfigurationManager,
                   bufferManager, apiKeyWithExchangeSource, classificationHelper, automationProvider, tabManager, diagnosticTool)
               { RequestInstrumentCommand = RequestInstrumentCommand };

        _headerContent = new AlgoManagerTableHeaderViewModel(AlgoGrid);
        // Placing the header on the grid lets the ShowArchived toggle sit above the rows it
        // filters.
        AlgoGrid.DataGrid.HeaderContent = _headerContent;

        _reapplySignals = _headerContent.WhenAnyValue(x => x.ShowArchived)
            .Select(_ => Unit.Default);

    }

    private void DataGridOnSelectionChanged(object? sender, EventArgs e)
    {
        // The previous insight's selected index is read before disposal, so the same view stays
        // chosen when the panel moves to another algo.
        var previousIndex = AlgoInsight?.SelectedIndex;
        AlgoInsight?.Dispose();

        var selections = AlgoGrid.DataGrid.SelectedRows.ToList();

        // Nothing selected, or for example two rows picked together, gives a count other than 1
        // and clears the panel.
        if (selections.Count != 1)
        {
            IsEmptySelection = true;
            AlgoInsight = null;
            return;
        }

        // A single selected row may still have no session algo, and that is treated like an empty
        // selection.
        var selection = selections.SingleOrDefault()?.Row?.SessionAlgo;

        if (selection == null)
        {
            IsEmptySelection = true;
            AlgoInsight = null;
            return;
        }

        // A new insight is built per selection and receives the shared services it needs to show
        // the algo's orders and details.
        AlgoInsight = new AlgoInsightsViewModel(AlgoGrid.AlgoProvider.ExecutionAlgoManager,
            selection, _ordersDTOSource, AlgoGrid.AlgoProvider, _dataGridConfigurationManager, _bufferManager,
            _classificationHelper, RequestInstrumentCommand, _automationProvider, _tabManager, _diagnosticTool);

        // previousIndex is null only when there was no insight before, so a first selection keeps
        // the new insight's own default index.
        if (previousIndex.HasValue)
            AlgoInsight.SelectedIndex = previousIndex.Value;
        
        IsEmptySelection = false;
    }

    public async Task InitializeAsync()
    {
        try
        {
            AlgoGrid.RequestInstrumentCommand = RequestInstrumentCommand;


            AlgoGrid.SetTableId(TableConfigId);


            // Every column in All is registered, and the six listed ones are picked out as the
            // narrower set. Four of them then get the AutoColumn type.
            AlgoGrid.DataGrid.WithColumns(
                        UIAlgoRepresentationGridMetadata.Columns.All,
                        [
                            UIAlgoRepresentationGridMetadata.Columns.SymbolDisplay,
                            UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolumeUser,
                            UIAlgoRepresentationGridMetadata.Columns.FilledQuantity,
                            UIAlgoRepresentationGridMetadata.Columns.DisplayState,
                            UIAlgoRepresentationGridMetadata.Columns.ActionText,
                            UIAlgoRepresentationGridMetadata.Columns.Menu
                        ]
                    )
                    .WithColumnType(UIAlgoRepresentationGridMetadata.Columns.SymbolDisplay,
                        new InbuiltColumnTypes.AutoColumn())
                    .WithColumnType(UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolumeUser,
                        new InbuiltColumnTypes.AutoColumn())
                    .WithColumnType(UIAlgoRepresentationGridMetadata.Columns.FilledQuantity,
                        new InbuiltColumnTypes.AutoColumn())
                    .WithColumnType(UIAlgoRepresentationGridMetadata.Columns.DisplayState,
                        new InbuiltColumnTypes.AutoColumn())
                    .ConfigureColumn(UIAlgoRepresentationGridMetadata.Columns.FilledQuantity, x =>
                    {
                        x.ColumnSettings.MinWidth = 100;
                        x.ColumnSettings.ColumnWidth = new GridLength(135, GridUnitType.Pixel);
                    })
                    .ConfigureColumn(UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolumeUser, x =>
                    {
                        // Only the display name changes; the column still binds to
                        // TotalOrderVolumeUser.
                        x.Name = "Volume";
                    })
                    .WithSort((UIAlgoRepresentationGridMetadata.Columns.CreationTime, global::System.ComponentModel.ListSortDirection.Descending))
                    .WithFilter(FilterAlgos, _reapplySignals)
                    .ConfigureAllColumns(x =>
                    {
                        x.ColumnSettings.ShowSettingsIcon = false;
                    })
                    .Configure(x =>
                    {
                        x.RowSize = GridElementSize.Small;
                        x.UserCanArrangeColumns = false;
                        x.ShowToolbox = false;
                        x.ShowColumnSeparators = false;
                    })
                ;

            // The grid is initialized only after all configuration above has been applied to it.
            await AlgoGrid.InitializeAsync();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// A non-archived algo always passes. An archived one passes only while ShowArchived is true,
    /// so with ShowArchived false an archived algo is hidden.
    /// </summary>
    private bool FilterAlgos(UIAlgoRepresentation algo)
    {
        return !algo.Archived || _headerContent.ShowArchived;
    }

    public async Task StartAsync()
    {
        // This handler is paired with the removal in StopAsync; starting twice without stopping
        // would attach it twice.
        AlgoGrid.DataGrid.SelectionChanged += DataGridOnSelectionChanged;
        _headerContent.Initialize();
        await AlgoGrid.StartAsync();
    }

    public async Task StopAsync()
    {
        // The header is disposed before the handler is detached and the grid is stopped.
        _headerContent.Dispose();
        AlgoGrid.DataGrid.SelectionChanged -= DataGridOnSelectionChanged;
        await AlgoGrid.StopAsync();
    }

    public async Task PauseAsync()
    {
        // The grid is paused before the insight is suspended; ResumeAsync follows the same order,
        // grid first and then insight.
        await AlgoGrid.PauseAsync();
        AlgoInsight?.Suspend();
    }

    public async Task ResumeAsync()
    {
        await AlgoGrid.ResumeAsync();
        AlgoInsight?.Resume();
    }

    /// <summary>
    /// Suspending the outgoing insight and resuming the incoming one means only the insight
    /// currently shown is active.
    /// </summary>
    partial void OnAlgoInsightChanged(AlgoInsightsViewModel? oldValue, AlgoInsightsViewModel? newValue)
    {
        oldValue?.Suspend();
        newValue?.Resume();
    }
}
