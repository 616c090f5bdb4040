/*
 * Coordinates the model plot panel. It builds four sub view models (data, display, display host
 * and tool bar) and re-raises their property changes under the shell's own names, so bindings on
 * the shell stay current. App-wide events (project and section selection, data plot context,
 * inversion completed or deleted, model data, workspace path and settings changes) become loads on
 * the data view model, followed by view resets on the display host. A project switch arms a
 * first-render gate on the display host, which is released once the stored per-project bar width
 * has been applied or loading has failed. Plot clicks resolve the nearest station on the active X
 * axis and drive the data-fit view, the 1D model window, the dialogs, GPS copying and the single
 * and batch plot exports.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using OxyPlot;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Features.ModelPlot.Domain.Entities;
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Features.ModelPlot.Domain.UseCases.Interfaces;
using TEMImage.Features.ModelPlot.Settings;
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Contracts.Model1dWindow;
using TEMImage.Shared.Contracts.Plotting;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Events.Events.DataPlot;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Events.Events.Plotting;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Events.Selection;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Plot.ModelPlot;
using TEMImage.Shared.UI.Plot.ModelPlot.Entities;
using TEMImage.Shared.Utilities.SavePlot;
using SavePlotExporter = TEMImage.Shared.Utilities.SavePlot.SavePlot;

namespace TEMImage.Features.ModelPlot.Presentation.ViewModels;

public partial class ModelPlotShellViewModel : ObservableObject, IDisposable, IColorScaleMenuHost, IModelPlotContextStationTarget
{
    private readonly IEventSystem _events;
    private readonly IModelPlotActiveProject _activeProject;
    private readonly ISubscribeToModelPlotChangesUseCase _subscribeToModelChanges;
    private readonly IPlotModelsUseCase _modelPlotDataUseCase;
    private readonly ILogger<ModelPlotShellViewModel> _logger;
    private readonly IModelBarWidth _barWidth;
    private readonly IDispatcher _dispatcher;
    private readonly ISetting<ModelPlotSettings> _modelPlotSettings;
    private readonly IModelPlotSingleSounding _singleSoundingDialog;
    private readonly IInversionPropertiesDialogContract _inversionProperties;
    private readonly IShowModelDataFitUseCase _showModelDataFit;
    private readonly IModel1dWindowContract _model1dWindowContract;
    /// <summary>
    /// Handle returned by the model-change use case in the constructor. It is disposed in Dispose,
    /// which ends the OnModelDataChanged callbacks.
    /// </summary>
    private IDisposable? _modelChangeSubscription;
    /// <summary>
    /// OnModelDataChanged sets this with Interlocked.Exchange, so overlapping change notifications
    /// never start a second RefreshStationsOnlyAsync; it is reset to 0 in that method's finally
    /// block.
    /// </summary>
    private int _isRefreshing; // 0 = idle, 1 = busy (thread-safe guard)
    /// <summary>
    /// OnShowLinePlot increments this for each new section and keeps its own copy. A load whose
    /// copy no longer matches returns before clearing the selection or resetting the view.
    /// </summary>
    private long _lineSwitch; // latest line-switch request; stale results are discarded
    private readonly IWorkspacePathProviderContract _workspacePath;
    /// <summary>
    /// Run ids that OnInversionCompleted has already handled, so a repeated completion event for
    /// the same run is ignored. OnWorkspacePathChanged clears it, which lets runs in the new
    /// workspace be handled again.
    /// </summary>
    private readonly HashSet<long> _handledInversionIds = new();

    /// <summary>
    /// Station targeted by the plot context menu, set by SetContextStationAtProfileCoordinate. It
    /// is null when no station was resolved, and then the station-based Can* flags are false.
    /// </summary>
    private StationPlotModel? _contextStation;
    /// <summary>
    /// Model ids in the current data-fit selection. A plain click replaces it with one id and a
    /// Ctrl-click toggles one id. Project switches and OpenSoundingPlotForModelFit reset it.
    /// </summary>
    private readonly HashSet<long> _selectedDataFitModelIds = [];
    /// <summary>
    /// Data-X of the last right click, stored by OnModelContextRequested.
    /// OpenSoundingPlotForModelFit and OpenModel1dWindow read it instead of the current pointer
    /// position.
    /// </summary>
    private double? _pendingContextX;
    /// <summary>
    /// The constructor creates the sub view models in dependency order: Data, Display, DisplayHost
    /// (which takes both), then ToolBar (which takes Display and DisplayHost).
    /// </summary>
    public ModelPlotDataViewModel Data { get; }
    public ModelPlotDisplayViewModel Display { get; }
    public ModelPlotDisplayHostViewModel DisplayHost { get; }

    public ModelPlotToolBarViewModel ToolBar { get; }

    /// <summary>
    /// These properties forward the tool bar's own command instances, so the view can bind them on
    /// the shell.
    /// </summary>
    public IAsyncRelayCommand SetMinMaxCommand => ToolBar.SetMinMaxCommand;
    public IAsyncRelayCommand SetYAxisLimitsCommand => ToolBar.SetYAxisLimitsCommand;
    public IRelayCommand ResetViewCommand => ToolBar.ResetViewCommand;
    public IRelayCommand FlipColorMapCommand => ToolBar.FlipColorMapCommand;
    public IRelayCommand ToggleDoiLineCommand => ToolBar.ToggleDoiLineCommand;
    public IRelayCommand ToggleDataFitLineCommand => ToolBar.ToggleDataFitLineCommand;
    public IRelayCommand SetBar1DViewCommand => ToolBar.SetBar1DViewCommand;
    public IRelayCommand SetInterpolatedOnlyViewCommand => ToolBar.SetInterpolatedOnlyViewCommand;
    public IRelayCommand SetBothViewsCommand => ToolBar.SetBothViewsCommand;
    public IRelayCommand SetJetPaletteCommand => ToolBar.SetJetPaletteCommand;
    public IRelayCommand SetTurboPaletteCommand => ToolBar.SetTurboPaletteCommand;
    public IRelayCommand SetGistNcarPaletteCommand => ToolBar.SetGistNcarPaletteCommand;
    public IRelayCommand SetRainbowPaletteCommand => ToolBar.SetRainbowPaletteCommand;
    public IRelayCommand SetCertR1PaletteCommand => ToolBar.SetCertR1PaletteCommand;
    public IRelayCommand SetViridisPaletteCommand => ToolBar.SetViridisPaletteCommand;
    public IRelayCommand ZoomInCommand => ToolBar.ZoomInCommand;
    public IAsyncRelayCommand SetBarWidthCommand => ToolBar.SetBarWidthCommand;
    /// <summary>
    /// The Y-axis commands are built in the constructor rather than forwarded: they set
    /// DisplayHost.YAxisMode and raise the shell's two selection flags.
    /// </summary>
    public IRelayCommand SetElevationModeCommand { get; }
    public IRelayCommand SetDepthModeCommand { get; }

    public IAsyncRelayCommand OpenSingleSoundingForStationCommand { get; }
    /// <summary>
    /// True only when a context station is targeted, a project is loaded and the selected inversion
    /// has a positive run id. A missing inversion counts as run id 0.
    /// </summary>
    public bool CanOpenSingleSoundingForStation
        => _contextStation is not null
        && Data.CurrentProjectId is not null
        && (Data.SelectedInversion?.InversionRunId ?? 0) > 0;
    public IAsyncRelayCommand ShowInversionPropertiesCommand { get; }
    public bool CanShowInversionProperties
        => (Data.SelectedInversion?.InversionRunId ?? 0) > 0;
    /// <summary>
    /// The property pattern requires both coordinates to be non-null; one coordinate alone disables
    /// copying.
    /// </summary>
    public bool CanCopyGpsLocation
        => _contextStation is { Latitude: not null, Longitude: not null };

    /// <summary>
    /// Pass-through to Display. Changes are announced by the Display.PropertyChanged handler in the
    /// constructor, not by these setters.
    /// </summary>
    public bool IsColorMapFlipped { get => Display.IsColorMapFlipped; set => Display.IsColorMapFlipped = value; }
    public bool ShowDoiLine { get => Display.ShowDoiLine; set => Display.ShowDoiLine = value; }
    public bool ShowDataFitLine { get => Display.ShowDataFitLine; set => Display.ShowDataFitLine = value; }
    public bool IsBar1DViewSelected => Display.IsBar1DViewSelected;
    public bool IsInterpolatedOnlyViewSelected => Display.IsInterpolatedOnlyViewSelected;
    public bool IsBothViewsSelected => Display.IsBothViewsSelected;
    /// <summary>
    /// The Display handler raises this when either line toggle changes, because it depends on both.
    /// </summary>
    public bool HasLineLegends => ShowDoiLine || ShowDataFitLine;
    public bool IsJetPaletteSelected => Display.IsJetPaletteSelected;
    public bool IsTurboPaletteSelected => Display.IsTurboPaletteSelected;
    public bool IsGistNcarPaletteSelected => Display.IsGistNcarPaletteSelected;
    public bool IsRainbowPaletteSelected => Display.IsRainbowPaletteSelected;
    public bool IsCertR1PaletteSelected => Display.IsCertR1PaletteSelected;
    public bool IsViridisPaletteSelected => Display.IsViridisPaletteSelected;

    /// <summary>
    /// The DisplayHost.PropertyChanged handler in the constructor re-raises these three flags.
    /// </summary>
    public bool HasPlotData => DisplayHost.HasPlotData;
    public bool IsElevationModeSelected => DisplayHost.YAxisMode == YAxisMode.Elevation;
    public bool IsDepthModeSelected => DisplayHost.YAxisMode == YAxisMode.Depth;
    public bool IsXAxisDistanceModeSelected => ToolBar.IsXAxisDistanceModeSelected;
    public bool IsXAxisTimeModeSelected => ToolBar.IsXAxisTimeModeSelected;
    public IRelayCommand SetXAxisDistanceModeCommand => ToolBar.SetXAxisDistanceModeCommand;
    public IRelayCommand SetXAxisTimeModeCommand => ToolBar.SetXAxisTimeModeCommand;

    /// <summary>
    /// The command stores the chosen opacity in the settings. The flags below compare the stored
    /// transparency with fixed steps of 0.1.
    /// </summary>
    public IRelayCommand<double> SetDoiOpacityCommand { get; }
    public bool IsDoiOpacity100Selected => IsDoiOpacityValue(1.0);
    public bool IsDoiOpacity90Selected => IsDoiOpacityValue(0.9);
    public bool IsDoiOpacity80Selected => IsDoiOpacityValue(0.8);
    public bool IsDoiOpacity70Selected => IsDoiOpacityValue(0.7);
    public bool IsDoiOpacity60Selected => IsDoiOpacityValue(0.6);
    public bool IsDoiOpacity50Selected => IsDoiOpacityValue(0.5);
    public bool IsDoiOpacity40Selected => IsDoiOpacityValue(0.4);
    public bool IsDoiOpacity30Selected => IsDoiOpacityValue(0.3);
    public bool IsDoiOpacity20Selected => IsDoiOpacityValue(0.2);
    public bool IsDoiOpacity10Selected => IsDoiOpacityValue(0.1);
    public bool IsDoiOpacity0Selected => IsDoiOpacityValue(0.0);
    /// <summary>
    /// The 0.005 tolerance lets a value that is off from a step only by floating-point rounding
    /// still select that step. Steps are 0.1 apart, so at most one flag is true; a stored 0.35
    /// selects none.
    /// </summary>
    private bool IsDoiOpacityValue(double value)
        => Math.Abs(_modelPlotSettings.Value.DoiOverlayTransparency - value) < 0.005;

    // Left-click on the model plot (profile X): shows the data fit of the
    // nearest model and adds it to an open 1D window. With Ctrl pressed the
    // model is toggled in the current data-fit selection.
    public void OnModelLeftClicked(double? profileX, bool controlPressed = false)
    {
        // Both steps resolve the nearest station on their own from the same X. The data-fit update
        // runs first; adding to the 1D window only acts on a window that is already open.
        ShowDataFitForNearestModel(profileX, controlPressed);
        AddNearestModelToOpen1dWindow(profileX);
    }

    private void ShowDataFitForNearestModel(double? profileX, bool controlPressed)
    {
        // Without a loaded project there are no stations to pick from, so the click is ignored.
        if (Data.CurrentProjectId is not int projectId)
            return;

        var station = FindNearestStation(profileX);
        if (station is null)
            return;

        if (controlPressed)
        {
            // HashSet.Add returns false when the id is already present, so a second Ctrl-click
            // removes it. Example: with {5}, Ctrl-click on 7 gives {5, 7}, and a Ctrl-click on 5
            // then gives {7}.
            if (!_selectedDataFitModelIds.Add(station.ModelId))
                _selectedDataFitModelIds.Remove(station.ModelId);
        }
        else
        {
            _selectedDataFitModelIds.Clear();
            _selectedDataFitModelIds.Add(station.ModelId);
        }

        // Markers are redrawn for the whole set, which may be empty after a toggle removed the
        // last id.
        DisplayHost.ModelPlotVm.ShowSelectionMarkersForModels(_selectedDataFitModelIds);
        // Both calls are fire-and-forget and log their own errors. Ctrl sends the whole selection
        // as a list; a plain click sends one id. openIfClosed false routes to TryExecuteAsync
        // rather than ExecuteAsync.
        if (controlPressed)
            _ = ShowModelDataFitsAsync(projectId, [.. _selectedDataFitModelIds], openIfClosed: false);
        else
            _ = ShowModelDataFitAsync(projectId, station.ModelId, openIfClosed: false);
    }

    // Right-click "Open Sounding Plot" entry. Uses the captured data-X
    // under the cursor (set on pointer-right-button-pressed, which
    // fires before the menu renders) so the menu stays anchored to
    // the click location instead of re-evaluating later.
    [RelayCommand]
    private void OpenSoundingPlotForModelFit()
    {
        if (Data.CurrentProjectId is not int projectId)
            return;

        // Uses the X stored at the right click, not where the pointer is now.
        var station = FindNearestStation(_pendingContextX);
        if (station is null)
            return;

        // Replaces any multi-selection with just this model before the fit is shown.
        _selectedDataFitModelIds.Clear();
        _selectedDataFitModelIds.Add(station.ModelId);
        // openIfClosed true routes to ExecuteAsync.
        _ = ShowModelDataFitAsync(projectId, station.ModelId, openIfClosed: true);
    }

    // The model under the cursor can always be opened in the window.
    public bool CanShowModelFitInSoundingPlot => true;

    /// <summary>
    /// Callers discard the returned task, so any exception is caught and logged here rather than
    /// left unobserved.
    /// </summary>
    private async Task ShowModelDataFitAsync(int projectId, long modelId, bool openIfClosed)
    {
        try
        {
            if (openIfClosed)
                await _showModelDataFit.ExecuteAsync(projectId, modelId);
            else
                await _showModelDataFit.TryExecuteAsync(projectId, modelId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show the data fit for model {ModelId}.", modelId);
        }
    }

    /// <summary>
    /// Same as the single-model wrapper, but for a list of model ids.
    /// </summary>
    private async Task ShowModelDataFitsAsync(int projectId, IReadOnlyList<long> modelIds, bool openIfClosed)
    {
        try
        {
            if (openIfClosed)
                await _showModelDataFit.ExecuteAsync(projectId, modelIds);
            else
                await _showModelDataFit.TryExecuteAsync(projectId, modelIds);
        }
        catch (Exception ex)
        {
            // Ids are joined with commas so the log holds them as one value.
            _logger.LogError(ex, "Failed to show data fits for models {ModelIds}.", string.Join(",", modelIds));
        }
    }

    // Picks the station whose on-axis position (in the active X-axis mode)
    // is nearest to the given axis X. Returns null when the set is empty.
    internal static StationPlotModel? ResolveNearestModel(
        IReadOnlyList<StationPlotModel> stations,
        double axisX,
        XSharedAxisMode xMode)
    {
        // Linear scan over all stations. A tie keeps the earlier station because the comparison is
        // a strict less-than. Example: axis positions 10, 20, 30 and axisX 24 give distances 14, 4
        // and 6, so the station at 20 wins; at axisX 15, the station at 10 wins.
        StationPlotModel? best = null;
        var bestDist = double.MaxValue;
        foreach (var s in stations)
        {
            // ToAxisX puts each station in the active X mode, so distances are measured in the
            // same units as the click.
            var d = Math.Abs(ModelPlotDisplayHostViewModel.ToAxisX(s, xMode) - axisX);
            if (d < bestDist)
            {
                bestDist = d;
                best = s;
            }
        }
        return best;
    }

    public ModelPlotShellViewModel(
        IPlotModelsUseCase plotModelsUseCase,
        IModelPlotDataRepository modelPlotRepository,
        ISubscribeToModelPlotChangesUseCase subscribeToModelChanges,
        IModelPlotDisplaySettingsPort displaySettingsPort,
        ISetting<ModelPlotSettings> modelPlotSettings,
        IModelBarWidth barWidth,
        IModelPlotProjectListService projectListService,
        ILogger<ModelPlotDisplayViewModel> displayLogger,
        ILogger<ModelPlotDisplayHostViewModel> displayHostLogger,
        ILogger<ModelPlotToolBarViewModel> toolBarLogger,
        ILogger<ModelPlotShellViewModel> logger,
        IColorScaleViewModel colorScale,
        IOxyResourceResolver oxyResourceResolver,
        IPlotStyler plotStyler,
        IEventSystem events,
        IModelPlotActiveProject activeProject,
        IAxisSyncGroup axisGroup,
        ICursorSyncGroup cursorGroup,
        IDialogService dialogService,
        IShowModelDataFitUseCase showModelDataFit,
        IDispatcher dispatcher,
        IModelPlotSingleSounding singleSoundingDialog,
        IModel1dWindowContract model1dWindowContract,
        IWorkspacePathProviderContract workspacePath,
        IInversionPropertiesDialogContract inversionProperties)
    {
        // The handlers attached to external objects here and below are detached in Dispose.
        _workspacePath = workspacePath;
        _workspacePath.PropertyChanged += OnWorkspacePathChanged;
        _model1dWindowContract = model1dWindowContract;
        _subscribeToModelChanges = subscribeToModelChanges;
        _modelPlotDataUseCase = plotModelsUseCase;
        _events = events;
        _activeProject = activeProject;
        _logger = logger;
        _barWidth = barWidth;
        _dispatcher = dispatcher;
        _modelPlotSettings = modelPlotSettings;
        _singleSoundingDialog = singleSoundingDialog;
        _inversionProperties = inversionProperties;
        _showModelDataFit = showModelDataFit;
        // The two async commands take CanExecute predicates. SetContextStationAtProfileCoordinate
        // calls NotifyCanExecuteChanged on them after the target changes.
        SetDoiOpacityCommand = new RelayCommand<double>(SetDoiOpacity);
        OpenSingleSoundingForStationCommand = new AsyncRelayCommand(
            OpenSingleSoundingForStationAsync,
            () => CanOpenSingleSoundingForStation);
        ShowInversionPropertiesCommand = new AsyncRelayCommand(
            ShowInversionPropertiesAsync,
            () => CanShowInversionProperties);

        // Data is built first because DisplayHost and the click handlers read its stations and
        // project id.
        Data = new ModelPlotDataViewModel(
            plotModelsUseCase,
            modelPlotRepository,
            dispatcher,
            activeProject);

        Display = new ModelPlotDisplayViewModel(
            displaySettingsPort,
            modelPlotSettings,
            displayLogger);
        Display.PropertyChanged += (_, e) =>
        {
            // Re-raise display property changes on the shell with the same
            // name, so consumers bound to ModelPlotShellViewModel still get
            // notified of the palette/flip/DOI/data-fit state held by the
            // display sub-VM.
            switch (e.PropertyName)
            {
                case nameof(ModelPlotDisplayViewModel.IsColorMapFlipped):
                    OnPropertyChanged(nameof(IsColorMapFlipped));
                    break;
                case nameof(ModelPlotDisplayViewModel.ShowDoiLine):
                    OnPropertyChanged(nameof(ShowDoiLine));
                    break;
                case nameof(ModelPlotDisplayViewModel.ShowDataFitLine):
                    OnPropertyChanged(nameof(ShowDataFitLine));
                    break;
                case nameof(ModelPlotDisplayViewModel.DisplayMode):
                    OnPropertyChanged(nameof(IsBar1DViewSelected));
                    OnPropertyChanged(nameof(IsInterpolatedOnlyViewSelected));
                    OnPropertyChanged(nameof(IsBothViewsSelected));
                    break;
                case nameof(ModelPlotDisplayViewModel.SelectedColorMap):
                    OnPropertyChanged(nameof(IsJetPaletteSelected));
                    OnPropertyChanged(nameof(IsTurboPaletteSelected));
                    OnPropertyChanged(nameof(IsGistNcarPaletteSelected));
                    OnPropertyChanged(nameof(IsRainbowPaletteSelected));
                    OnPropertyChanged(nameof(IsCertR1PaletteSelected));
                    OnPropertyChanged(nameof(IsViridisPaletteSelected));
                    break;
            }
            // HasLineLegends depends on both toggles, so it is raised in addition to the matching
            // switch case.
            if (e.PropertyName == nameof(ModelPlotDisplayViewModel.ShowDoiLine)
                || e.PropertyName == nameof(ModelPlotDisplayViewModel.ShowDataFitLine))
            {
                OnPropertyChanged(nameof(HasLineLegends));
            }
        };

        DisplayHost = new ModelPlotDisplayHostViewModel(
            colorScale,
            oxyResourceResolver,
            plotStyler,
            dispatcher,
            events,
            Data,
            Display,
            axisGroup,
            cursorGroup,
            displayHostLogger);

        // Tool bar (project combo + action buttons).
        ToolBar = new ModelPlotToolBarViewModel(
            Display,
            DisplayHost,
            dialogService,
            events,
            modelPlotSettings,
            dispatcher,
            activeProject,
            projectListService,
            toolBarLogger);

        // Plot callbacks: a left click shows the data fit and feeds the 1D window; a right click
        // only stores X for the context menu.
        DisplayHost.ModelPlotVm.OnModelLeftClicked = OnModelLeftClicked;
        DisplayHost.ModelPlotVm.OnModelRightClicked = OnModelContextRequested;

        // Re-raise X-axis mode change notifications on the shell so the
        // header Distance / Time toggle buttons (bound to the shell)
        // refresh when the mode changes on the toolbar.
        ToolBar.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(ModelPlotToolBarViewModel.IsXAxisDistanceModeSelected):
                    OnPropertyChanged(nameof(IsXAxisDistanceModeSelected));
                    break;
                case nameof(ModelPlotToolBarViewModel.IsXAxisTimeModeSelected):
                    OnPropertyChanged(nameof(IsXAxisTimeModeSelected));
                    break;
            }
        };

        // Bar width edits from the tool bar are saved for the current project. SaveBarWidthAsync
        // catches and logs its own errors.
        ToolBar.BarWidthChanged += async (_, width) => await SaveBarWidthAsync(width);
        // Listens for widths saved by others. Saves made here pass this as source and are filtered
        // out in the handler.
        _barWidth.BarWidthChanged += OnBarWidthChangedExternally;

        // Both flags are raised right away. The DisplayHost.PropertyChanged handler also raises
        // them when YAxisMode changes.
        SetElevationModeCommand = new RelayCommand(() =>
        {
            DisplayHost.YAxisMode = YAxisMode.Elevation;
            OnPropertyChanged(nameof(IsElevationModeSelected));
            OnPropertyChanged(nameof(IsDepthModeSelected));
        });
        SetDepthModeCommand = new RelayCommand(() =>
        {
            DisplayHost.YAxisMode = YAxisMode.Depth;
            OnPropertyChanged(nameof(IsElevationModeSelected));
            OnPropertyChanged(nameof(IsDepthModeSelected));
        });

        DisplayHost.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(ModelPlotDisplayHostViewModel.HasPlotData):
                    OnPropertyChanged(nameof(HasPlotData));
                    break;
                case nameof(ModelPlotDisplayHostViewModel.YAxisMode):
                    OnPropertyChanged(nameof(IsElevationModeSelected));
                    OnPropertyChanged(nameof(IsDepthModeSelected));
                    break;
            }
        };

        // Each subscription is keyed by this, so Dispose can unsubscribe by event type.
        _events.Subscribe<ProjectSelectionChangedEvent>(this, OnProjectSelectionChanged);
        _events.Subscribe<SectionSelectedEvent>(this, OnShowLinePlot);
        _events.Subscribe<DataPlotContextChangedEvent>(this, OnDataPlotContextChanged);
        _events.Subscribe<InversionCompletedEvent>(this, OnInversionCompleted);
        _events.Subscribe<InversionDeletedEvent>(this, OnInversionDeleted);
        _modelPlotSettings.PropertyChanged += OnModelPlotSettingsChanged;
        // Registered last, after every sub view model the callback reads has been assigned.
        _modelChangeSubscription = _subscribeToModelChanges.Execute(OnModelDataChanged);
    }

    // Ignore same-id calls, which would reinit the line plot for no reason.
    private async void OnProjectChanged(object? sender, ProjectListItem? project)
    {
        // A null project clears the current project and stations on the UI thread.
        var projectId = project?.Id;
        if (projectId is null)
        {
            RunOnUiThread(() =>
            {
                Data.CurrentProjectId = null;
                Data.ClearStations();
            });
            return;
        }
        if (Data.CurrentProjectId == projectId.Value) return;
        await SwitchToProjectAsync(projectId.Value);
    }

    private async void OnProjectSelectionChanged(object? sender, ProjectSelectionChangedEvent e)
    {
        // Only the first id of the selection is used. An empty list maps to 0 and is handled like
        // no project.
        int projectId = e.ProjectIds.Count > 0 ? e.ProjectIds[0] : 0;

        // No valid project: clear the tool bar selection, the current project and the stations on
        // the UI thread.
        if (projectId <= 0)
        {
            RunOnUiThread(() =>
            {
                ToolBar.SelectedProject = null;
                Data.CurrentProjectId = null;
                Data.ClearStations();
            });
            return;
        }

        // Re-selecting the current project does nothing, so the loaded view is kept.
        if (Data.CurrentProjectId == projectId) return;
        await SwitchToProjectAsync(projectId);
    }

    private async Task SwitchToProjectAsync(int projectId)
    {
        // The gate is armed before anything else, and the returned generation identifies this
        // switch. ApplyStoredBarWidthAsync releases it in its finally block; on a load failure the
        // catch below releases it.
        int gateGeneration = DisplayHost.ArmFirstRenderGate();
        // Set before the first await, so handlers that compare CurrentProjectId during the switch
        // already see the new project.
        Data.CurrentProjectId = projectId;
        // Model ids from the previous project do not apply to the new one, so the data-fit
        // selection is emptied.
        _selectedDataFitModelIds.Clear();

        // Reset per-project inversion state so the previous project's
        // inversion selection does not leak into the new project.
        Data.ResetInversionsToDefault();

        // Clear up front so the previous project's stations are not shown
        // for the new project.
        Data.ClearStations();

        // Reset the model plot's view before loading stations, so the previous
        // project's axis bounds are not carried over to the new project.
        DisplayHost.ResetView();

        await ToolBar.RefreshAndSelectProjectAsync(projectId); // updates combo + filter listeners
        try
        {
            // Stations load first. The stored width is applied next, and that call releases the
            // gate whether or not the width could be read.
            await Data.LoadProjectAsync(projectId);
            await ApplyStoredBarWidthAsync(projectId, gateGeneration);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading project {ProjectId}", projectId);
            // On failure the gate is released here. When the release reports true, the view is
            // reset the same way ApplyStoredBarWidthAsync does it.
            if (DisplayHost.ReleaseFirstRenderGate(gateGeneration))
                DisplayHost.ResetViewForLineSwitch();
        }
    }

    /// <summary>
    /// When called off the UI thread, Post queues the action and returns at once, so the action
    /// runs later, not before this method returns.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        // Check if we are on the UI thread (this is true when the current thread and UI thread are the same (i.e. main thread))
        if (_dispatcher.CheckAccess())
            action();
        else
            _dispatcher.Post(action);
    }

    /// <summary>
    /// async void event handler, so every exception has to be caught here. Nothing happens until a
    /// project is loaded.
    /// </summary>
    private async void OnShowLinePlot(object? sender, SectionSelectedEvent e)
    {
        try
        {
            if (Data.CurrentProjectId is not null)
            {
                if (e.Section.Equals(Data.CurrentSection))
                    return; // same view already loaded - a full-line re-select must not reload or reset the view

                // Each call takes a new id. A later call bumps the counter again, which marks this
                // load as stale.
                long switchId = ++_lineSwitch;
                // Phase 1: suppress rebuild while the new line's stations load.
                DisplayHost.SuppressRebuild = true;
                try
                {
                    await Data.LoadBySectionAsync(Data.CurrentProjectId.Value, e.Section);
                    // A stale load returns with SuppressRebuild still set. The newer switch set it
                    // too, and its own Phase 2 follows.
                    if (switchId != _lineSwitch) return; // a newer switch is in flight - its own setup wins
                    Display.ClearSelection(); // remaining stations from another line - bars/folds would point at the wrong stations
                }
                catch
                {
                    // Phase 2 is skipped on failure, so suppression is lifted here before the
                    // exception reaches the outer handlers.
                    DisplayHost.SuppressRebuild = false;
                    throw;
                }
                // Phase 2: reset the view for the new line and render it.
                DisplayHost.ResetViewForLineSwitch();
            }
        }
        catch (OperationCanceledException)
        {
            // Project switched away - this line was only prefetched, nothing to show.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading line plot");
        }
    }

    private async void OnDataPlotContextChanged(object? sender, DataPlotContextChangedEvent e)
    {
        // Needs a section and a positive project id to start from.
        if (e.SelectedSection == null || e.ProjectUid <= 0) return;

        // Only starts the plot when no project is loaded yet; once a project is current, this
        // event is ignored.
        if (Data.CurrentProjectId.HasValue) return;

        try
        {
            await SwitchToProjectAsync(e.ProjectUid);

            // Checked again after the switch, because another handler may have changed the current
            // project during the awaits.
            if (Data.CurrentProjectId == e.ProjectUid && e.SelectedSection != null)
                await Data.LoadBySectionAsync(e.ProjectUid, e.SelectedSection);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error bootstrapping model plot from DataPlot context");
        }
    }

    private async void OnInversionCompleted(object? sender, InversionCompletedEvent e)
    {
        // Marshals to the UI thread by posting a re-entry of this handler, so the rest always runs
        // on the UI thread.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Post(() => OnInversionCompleted(sender, e));
            return;
        }

        // Add returns false for a run that was already handled, so duplicate completions stop
        // here.
        if (!_handledInversionIds.Add(e.InversionRunId)) return;

        var projectId = (int)e.ProjectId;
        // A completion for another project first makes that project current: it is selected in the
        // shared active-project service and loaded.
        if (Data.CurrentProjectId != projectId)
        {
            Data.CurrentProjectId = projectId;
            RunOnUiThread(() => _activeProject.Select(projectId));
            await SwitchToProjectAsync(projectId);
        }

        try
        {
            // Section choice: keep the current section if the inversion lists it, else take its
            // first listed section, else query the first section holding the run's models.
            var section = Data.CurrentSection != null && e.Sections.Any(s => s.Equals(Data.CurrentSection))
                ? Data.CurrentSection
                : e.Sections.FirstOrDefault();
            if (section is null)
                section = await Data.GetFirstSectionForInversionAsync(projectId, e.InversionRunId);
            if (section is null)
            {
                _logger.LogDebug("Not showing completed inversion {InversionRunId}: no section with its models was found", e.InversionRunId);
                return;
            }

            // The project may have changed during the awaits; the result is then dropped.
            if (Data.CurrentProjectId != projectId)
                return;

            await Data.ShowInversionAsync(projectId, e.InversionRunId, section);

            // If the run is still missing from the available inversions after being shown, the
            // first section holding its models is looked up and the run is shown there instead.
            if (!Data.AvailableInversions.Any(inv => inv.InversionRunId == e.InversionRunId))
            {
                var target = await Data.GetFirstSectionForInversionAsync(projectId, e.InversionRunId);
                if (target is not null && Data.CurrentProjectId == projectId)
                {
                    section = target;
                    await Data.ShowInversionAsync(projectId, e.InversionRunId, target);
                }
            }

            // Other views are asked to move to the section that was finally shown.
            if (section is not null)
                _events.Raise(new NavigateToSectionRequestEvent(section));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling inversion completion for project {ProjectId}", projectId);
        }
    }

    // Applies the project's stored bar width. The read is async so the UI
    // thread is never blocked; if another project became current while it
    // was running, the width is dropped. gateGeneration identifies the
    // switch's first-render gate (-1: no gate to release) and is released
    // in every case.
    private async Task ApplyStoredBarWidthAsync(int projectId, int gateGeneration = -1)
    {
        try
        {
            double? barWidth = null;
            try
            {
                // A failed read leaves barWidth null, which the warning describes as the auto
                // width.
                barWidth = await _barWidth.GetBarWidthAsync(projectId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not load the bar width for project {ProjectId}; leaving it at the auto width", projectId);
            }

            // Drops the width when another project became current during the read. A null current
            // project does not block it.
            if (Data.CurrentProjectId is int currentProjectId && currentProjectId != projectId)
                return;

            Display.BarWidth = barWidth;
        }
        finally
        {
            // The gate is released in every case, including early returns and failed reads.
            if (DisplayHost.ReleaseFirstRenderGate(gateGeneration))
                DisplayHost.ResetViewForLineSwitch();
        }
    }

    // Persists the displayed bar width for the displayed project.
    // Called when the bar width changes through the toolbar; never run from the
    // project-switch path, so a project's own stored width is never overwritten
    // before it has been applied.
    internal async Task SaveBarWidthAsync(double barWidth)
    {
        if (Data.CurrentProjectId is int projectId)
        {
            try
            {
                // Passing this as the source lets OnBarWidthChangedExternally skip the
                // notification for this save.
                await _barWidth.SaveBarWidthAsync(projectId, barWidth, source: this);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not save bar width for project {ProjectId}", projectId);
            }
        }
    }

    private void OnBarWidthChangedExternally(object? sender, ModelBarWidthChangeEventArgs e)
    {
        if (e.Source == this)
            return; // our own save — CurrentProjectId may already have moved to another project

        // The int id is widened to long? to compare with the event. A null current project never
        // matches a non-null project id.
        if ((long?)Data.CurrentProjectId != e.ProjectId)
            return; // width saved for another project

        RunOnUiThread(() =>
        {
            // Re-check on the UI thread: the displayed project may have changed while the save ran.
            if ((long?)Data.CurrentProjectId != e.ProjectId)
                return;

            // Equals compares the nullable widths by value, including null against a value, so an
            // equal width is not assigned again.
            if (!Equals(Display.BarWidth, e.BarWidth))
                Display.BarWidth = e.BarWidth;
        });
    }

    private async void OnInversionDeleted(object? sender, InversionDeletedEvent e)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Post(() => OnInversionDeleted(sender, e));
            return;
        }

        // Deletions in other projects do not affect the inversions listed here.
        if (Data.CurrentProjectId != (int)e.ProjectId)
            return;

        try
        {
            // The deleted run id is passed so the data view model can update its list of available
            // inversions.
            await Data.RefreshAvailableInversionsOnlyAsync(e.InversionRunId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing inversions after deletion of {InversionRunId}", e.InversionRunId);
        }

    }

    private void OnWorkspacePathChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name is the INotifyPropertyChanged signal that all properties
        // changed, so it counts as a path change.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(IWorkspacePathProviderContract.CurrentPath)) 
        {
            // Run ids and data state belong to the old workspace and are reset.
            _handledInversionIds.Clear(); 
            Data.ResetForWorkspaceSwitch();
        }
    }

    private async void OnModelPlotSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of the whole settings value is handled.
        if (e.PropertyName != nameof(ISetting<ModelPlotSettings>.Value))
            return;

        // Refreshes the DOI opacity flags, then re-applies the current project's stored bar width.
        RaiseDoiOpacityChanged();
        // The stored bar width is per project: apply it instead of the leftover one.
        if (Data.CurrentProjectId is int projectId)
            await ApplyStoredBarWidthAsync(projectId);
    }

    private void SetDoiOpacity(double value)
    {
        // The change comes back through OnModelPlotSettingsChanged, which refreshes the opacity
        // flags.
        _modelPlotSettings.Modify(settings =>
        {
            settings.DoiOverlayTransparency = value;
            return settings;
        });
    }

    private void RaiseDoiOpacityChanged()
    {
        OnPropertyChanged(nameof(IsDoiOpacity0Selected));
        OnPropertyChanged(nameof(IsDoiOpacity10Selected));
        OnPropertyChanged(nameof(IsDoiOpacity20Selected));
        OnPropertyChanged(nameof(IsDoiOpacity30Selected));
        OnPropertyChanged(nameof(IsDoiOpacity40Selected));
        OnPropertyChanged(nameof(IsDoiOpacity50Selected));
        OnPropertyChanged(nameof(IsDoiOpacity60Selected));
        OnPropertyChanged(nameof(IsDoiOpacity70Selected));
        OnPropertyChanged(nameof(IsDoiOpacity80Selected));
        OnPropertyChanged(nameof(IsDoiOpacity90Selected));
        OnPropertyChanged(nameof(IsDoiOpacity100Selected));
    }

    // Resolves the station at the given profile coordinate as the target of
    // the context menu commands and refreshes their availability.
    public void SetContextStationAtProfileCoordinate(double profileCoordinate)
    {
        // The target is null for a missing, NaN or infinite coordinate or an empty station list.
        // The three flags and commands are refreshed so the menu reflects the new target.
        _contextStation = FindNearestStation(profileCoordinate);
        OnPropertyChanged(nameof(CanOpenSingleSoundingForStation));
        OpenSingleSoundingForStationCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanCopyGpsLocation));
        CopyGpsLocationCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanShowInversionProperties));
        ShowInversionPropertiesCommand.NotifyCanExecuteChanged();
    }

    // Copies the targeted station's GPS coordinate to the clipboard
    // ("(lat, lon)", 7 decimals) from the plot context menu.
    [RelayCommand(CanExecute = nameof(CanCopyGpsLocation))]
    private async Task CopyGpsLocation()
    {
        // Copies only when both coordinates exist and the desktop lifetime has a main window
        // clipboard; otherwise nothing happens. Invariant culture gives "(52.1234567, 4.1234567)"
        // style text with a dot decimal separator.
        if (_contextStation is { Latitude: { } latitude, Longitude: { } longitude }
            && Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow.Clipboard: { } clipboard })
        {
            await clipboard.SetTextAsync(string.Create(
                CultureInfo.InvariantCulture,
                $"({latitude:F7}, {longitude:F7})"));
        }
    }

    private async Task OpenSingleSoundingForStationAsync()
    {
        // Pattern-matches the station's line and station numbers, and also requires a loaded
        // project.
        if (_contextStation is not { LineNumber: var lineNumber, StationNumber: var stationNumber }
            || Data.CurrentProjectId is not int projectId)
            return;

        var selectedInversion = Data.SelectedInversion;
        long inversionRunId = selectedInversion?.InversionRunId ?? 0;
        // The run id rule is checked again when the command runs, since the selection may have
        // changed after CanExecute was evaluated.
        if (inversionRunId <= 0)
            return;

        await _singleSoundingDialog.ShowForStationAsync(
            projectId, inversionRunId, lineNumber, stationNumber);
    }

    private Task ShowInversionPropertiesAsync()
    {
        // A missing inversion counts as run id 0, and no dialog is shown.
        long inversionRunId = Data.SelectedInversion?.InversionRunId ?? 0;
        if (inversionRunId <= 0)
            return Task.CompletedTask;

        return _inversionProperties.ShowAsync(inversionRunId);
    }

    public void Dispose()
    {
        _workspacePath.PropertyChanged -= OnWorkspacePathChanged;
        _modelPlotSettings.PropertyChanged -= OnModelPlotSettingsChanged;
        _barWidth.BarWidthChanged -= OnBarWidthChangedExternally;
        // Ends the model-change callbacks before the sub view models they use are disposed.
        _modelChangeSubscription?.Dispose();
        _events.Unsubscribe<ProjectSelectionChangedEvent>(this);
        _events.Unsubscribe<SectionSelectedEvent>(this);
        _events.Unsubscribe<DataPlotContextChangedEvent>(this);
        _events.Unsubscribe<InversionCompletedEvent>(this);
        _events.Unsubscribe<InversionDeletedEvent>(this);
        // Sub view models are disposed after all handlers and subscriptions are detached.
        ToolBar.Dispose();
        DisplayHost.Dispose();
        Display.Dispose();
    }

    /// <summary>
    /// Callback for model data changes, possibly raised off the UI thread. It re-posts itself to
    /// the UI thread first.
    /// </summary>
    private async void OnModelDataChanged(bool databaseChanged)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Post(() => OnModelDataChanged(databaseChanged));
            return;
        }

        // After a database change the stored bar width is re-applied. The target is the current
        // project, or the tool bar's selected project when none is loaded.
        if (databaseChanged
            && (Data.CurrentProjectId ?? ToolBar.SelectedProject?.Id) is int projectId)
        {
            await ApplyStoredBarWidthAsync(projectId);
        }

        // Early exit while a refresh is running; the Interlocked exchange below claims the refresh
        // atomically.
        if (_isRefreshing == 1)
            return;

        // A refresh needs a loaded project with a line or section context.
        if (Data.CurrentProjectId is null || !Data.HasLineContext)
            return;

        // Only refresh if this is still the currently selected project
        if (ToolBar.SelectedProject?.Id != Data.CurrentProjectId)
            return;

        if (Interlocked.Exchange(ref _isRefreshing, 1) == 1)
            return;

        try
        {
            // Only the station list is reloaded; the current section and view are kept.
            await Data.RefreshStationsOnlyAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing model plot");
        }
        finally
        {
            Interlocked.Exchange(ref _isRefreshing, 0);
        }
    }

    public void OnModelContextRequested(double? sectionX)
    {
        _pendingContextX = sectionX;  // store the x coordinate of the right click to be used by the menu commands
    }

    private void AddNearestModelToOpen1dWindow(double? sectionX)
    {
        // Left-click path. AddModelIfOpen is given the nearest station's model, label and
        // coordinates.
        var station = FindNearestStation(sectionX);
        if (station is null)
            return;

        // Layers become resistivity and thickness arrays through HalfSpaceLayers, and are sent
        // with the DOI, a label and the coordinates.
        _model1dWindowContract.AddModelIfOpen(new Model1dWindowDialogInfo(
            ToResistivities(station),
            ToThicknesses(station),
            station.DOI,
            FormatModelLabel(station),
            station.Latitude,
            station.Longitude));
    }

    [RelayCommand]
    private void OpenModel1dWindow()
    {
        // Right-click menu path. It uses the stored X and calls OpenWithModel instead of
        // AddModelIfOpen.
        var station = FindNearestStation(_pendingContextX);
        if (station is null)
            return;

        _model1dWindowContract.OpenWithModel(new Model1dWindowDialogInfo(
            ToResistivities(station),
            ToThicknesses(station),
            station.DOI,
            FormatModelLabel(station),
            station.Latitude,
            station.Longitude));
    }

    private StationPlotModel? FindNearestStation(double? sectionX)
    {
        // Missing, NaN or infinite X returns null early, so every caller gets null rather than a
        // scan with meaningless distances.
        if (!sectionX.HasValue || double.IsNaN(sectionX.Value) || double.IsInfinity(sectionX.Value))
            return null;

        // The current DisplayHost.XAxisMode decides whether distance or time positions are
        // compared.
        return ResolveNearestModel(Data.Stations, sectionX.Value, DisplayHost.XAxisMode);
    }

    private static double[] ToResistivities(StationPlotModel station)
        => HalfSpaceLayers.ToResistivities(station.Layers);

    private static double[] ToThicknesses(StationPlotModel station)
        => HalfSpaceLayers.ToThicknesses(station.Layers);

    // Label built by the shared Model1d label formatter from the project name,
    // the current section, the station's line number and its profile coordinate.
    private string FormatModelLabel(StationPlotModel station)
        => Model1dWindowLabelFormatter.Format(ToolBar.SelectedProject?.Name,
            Data.CurrentSection, station.LineNumber, station.ProfileCoordinate);

    [RelayCommand]
    private Task SavePlot()
    {
        string? projectName = ToolBar.SelectedProject?.Name;
        string? exportName = projectName;
        var currentSection = Data.CurrentSection;
        if (currentSection is not null && !currentSection.IsSection)
            exportName = string.IsNullOrWhiteSpace(projectName)
                ? $"line_{currentSection.LineNumber}"
                : $"{projectName}_line_{currentSection.LineNumber}";
        // Exports the plot currently on screen with its color scale and the host's current X-axis
        // options.
        return SavePlotExporter.ExportWithDialogAsync(
            DisplayHost.ModelPlotVm.PlotModel,
            DisplayHost.ModelPlotVm.ColorScale,
            _logger,
            exportName,
            DisplayHost.CreateSavePlotXAxisOptions());
    }

    [RelayCommand]
    private async Task SaveAllLinePlots()
    {
        // Needs a loaded project and a selected inversion with a positive run id.
        if (Data.CurrentProjectId is not int projectId || Data.SelectedInversion is not { InversionRunId: > 0 } inversion)
            return;

        PlotSection[] sections;
        // Navigation mode follows the current section kind. Example: a current section from 1000
        // to 3500 cuts sections of 2500 m; in line mode the distance is null.
        var navigationMode = Data.CurrentSection?.IsSection == true
            ? SectionNavigationMode.Section : SectionNavigationMode.Line;
        // In section mode the sections are cut with the current section's length.
        double? sectionDistanceM = Data.CurrentSection?.IsSection == true
            ? Data.CurrentSection.To - Data.CurrentSection.From : null;
        try
        {
            // Section listing runs in the background, off the UI thread.
            sections = (await _dispatcher.RunInBackground(() =>
                _modelPlotDataUseCase.GetProjectSectionsAsync(
                    projectId, navigationMode, sectionDistanceM))).ToArray();
        }
        catch (ProjectHasNoDataException)
        {
            // A project without data and an empty section list both end with the same warning.
            await SavePlotExporter.ShowNoExportSectionsWarningAsync();
            return;
        }
        if (sections.Length == 0)
        {
            await SavePlotExporter.ShowNoExportSectionsWarningAsync();
            return;
        }

        var plotVm = DisplayHost.ModelPlotVm;
        var plots = new List<(string Name, PlotModel Model, SavePlotXAxisOptions Options)>();
        var sectionModels = new Dictionary<PlotSection, List<StationPlotModel>>();
        // Progress runs in three phases: 0 to 35 while finding models, 35 to 50 while building
        // plots, 50 to 100 while exporting.
        plotVm.IsPlotLoading = true;
        plotVm.IsPlotLoadingIndeterminate = false;
        plotVm.PlotLoadingProgress = 0;
        try
        {
            for (int i = 0; i < sections.Length; i++)
            {
                PlotSection section = sections[i];
                plotVm.PlotLoadingMessage = string.Format(Resources.SavePlot_FindingLineModelsFormat, i + 1, sections.Length);
                var models = (await _dispatcher.RunInBackground(() =>
                    _modelPlotDataUseCase.ExecuteAsync(section, inversion.InversionRunId))).ToList();
                // Sections without models are left out, so they are never offered in the prompt.
                if (models.Count > 0)
                    sectionModels[section] = models;
                // Example: after the second of four sections, progress is 35 × 2 / 4 = 17.5.
                plotVm.PlotLoadingProgress = 35d * (i + 1) / sections.Length;
            }
            if (sectionModels.Count == 0)
            {
                await SavePlotExporter.ShowNoModelsWarningAsync();
                return;
            }
            // The prompt gets the sections that have models, whether depth mode is active, whether
            // X is GPS time, and the current section.
            SavePlotExporter.SavePlotBatchOptions? batchOptions =
                await SavePlotExporter.PromptForPlotSectionSelectionAsync(
                    [.. sectionModels.Keys],
                    DisplayHost.YAxisMode == YAxisMode.Depth,
                    ToolBar.XAxisMode == XSharedAxisMode.GpsTimeStamp,
                    Data.CurrentSection);
            // A cancelled prompt or an empty choice ends here; the finally block still clears the
            // loading state.
            if (batchOptions is null || batchOptions.Sections.Count == 0)
                return;

            IReadOnlyList<PlotSection> selectedSections = batchOptions.Sections;
            for (int i = 0; i < selectedSections.Count; i++)
            {
                PlotSection section = selectedSections[i];
                plotVm.PlotLoadingMessage = string.Format(Resources.SavePlot_PreparingLineFormat, i + 1, selectedSections.Count);
                // Each plot is built with the depth choice from the prompt, not the current
                // on-screen Y mode.
                PlotModel sectionPlot = await DisplayHost.BuildExportPlotModelAsync(
                    sectionModels[section], batchOptions.UseDepth);
                string baseProjectName = ToolBar.SelectedProject?.Name ?? $"project_{projectId}";
                // Example names: "section_1000_3500.5" from the 0.### format with invariant
                // culture, or "line_12".
                string sectionName = section.IsSection
                    ? $"section_{section.From.ToString("0.###", CultureInfo.InvariantCulture)}_{section.To.ToString("0.###", CultureInfo.InvariantCulture)}"
                    : $"line_{section.LineNumber}";
                plots.Add((baseProjectName + "_" + sectionName, sectionPlot,
                    DisplayHost.CreateSavePlotXAxisOptions(sectionModels[section])));
                // Example: after the first of three selected sections, progress is 35 + 15 × 1 / 3
                // = 40.
                plotVm.PlotLoadingProgress = 35 + 15d * (i + 1) / selectedSections.Count;
            }
            plotVm.PlotLoadingProgress = 50;

            string defaultOutputName = ToolBar.SelectedProject?.Name ?? $"project_{projectId}";
            string defaultFileName = $"{defaultOutputName}_model_plots";
            // The progress callback maps completed out of total exports onto 50 to 100, e.g. 2 of
            // 4 gives 75.
            await SavePlotExporter.ExportBatchWithDialogAsync(plots,
                plotVm.ColorScale, _logger, DisplayHost.CreateSavePlotXAxisOptions(),
                defaultFileName, (completed, total) =>
                {
                    plotVm.PlotLoadingMessage = string.Format(Resources.SavePlot_ExportingLineFormat, completed, total);
                    plotVm.PlotLoadingProgress = 50 + 50d * completed / total;
                }, plots.Count, 1200, 400, batchOptions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not prepare model plots for batch export for project {ProjectId}", projectId);
        }
        finally
        {
            // Runs on every path, including early returns and errors: the bar goes back to
            // indeterminate and the overlay is hidden.
            plotVm.IsPlotLoadingIndeterminate = true;
            plotVm.IsPlotLoading = false;
        }
    }
}
