/*
 * Gathers the insight panels for one session algorithm: a single-algo grid, metrics, orders and
 * feedback. The constructor reads the algo's current info once to seed the halt flag, account name
 * and disrupted state. It then subscribes to info updates, builds the child view models and
 * configures the grid. Info notifications only refresh the halt-and-sweep flag, and that change is
 * scheduled on the main thread. Suspend and Resume pause and restart updates on the three grids
 * together, and Dispose releases the subscription and the orders, metrics and feedback view
 * models.
 */
using static MITEVEX.ViewModels.Services.DesktopServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.ViewModels.Services;
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Windows.Input;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using VirtualGrid.Common;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Algos;

public partial class AlgoInsightsViewModel : ViewModelBase, IDisposable
{
    #region Private Fields
    /// <summary>
    /// Holds the info-notification subscription made in the constructor; Dispose ends it so later
    /// updates no longer reach this instance.
    /// </summary>
    private IDisposable? _algoInfoSubscription;
    #endregion

    #region Public Properties
    public ISessionAlgo Algo { get; }
    public AlgoMetricsViewModel Metrics { get; }
    public AlgoOrdersViewModel AlgoOrders { get; }
    public AlgoFeedbackViewModel AlgoFeedback { get; }
    /// <summary>
    /// True only while the algo's state is Running; each change makes HaltAndSweepCommand re-query
    /// CanExecute, so the command is enabled only in that state.
    /// </summary>
    [ObservableProperty] 
    [NotifyCanExecuteChangedFor(nameof(HaltAndSweepCommand))]
    public partial bool CanHaltAndSweep { get; private set; }
    /// <summary>
    /// Set once from the constructor's info snapshot; the info-update handler here does not change
    /// it.
    /// </summary>
    [ObservableProperty]
    public partial bool IsDisrupted { get; private set; }
    [ObservableProperty] 
    public partial int SelectedIndex { get; set; }
    /// <summary>
    /// The two derived flags have no setters, so their change notifications are raised here;
    /// without this, bindings would keep showing the previous tab's values.
    /// </summary>
    partial void OnSelectedIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsMetricsSelected));
        OnPropertyChanged(nameof(IsFeedbackSelected));
    }
    /// <summary>
    /// Taken from the initial info snapshot only and not refreshed by later updates.
    /// </summary>
    [ObservableProperty] 
    public partial string AccountName { get; private set; }
    #endregion

    #region Constructor
    public AlgoInsightsViewModel(IExecutionAlgoManager algoManager,
    ISessionAlgo algo,
    OrdersDTOSource dtoSource,
    UIAlgoRepresentationSource algoProvider,
    DataGridConfigurationManager dataGridConfigurationManager,
    IBufferManager bufferManager,
    IClassificationHelper classificationHelper,
    ICommand requestDMACommand,
    UIAutomationRepresentationSource automationProvider,
    Core.ViewModels.ViewModels.Documents.ITabManager tabManager,
    IDiagnosticTool diagnosticTool)
    {
        // The snapshot seeds the initial state, and later state changes arrive through
        // OnAlgoInfoChanged.
        var algoInfo = algo.GetAlgoInfo();
        CanHaltAndSweep = algoInfo.State == AlgorithmState.Running;
        // The handler reads only its argument, so subscribing before Algo and the child view
        // models are assigned is not a problem.
        _algoInfoSubscription = algo.SubscribeToInfoNotifications(SWSubscribeType.Update, OnAlgoInfoChanged);
        AlgoGrid = new AlgoGridViewModel(algoProvider,
                                                        dtoSource,
                                                        dataGridConfigurationManager,
                                                        bufferManager,
                                                        algoProvider.ApiKeyWithExchangeSource,
                                                        classificationHelper,
                                                        automationProvider,
                                                        tabManager, diagnosticTool);
        Algo = algo;
        AccountName = algoInfo.AccountName;
        IsDisrupted = algoInfo.State == AlgorithmState.Disrupted;
        Metrics = new AlgoMetricsViewModel(algoManager, Algo, bufferManager);
        // AlgoOrders and AlgoGrid both take the provider's ApiKeyWithExchangeSource.
        AlgoOrders = new AlgoOrdersViewModel(dtoSource, dataGridConfigurationManager, Algo, algoProvider.ApiKeyWithExchangeSource, classificationHelper, requestDMACommand);
        AlgoFeedback = new AlgoFeedbackViewModel(algo, true);
        // Must run last: it uses AlgoOrders and AlgoGrid, and the grid filter reads Algo, so all
        // of them must already be assigned.
        Initialize();
    }
    #endregion
    #region Public Properties
    public AlgoGridViewModel AlgoGrid { get; }
    /// <summary>
    /// Tab 0 is metrics and tab 2 is feedback; index 1 has no flag of its own here.
    /// </summary>
    public bool IsMetricsSelected => SelectedIndex == 0;
    public bool IsFeedbackSelected => SelectedIndex == 2;
    #endregion

    #region Public Methods
    /// <summary>
    /// Restarts updates on the grid, orders and feedback grids together; pairs with Suspend.
    /// </summary>
    public void Resume()
    {
        AlgoGrid.DataGrid.ResumeUpdates();
        AlgoOrders.Orders.DataGrid.ResumeUpdates();
        AlgoFeedback.DataGrid.ResumeUpdates();
    }
    /// <summary>
    /// Pauses updates on the same three grids that Resume restarts.
    /// </summary>
    public void Suspend()
    {
        AlgoGrid.DataGrid.SuspendUpdates();
        AlgoOrders.Orders.DataGrid.SuspendUpdates();
        AlgoFeedback.DataGrid.SuspendUpdates();
    }
    #endregion

    #region Commands
    [RelayCommand]
    private async Task ViewAllFeedback()
    {
        try
        {
            var info = Algo.GetAlgoInfo();
            var parameters = Algo.GetParamsBase();
            // A new feedback view model is built for the dialog with false, while the panel's own
            // instance uses true. The dialog title joins the algo name and the symbol.
            var feedbackVM = new AlgoFeedbackViewModel(Algo, false);
            await WindowDialogService.ShowDialog(
                $"Full Feedback - {info.AlgoName} - {parameters.SymbolSW}",
                feedbackVM,
                new DialogSize(600, 400),
                new DialogSize(300, 200));
        }
        catch (Exception ex) { await GlobalServices.Logger.Error_UI(ex); }
    }
    #endregion

    #region Initialize
    private void Initialize()
    {
        // Orders are set up before the grid, which is configured and initialized next.
        AlgoOrders.Initialize();


        // Every algo column is registered, five are listed, and four of those get AutoColumn.
        // FilledQuantity takes the remaining width with a 100 minimum, while DisplayState sizes to
        // its content.
        AlgoGrid.DataGrid
        .WithColumns(
        UIAlgoRepresentationGridMetadata.Columns.All,
        [
            UIAlgoRepresentationGridMetadata.Columns.SymbolDisplay,
            UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolumeUser,
            UIAlgoRepresentationGridMetadata.Columns.FilledQuantity,
            UIAlgoRepresentationGridMetadata.Columns.DisplayState,
            UIAlgoRepresentationGridMetadata.Columns.ActionText
        ])
        .WithColumnType(UIAlgoRepresentationGridMetadata.Columns.SymbolDisplay, new AutoColumn())
        .WithColumnType(UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolumeUser, new AutoColumn())
        .WithColumnType(UIAlgoRepresentationGridMetadata.Columns.FilledQuantity, new AutoColumn())
        .WithColumnType(UIAlgoRepresentationGridMetadata.Columns.DisplayState, new AutoColumn())
        .ConfigureColumn(UIAlgoRepresentationGridMetadata.Columns.OrderSide, x => x.ColumnSettings.MinWidth = 5)
        .ConfigureColumn(UIAlgoRepresentationGridMetadata.Columns.SymbolExchange, x => x.ColumnSettings.ColumnWidth = new GridLength(125))
        .ConfigureColumn(UIAlgoRepresentationGridMetadata.Columns.AccountName, x => x.ColumnSettings.ColumnWidth = new GridLength(145))
        .ConfigureColumn(UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolumeUser, x => x.ColumnSettings.ColumnWidth = new GridLength(145))
        .ConfigureColumn(UIAlgoRepresentationGridMetadata.Columns.FilledQuantity, x =>
        {
            x.ColumnSettings.MinWidth = 100;
            x.ColumnSettings.ColumnWidth = GridLength.Star;
        })
        .ConfigureColumn(UIAlgoRepresentationGridMetadata.Columns.DisplayState, x => x.ColumnSettings.ColumnWidth = GridLength.Auto)
        .WithSort((UIAlgoRepresentationGridMetadata.Columns.Exchange, global::System.ComponentModel.ListSortDirection.Ascending))
        .WithFilter(x => x.AlgoGuid == Algo.GetAlgoGuid())
        .ConfigureAllColumns(x => { x.ColumnSettings.ShowSettingsIcon = false; })
        .Configure(x =>
        {
            x.RowSize           = GridElementSize.Compact;
            x.UserCanArrangeColumns  = false;
            x.UserCanGroupColumns    = false;
            x.ShowHeader             = false;
            x.ShowToolbox            = false;
            x.ShowColumnSeparators   = false;
            x.AllowRowSelection      = false;
            x.ShowColumnHeaders      = false;
        });

        AlgoGrid.InitializeAsync();
        // Updates start flowing here as part of construction, and Suspend and Resume toggle them
        // afterwards.
        AlgoGrid.DataGrid.ResumeUpdates();
    }
    #endregion

    #region Algo Info Changed
    private async Task OnAlgoInfoChanged(AlgoInfoDTO arg)
    {
        try
        {
            // Runs on every info update. Errors are logged here rather than thrown back into the
            // notification source. The flag is set on the UI thread, since its change re-evaluates
            // the bound command.
            var canHaltAndSweep = arg.State == AlgorithmState.Running;
            // The value is computed from this update's state. For example, Running gives true and
            // any other state, such as Disrupted, gives false.
            ReactiveUI.RxApp.MainThreadScheduler.Schedule(() => CanHaltAndSweep = canHaltAndSweep);
        }
        catch (Exception ex) { await GlobalServices.Logger.Error_UI(ex); }
    }
    #endregion

    #region Commands
    /// <summary>
    /// Stops the algo with the HaltAndSweepInvoked reason; it can run only while CanHaltAndSweep is
    /// true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanHaltAndSweep))]
    private async Task HaltAndSweep()
    {
        try
        {
            await Algo.Stop(AlgorithmStopReason.HaltAndSweepInvoked);
        }
        catch (Exception ex) { await GlobalServices.Logger.Error_UI(ex); }
    }

    [RelayCommand]
    private async Task CloneFull()
    {
        try
        {
            // The provider takes a list, so the single algo is wrapped in one; false clones the
            // full volume.
            await AlgoGrid.AlgoProvider.TryCloneAlgos([Algo], outstandingVolumeOnly: false);
        }
        catch (Exception ex) { await GlobalServices.Logger.Error_UI(ex); }
    }

    [RelayCommand]
    private async Task CloneRemaining()
    {
        try
        {
            // Same call as CloneFull, but true restricts the clone to the outstanding volume.
            await AlgoGrid.AlgoProvider.TryCloneAlgos([Algo], outstandingVolumeOnly: true);
        }
        catch (Exception ex) { await GlobalServices.Logger.Error_UI(ex); }
    }

    /// <summary>
    /// The bound command parameter selects remaining quantity (true) or full quantity (false)
    /// before the provider opens the edit flow.
    /// </summary>
    [RelayCommand]
    private async Task CloneAndEdit(bool isRemainingQty)
    {
        try
        {
            await AlgoGrid.AlgoProvider.CloneAndEdit(Algo, isRemainingQty);
        }
        catch (Exception ex) { await GlobalServices.Logger.Error_UI(ex); }
    }
    #endregion

    #region Dispose
    public void Dispose()
    {
        // The subscription is released first, so no new info updates schedule work while the child
        // view models are being disposed.
        _algoInfoSubscription?.Dispose();
        AlgoOrders.Dispose();
        Metrics.Dispose();
        AlgoFeedback.Dispose();
    }
    #endregion
}
