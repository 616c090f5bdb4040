/*
 * Keeps one inversion run's tree node in step with its job state, its run-level mean resistivity
 * map progress, its child grid sets and its map marker styling. The constructor reads the job
 * info, subscribes to inversion and mean resistivity map progress events and the grid set port's
 * creation event, then starts loading grid sets without awaiting them. Marker changes raise a
 * customization event and are saved through the map customization port unless _suppressPersistence
 * is set. Removal, map point editing and ApplyPersistedState raise that flag around their own
 * changes. Dispose is the only place the subscriptions are detached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Presentation.Dialogs;
using TEMImage.Lang;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Events.Events.MeanResistivityMaps;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

public sealed partial class ModelNodeViewModel : ObservableObject, IDisposable
{
    private readonly IEventSystem _eventSystem;
    private readonly IProjectMapCustomizationPort? _mapCustomizationPort;
    private readonly IMapPointsEditorDialog _mapPointsEditorDialog;
    private readonly IExportDialog _exportDialog;
    private readonly ISingleSoundingDialog _singleSoundingDialog;
    private readonly IResistivityGridSetPort _gridSetPort;
    private readonly IMeanResistivityMapsProgressDialogPort _meanResistivityMapsProgressDialogPort;
    private readonly IInversionJobManagerPort _inversionJobManager;
    private readonly IMessageDialog _dialogs;
    private readonly IFilePickerService _filePicker;
    private readonly IDispatcher _dispatcher;
    private readonly IResistivityMapOpacityPort _opacityService;
    private readonly ILogger<ModelNodeViewModel> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly Action<ModelNodeViewModel>? _onRemoved;
    private readonly Action<ModelNodeViewModel>? _onDeleted;
    private readonly Action<ModelNodeViewModel>? _onDeleteFailed;
    private readonly Action<GridSetNodeViewModel>? _onGridSetSelected;
    private readonly Action<GridSetNodeViewModel>? _onGridSetUnselected;
    /// <summary>
    /// While true, visibility and styling changes still raise map events but skip PersistAsync.
    /// RemoveFromUI, EditMapPointsAsync and ApplyPersistedState set it; the delete methods, the
    /// editor's exit paths and ApplyPersistedState's finally block reset it.
    /// </summary>
    private bool _suppressPersistence;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked, so at most one posted grid set refresh
    /// is pending; creation notifications that arrive while it is 1 are dropped.
    /// </summary>
    private int _refreshPending;

    [ObservableProperty]
    private string _name = string.Empty;

    public event Action<ModelNodeViewModel>? RenameRequested;

    public IRelayCommand<object> RenameModelNodeCommand { get; }

    public long InversionRunId { get; private set; }

    public DateTime CreatedAt { get; }

    public DateTime? FinishedAt { get; }

    public ObservableCollection<GridSetNodeViewModel> GridSets { get; } = new();

    public IReadOnlyList<ModelNodeCustomizationChangedEvent.SymbolType> ShapeOptions { get; }

    [ObservableProperty]
    private bool _showOnMap;

    [ObservableProperty]
    private Color _mapColor = Color.Parse("#87CEEB");

    [ObservableProperty]
    private ModelNodeCustomizationChangedEvent.SymbolType _mapShape;

    /// <summary>
    /// Matches the fallback size of 6 that RaiseCustomizationChanged and PersistAsync use for NaN,
    /// infinite or non-positive sizes.
    /// </summary>
    [ObservableProperty]
    private double _mapSize = 6;

    [ObservableProperty]
    private int _modelCount;

    [ObservableProperty]
    private bool _isCanceled;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private int _currentIteration;

    [ObservableProperty]
    private int _maximumIterations;

    /// <summary>
    /// Percentage from 0 to 100; IsProgressIndeterminate reads it, so its change is announced too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProgressIndeterminate))]
    private double _progressValue;

    [ObservableProperty]
    private bool _isResistivityMapsInProgress;

    [ObservableProperty]
    private string _resistivityMapsStatusText = string.Empty;

    [ObservableProperty]
    private double _resistivityMapsProgressValue;

    [ObservableProperty]
    private bool _isResistivityMapsProgressIndeterminate = true;

    [ObservableProperty]
    private int _resistivityMapsCurrentLayer;

    [ObservableProperty]
    private int _resistivityMapsTotalLayers;

    /// <summary>
    /// Set it through SetInversionState, which raises the notifications for the derived Is*
    /// properties and the commands' CanExecute; the generated setter alone announces only State.
    /// </summary>
    [ObservableProperty]
    private ProcessState _state;

    public bool IsRunning => State == ProcessState.Running;

    public bool IsQueued => State == ProcessState.Queued;

    /// <summary>
    /// Queued is always indeterminate, and so is Running before any progress arrives: Running with
    /// ProgressValue 0 gives true, with 12.5 false.
    /// </summary>
    public bool IsProgressIndeterminate => IsQueued || (IsRunning && ProgressValue <= 0);

    /// <summary>
    /// Includes Failed, unlike IsCompletedModel; visibility and customization events and saving
    /// test this, while the model commands test IsCompletedModel.
    /// </summary>
    public bool IsCompleted => State is ProcessState.Finished or ProcessState.Failed;

    public bool IsFailed => State is ProcessState.Failed;

    public bool IsInProgress => State is ProcessState.Running or ProcessState.Queued;

    public bool IsCompletedModel => State is ProcessState.Finished;

    public bool ShowModelActions => IsCompletedModel;

    public bool HasResistivityMapsStatus => !string.IsNullOrWhiteSpace(ResistivityMapsStatusText);

    public bool HasResistivityMapsLayerProgress => ResistivityMapsTotalLayers > 0;

    public bool CanShowResistivityMapsProgressDialog => IsResistivityMapsInProgress;

    /// <summary>
    /// With current layer 3 and total 10, both numbers go into the resource format; when
    /// TotalLayers is 0, as after SetResistivityMapsIdleStatus, the text is empty.
    /// </summary>
    public string ResistivityMapsLayerProgressText =>
        HasResistivityMapsLayerProgress
            ? string.Format(Resources.MeanRes_LayerProgress, ResistivityMapsCurrentLayer, ResistivityMapsTotalLayers)
            : string.Empty;

    public ModelNodeViewModel(
        long inversionRunId,
        string name,
        DateTime createdAt,
        int modelCount,
        IEventSystem eventSystem,
        IProjectMapCustomizationPort? mapCustomizationPort,
        IExportDialog exportDialog,
        ISingleSoundingDialog singleSoundingDialog,
        IMapPointsEditorDialog mapPointsEditorDialog,
        IResistivityGridSetPort gridSetPort,
        IMeanResistivityMapsProgressDialogPort meanResistivityMapsProgressDialogPort,
        IInversionJobManagerPort inversionJobManager,
        IResistivityMapOpacityPort opacityService,
        Action<ModelNodeViewModel>? onRemoved,
        Action<ModelNodeViewModel>? onDeleted,
        Action<ModelNodeViewModel>? onDeleteFailed,
        Action<GridSetNodeViewModel>? onGridSetSelected,
        Action<GridSetNodeViewModel>? onGridSetUnselected,
        IMessageDialog dialogs,
        IFilePickerService filePicker,
        IDispatcher dispatcher,
        ILoggerFactory loggerFactory)
    {
        InversionRunId = inversionRunId;
        Name = name;
        CreatedAt = createdAt;
        _modelCount = modelCount;
        _eventSystem = eventSystem;
        _mapCustomizationPort = mapCustomizationPort;
        _mapPointsEditorDialog = mapPointsEditorDialog;
        _exportDialog = exportDialog;
        _singleSoundingDialog = singleSoundingDialog;
        _gridSetPort = gridSetPort;
        _meanResistivityMapsProgressDialogPort = meanResistivityMapsProgressDialogPort;
        _inversionJobManager = inversionJobManager;
        _opacityService = opacityService;
        _onRemoved = onRemoved;
        _onDeleted = onDeleted;
        _onDeleteFailed = onDeleteFailed;
        _onGridSetSelected = onGridSetSelected;
        _onGridSetUnselected = onGridSetUnselected;
        _dialogs = dialogs;
        _filePicker = filePicker;
        _dispatcher = dispatcher;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<ModelNodeViewModel>();
        // A null job info is allowed here; ApplyJobInfo then marks the node Failed.
        var jobInfo = _inversionJobManager.GetInversions(inversionRunId);
        ShapeOptions = Enum.GetValues<ModelNodeCustomizationChangedEvent.SymbolType>();
        RenameModelNodeCommand = new RelayCommand<object>(_ =>
        {
            RenameRequested?.Invoke(this);
        });

        // Dispose detaches these three handlers; nowhere else does.
        _gridSetPort.GridSetCreated += OnGridSetCreated;
        _eventSystem.Subscribe<InversionProgressEvent>(this, OnInversionProgressUpdated);
        _eventSystem.Subscribe<MeanResistivityMapsProgressEvent>(this, OnMeanResistivityMapsProgressUpdated);

        ApplyJobInfo(jobInfo);

        // Not awaited, so the constructor returns before GridSets is filled; LoadGridSetsAsync
        // catches and logs its own exceptions.
        _ = LoadGridSetsAsync();
    }

    /// <summary>
    /// Rereads the job manager's snapshot for this run; OnInversionProgressUpdated posts it when
    /// another run reports progress while this node is queued.
    /// </summary>
    public void RefreshJobState()
    {
        ApplyJobInfo(_inversionJobManager.GetInversions(InversionRunId));
    }

    [RelayCommand(CanExecute = nameof(IsCompletedModel))]
    private async Task ExportModelAsync()
    {
        await _exportDialog.ShowModelExportDialog(InversionRunId);
    }

    /// <summary>
    /// Opens the job status only for a left-button double or higher click while the state is none
    /// of None, Cancelled or Finished.
    /// </summary>
    public void ModelClicked(Avalonia.Input.PointerPressedEventArgs e)
    {
        var point = e.Properties;
        if (!point.IsLeftButtonPressed)
        {
            return;
        }

        if (e.ClickCount <= 1)
        {
            return;
        }

        if (State is ProcessState.None or ProcessState.Cancelled or ProcessState.Finished)
        {
            return;
        }

        // Marking the event handled stops further routing of this pointer press; the status call
        // is not awaited.
        e.Handled = true;
        _ = _inversionJobManager.ShowJobStatus(InversionRunId, CancellationToken.None);
    }

    [RelayCommand]
    private async Task ShowStatusDialog()
    {
        await _inversionJobManager.ShowJobStatus(InversionRunId, CancellationToken.None);
    }

    [RelayCommand]
    private Task ShowInversionPropertiesAsync()
    {
        return _inversionJobManager.ShowInversionPropertiesAsync(InversionRunId);
    }

    /// <summary>
    /// The command has no CanExecute, so the guard here lets it run only while run-level maps are
    /// in progress.
    /// </summary>
    [RelayCommand]
    private async Task ShowResistivityMapsProgressDialog()
    {
        if (!CanShowResistivityMapsProgressDialog)
        {
            return;
        }

        await _meanResistivityMapsProgressDialogPort.ShowProgressDialogAsync(InversionRunId);
    }

    /// <summary>
    /// Any new command gated on IsCompletedModel or IsCompleted must be refreshed here as well, or
    /// its enabled state will not follow State.
    /// </summary>
    private void SetInversionState(ProcessState state, string? errorMessage)
    {
        State = state;

        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsQueued));
        OnPropertyChanged(nameof(IsProgressIndeterminate));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(IsCompleted));
        OnPropertyChanged(nameof(IsCompletedModel));
        OnPropertyChanged(nameof(IsInProgress));
        ExportModelCommand.NotifyCanExecuteChanged();
        ToggleShowOnMapCommand.NotifyCanExecuteChanged();
        ZoomToModelNodeCommand.NotifyCanExecuteChanged();
        EditMapPointsCommand.NotifyCanExecuteChanged();
        ManualPositionEditingCommand.NotifyCanExecuteChanged();
        CreateResistivityDepthSliceCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowModelActions));

        // A null message leaves StatusText as it was.
        if (errorMessage != null)
        {
            StatusText = errorMessage;
        }
    }

    /// <summary>
    /// A null snapshot resets the node to Failed with zero iterations and progress and an empty
    /// status.
    /// </summary>
    private void ApplyJobInfo(InversionInfo? jobInfo)
    {
        if (jobInfo is null)
        {
            SetInversionState(ProcessState.Failed, null);
            StatusText = string.Empty;
            CurrentIteration = 0;
            MaximumIterations = 0;
            ProgressValue = 0;
            return;
        }

        // For Failed runs the snapshot's StatusText is passed on, and BuildStatusText may
        // overwrite it below.
        SetInversionState(jobInfo.State, jobInfo.State == ProcessState.Failed ? jobInfo.StatusText : null);
        MaximumIterations = jobInfo.MaximumIterations;

        // A snapshot reporting iteration 0 does not wipe an iteration already shown from a
        // progress event: shown 5 and snapshot 0 keeps 5, while snapshot 7 updates it. A node
        // still at 0 always takes the snapshot.
        if (jobInfo.CurrentIteration > 0 || CurrentIteration == 0)
        {
            CurrentIteration = jobInfo.CurrentIteration;
            // Running at iteration 3 of 12 gives 3 / 12.0 * 100 = 25; any other state, Finished
            // included, or a maximum of 0 gives 0.
            ProgressValue = jobInfo.State == ProcessState.Running && jobInfo.MaximumIterations > 0
                ? jobInfo.CurrentIteration / (double)jobInfo.MaximumIterations * 100
                : 0;

            StatusText = BuildStatusText(jobInfo);
        }
    }

    /// <summary>
    /// Running shows the iteration format only when both the current and maximum iteration are
    /// above 0, otherwise the starting text. Failed falls back to the generic failure text, and any
    /// other state uses the snapshot's own text or an empty string.
    /// </summary>
    private static string BuildStatusText(InversionInfo jobInfo)
    {
        return jobInfo.State switch
        {
            ProcessState.Queued => Resources.Lupus_StatusQueued,
            ProcessState.Running when jobInfo.CurrentIteration > 0 && jobInfo.MaximumIterations > 0 => string.Format(
                Resources.Lupus_RunningIterationFormat,
                jobInfo.CurrentIteration,
                jobInfo.MaximumIterations),
            ProcessState.Running => Resources.Lupus_StatusStarting,
            ProcessState.Cancelled => Resources.Lupus_StatusCancelledMsg,
            ProcessState.Failed => string.IsNullOrWhiteSpace(jobInfo.StatusText) ? Resources.Lupus_StatusFailed : jobInfo.StatusText,
            _ => string.IsNullOrWhiteSpace(jobInfo.StatusText) ? string.Empty : jobInfo.StatusText
        };
    }

    /// <summary>
    /// Events for other runs only trigger a posted RefreshJobState while this node is Queued;
    /// events for this run are applied on the dispatcher.
    /// </summary>
    private void OnInversionProgressUpdated(object sender, InversionProgressEvent e)
    {
        if (e.InversionId != InversionRunId)
        {
            if (State == ProcessState.Queued)
            {
                _dispatcher.Post(RefreshJobState);
            }
            return;
        }

        _dispatcher.Post(() =>
        {
            SetInversionState(e.State, e.ErrorMessage);

            // Without progress data only the state and error message are applied.
            if (e.Progress == null || e.InversionId != InversionRunId)
            {
                return;
            }

            // A running job shows the iteration in progress; other states show the last completed
            // one.
            CurrentIteration = e.State == ProcessState.Running
                ? e.Progress.IterationInProgress
                : e.Progress.CompletedIteration;
            MaximumIterations = e.Progress.MaximumIterations;
            // The event's percentage is used as is, unlike ApplyJobInfo, which computes it from
            // the iterations.
            ProgressValue = e.Progress.ProgressPercentage;
            // For other states StatusText keeps whatever SetInversionState left, which is the
            // error message if one was sent.
            if (e.State == ProcessState.Running)
            {
                StatusText = string.Format(Resources.Lupus_RunningIterationFormat, CurrentIteration, e.Progress.MaximumIterations)
                    + " "
                    + string.Format(Resources.Lupus_DataMisfitFormat, e.Progress.DataMisfit);
            }
        });
    }

    /// <summary>
    /// Unlike the inversion handler, this updates the properties on the calling thread without
    /// posting to the dispatcher.
    /// </summary>
    private void OnMeanResistivityMapsProgressUpdated(object sender, MeanResistivityMapsProgressEvent e)
    {
        // Only run-level events are used; events that carry a GridSetId are ignored here.
        if (e.InversionRunId != InversionRunId || e.GridSetId != null)
        {
            return;
        }

        // States without a case are ignored; every end state goes through
        // SetResistivityMapsIdleStatus with a fallback text.
        switch (e.State)
        {
            case ProcessState.Running:
                IsResistivityMapsInProgress = true;
                ResistivityMapsStatusText = string.IsNullOrWhiteSpace(e.StatusText)
                    ? Resources.MeanRes_Working
                    : e.StatusText;
                ResistivityMapsProgressValue = e.ProgressPercentage;
                IsResistivityMapsProgressIndeterminate = e.IsIndeterminate;
                ResistivityMapsCurrentLayer = e.CurrentLayer;
                ResistivityMapsTotalLayers = e.TotalLayers;
                break;
            case ProcessState.Finished:
                SetResistivityMapsIdleStatus(string.IsNullOrWhiteSpace(e.StatusText)
                    ? Resources.MeanRes_GridStackSaved
                    : e.StatusText);
                break;
            case ProcessState.Failed:
                SetResistivityMapsIdleStatus(string.IsNullOrWhiteSpace(e.StatusText)
                    ? Resources.MeanRes_FailedToCreateMaps
                    : e.StatusText);
                break;
            case ProcessState.Cancelled:
                SetResistivityMapsIdleStatus(string.IsNullOrWhiteSpace(e.StatusText)
                    ? Resources.Lupus_StatusCanceled
                    : e.StatusText);
                break;
        }
    }

    /// <summary>
    /// Unsubscribes both event types, detaches the grid set creation handler and disposes each
    /// child node.
    /// </summary>
    public void Dispose()
    {
        _eventSystem.Unsubscribe<InversionProgressEvent>(this);
        _eventSystem.Unsubscribe<MeanResistivityMapsProgressEvent>(this);
        _gridSetPort.GridSetCreated -= OnGridSetCreated;
        foreach (var gridSet in GridSets)
        {
            gridSet.Dispose();
        }
    }

    /// <summary>
    /// Resets the progress fields but keeps a message, so HasResistivityMapsStatus stays true while
    /// the layer progress text becomes empty.
    /// </summary>
    private void SetResistivityMapsIdleStatus(string statusText)
    {
        IsResistivityMapsInProgress = false;
        ResistivityMapsStatusText = statusText;
        ResistivityMapsProgressValue = 0;
        IsResistivityMapsProgressIndeterminate = true;
        ResistivityMapsCurrentLayer = 0;
        ResistivityMapsTotalLayers = 0;
    }

    private void OnGridSetCreated(long inversionRunId)
    {
        if (inversionRunId != InversionRunId)
        {
            return;
        }

        // Turns 0 into 1 atomically; if another refresh already holds 1, this call returns.
        if (Interlocked.CompareExchange(ref _refreshPending, 1, 0) == 1)
        {
            return;
        }

        // The async lambda runs as a void delegate, so the finally block clears the flag only
        // after the reload and selection have finished.
        _dispatcher.Post(new Action(async () =>
        {
            try
            {
                await RefreshAndSelectNewestGridSetAsync();
            }
            finally
            {
                Interlocked.Exchange(ref _refreshPending, 0);
            }
        }));
    }

    /// <summary>
    /// Rebuilds the children from the port's summaries for this run; any exception is logged as a
    /// warning and not rethrown.
    /// </summary>
    private async Task LoadGridSetsAsync()
    {
        try
        {
            // The old nodes are disposed before the fetch but stay in GridSets until Clear runs
            // after it returns.
            foreach (var existing in GridSets)
                existing.Dispose();
            var summaries = await _gridSetPort.GetSummariesAsync(InversionRunId);
            GridSets.Clear();
            // Newest first, so index 0 is the most recent grid set, which
            // RefreshAndSelectNewestGridSetAsync relies on.
            foreach (var summary in summaries.OrderByDescending(s => s.CreatedUtc))
            {
                // Each child gets RemoveGridSetById as its removal callback and shares this node's
                // selection callbacks and services.
                var node = new GridSetNodeViewModel(
                    summary.Id,
                    summary.InversionRunId,
                    summary.Name,
                    summary.CreatedUtc,
                    _gridSetPort,
                    _meanResistivityMapsProgressDialogPort,
                    _eventSystem,
                    _dialogs,
                    _filePicker,
                    _opacityService,
                    _onGridSetSelected,
                    _onGridSetUnselected,
                    RemoveGridSetById,
                    _loggerFactory.CreateLogger<GridSetNodeViewModel>());
                GridSets.Add(node);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load the grid sets of model node {InversionRunId}", InversionRunId);
        }
    }

    /// <summary>
    /// After a reload, the first node, which is the newest by creation time, is shown on the map;
    /// an empty list changes nothing.
    /// </summary>
    private async Task RefreshAndSelectNewestGridSetAsync()
    {
        await LoadGridSetsAsync();
        var newest = GridSets.FirstOrDefault();
        if (newest is not null)
            newest.ShowOnMap = true;
    }

    /// <summary>
    /// An id that matches no child is ignored; a match is disposed before it leaves the collection.
    /// </summary>
    private void RemoveGridSetById(long gridSetId)
    {
        var node = GridSets.FirstOrDefault(g => g.Id == gridSetId);
        if (node is null)
            return;
        node.Dispose();
        GridSets.Remove(node);
    }

    /// <summary>
    /// OnShowOnMapChanged raises the visibility event and saves the new value.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsCompletedModel))]
    private void ToggleShowOnMap()
    {
        ShowOnMap = !ShowOnMap;
    }

    [RelayCommand(CanExecute = nameof(IsCompletedModel))]
    private void ZoomToModelNode()
    {
        // When hidden, setting ShowOnMap raises the visibility event through OnShowOnMapChanged.
        // When already shown, assigning true again would not fire the change handler, so the event
        // is raised directly.
        if (!ShowOnMap)
        {
            ShowOnMap = true;
        }
        else
        {
            _eventSystem.Raise(new ModelNodeVisibilityChangedEvent(InversionRunId, Name, true, true));
        }
    }

    /// <summary>
    /// After confirmation, the node leaves the UI before the delete runs. A failed result or an
    /// exception calls _onDeleteFailed and shows a dialog, success calls _onDeleted, and the
    /// finally block resets the flag RemoveFromUI set.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemove))]
    private async Task RemoveAsync()
    {
        var confirmed = await _dialogs.ShowConfirmAsync(
            "Delete Inversion Run",
            $"Are you sure you want to delete inversion run '{Name}'?",
            "Delete",
            "Cancel");

        // Declining leaves the node and _suppressPersistence unchanged.
        if (!confirmed)
            return;

        try
        {
            RemoveFromUI(invokeCallback: true);

            var result = await _inversionJobManager.DeleteInversionRunAsync(InversionRunId, CancellationToken.None);

            if (!result.IsSuccess)
            {
                _logger.LogWarning(result.Exception, "Failed to delete model node {InversionRunId}: {ErrorMessage}", InversionRunId, result.ErrorMessage);
                _onDeleteFailed?.Invoke(this);

                string msg = string.IsNullOrWhiteSpace(result.ErrorMessage) ? 
                    $"Failed to delete inversion run '{Name}'. Please try again." :
                    result.ErrorMessage;
                await _dialogs.ShowAsync("Delete Failed", msg, "OK");
                return;
            }
            else
            {
                _onDeleted?.Invoke(this);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete model node {InversionRunId}", InversionRunId);
            _onDeleteFailed?.Invoke(this);
            await _dialogs.ShowAsync("Error", $"An error occurred while deleting inversion run '{Name}':\n{ex.Message}", "OK");
        }
        finally
        {
            _suppressPersistence = false;
        }
    }

    /// <summary>
    /// Always true, so the command is enabled in every state.
    /// </summary>
    private bool CanRemove() => true;

    /// <summary>
    /// Runs the same steps as RemoveAsync without dialogs; exceptions from the delete go to the
    /// caller after the flag is reset, and _onDeleted runs only on success.
    /// </summary>
    internal async Task DeleteWithoutConfirmationAsync()
    {
        RemoveFromUI(invokeCallback: true);
        try
        {
            var result = await _inversionJobManager.DeleteInversionRunAsync(InversionRunId, CancellationToken.None);
            if (!result.IsSuccess)
            {
                _logger.LogWarning(result.Exception, "Failed to delete model node {InversionRunId}: {ErrorMessage}", InversionRunId, result.ErrorMessage);
                _onDeleteFailed?.Invoke(this);
                return;
            }
        }
        finally
        {
            _suppressPersistence = false;
        }
        _onDeleted?.Invoke(this);
    }

    /// <summary>
    /// Hides this node and its grid sets without saving the hidden state; _suppressPersistence
    /// stays set until one of the delete methods resets it.
    /// </summary>
    internal void RemoveFromUI(bool invokeCallback = true)
    {
        // Set first, so setting ShowOnMap to false below raises the visibility event but does not
        // save it.
        _suppressPersistence = true;

        if (ShowOnMap)
        {
            ShowOnMap = false;
        }

        ClearShownGridSets();

        if (invokeCallback)
        {
            _onRemoved?.Invoke(this);
        }
    }

    /// <summary>
    /// Setting each child's ShowOnMap to false leaves hiding its map content to the child.
    /// </summary>
    private void ClearShownGridSets()
    {
        foreach (var child in GridSets)
        {
            child.ShowOnMap = false;
        }
    }

    /// <summary>
    /// Deletes without changing the UI or invoking callbacks; exceptions go to the caller after the
    /// flag is reset.
    /// </summary>
    internal async Task DeleteFromDatabaseAsync()
    {
        try
        {
            // The result of the delete is not checked here.
            await _inversionJobManager.DeleteInversionRunAsync(InversionRunId, CancellationToken.None);
        }
        finally
        {
            _suppressPersistence = false;
        }
    }

    [RelayCommand(CanExecute = nameof(IsCompletedModel))]
    private async Task EditMapPointsAsync(Control host)
    {
        // The editor needs the host's top-level Window as owner; without one, nothing happens.
        if (TopLevel.GetTopLevel(host) is not Window owner)
        {
            return;
        }

        // The originals are kept so a cancel can restore them. Persistence is suppressed so the
        // live previews update the map through customization events without being saved.
        var originalColor = MapColor;
        var originalShape = MapShape;
        var originalSize = MapSize;
        _suppressPersistence = true;

        var request = new MapPointsEditorRequest(
            Resources.MapPointsEditor_Title,
            MapColor,
            (int)MapShape,
            MapSize,
            true,
            true,
            true);

        var result = await _mapPointsEditorDialog.ShowAsync(
            owner,
            request,
            preview =>
            {
                MapColor = preview.Color;
                MapShape = (ModelNodeCustomizationChangedEvent.SymbolType)preview.SymbolType;
                MapSize = preview.Size;
            });

        // A null result means cancel: the originals are restored, which raises customization
        // events again, and nothing is saved.
        if (result is null)
        {
            MapColor = originalColor;
            MapShape = originalShape;
            MapSize = originalSize;
            _suppressPersistence = false;
            return;
        }

        // The explicit raise below sends one event with the final values, and the single save runs
        // only after the flag is cleared.
        MapColor = result.Color;
        MapShape = (ModelNodeCustomizationChangedEvent.SymbolType)result.SymbolType;
        MapSize = result.Size;
        RaiseCustomizationChanged();
        _suppressPersistence = false;
        await PersistAsync();
    }

    [RelayCommand(CanExecute = nameof(IsCompletedModel))]
    private Task ManualPositionEditingAsync()
    {
        return _singleSoundingDialog.ShowForInversionAsync(InversionRunId, CancellationToken.None);
    }

    /// <summary>
    /// Only raises a request event for this run's mean resistivity maps; the work is done by
    /// whatever handles that event.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateResistivityDepthSlice))]
    private Task CreateResistivityDepthSliceAsync(Control host)
    {
        if (!IsCompleted)
        {
            return Task.CompletedTask;
        }

        _eventSystem.Raise(new MeanResistivityMapsCreateRequestedEvent(InversionRunId));
        return Task.CompletedTask;
    }

    private bool CanCreateResistivityDepthSlice => IsCompletedModel;

    /// <summary>
    /// Runs only when the value actually changes, and only for Finished or Failed runs; the new
    /// value is passed as both event flags.
    /// </summary>
    partial void OnShowOnMapChanged(bool value)
    {
        if (IsCompleted)
        {
            _eventSystem.Raise(new ModelNodeVisibilityChangedEvent(InversionRunId, Name, value, value));
            if (!_suppressPersistence)
            {
                _ = PersistAsync();
            }
        }
    }

    /// <summary>
    /// Each styling property raises its own event, so changing all three gives three events and,
    /// unless suppressed, three saves.
    /// </summary>
    partial void OnMapColorChanged(Color value)
    {
        RaiseCustomizationChanged();
    }

    partial void OnMapShapeChanged(ModelNodeCustomizationChangedEvent.SymbolType value)
    {
        RaiseCustomizationChanged();
    }

    partial void OnMapSizeChanged(double value)
    {
        RaiseCustomizationChanged();
    }

    /// <summary>
    /// These handlers announce the computed properties that depend on the changed field.
    /// </summary>
    partial void OnIsResistivityMapsInProgressChanged(bool value)
    {
        OnPropertyChanged(nameof(CanShowResistivityMapsProgressDialog));
    }

    partial void OnResistivityMapsStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasResistivityMapsStatus));
    }

    partial void OnResistivityMapsCurrentLayerChanged(int value)
    {
        OnPropertyChanged(nameof(HasResistivityMapsLayerProgress));
        OnPropertyChanged(nameof(ResistivityMapsLayerProgressText));
    }

    partial void OnResistivityMapsTotalLayersChanged(int value)
    {
        OnPropertyChanged(nameof(HasResistivityMapsLayerProgress));
        OnPropertyChanged(nameof(ResistivityMapsLayerProgressText));
    }

    /// <summary>
    /// Restores saved marker state without saving it again, since the flag stays set until the
    /// finally block.
    /// </summary>
    public void ApplyPersistedState(
        bool isChecked,
        int primaryColorArgb,
        ModelNodeCustomizationChangedEvent.SymbolType symbol,
        double size)
    {
        _suppressPersistence = true;
        try
        {
            // 0 is what PersistAsync stores for any color with alpha 0, and here it keeps the
            // current MapColor. Otherwise the bytes are unpacked, so 0x80FF0000 gives A 0x80, R
            // 0xFF, G 0 and B 0.
            if (primaryColorArgb != 0)
            {
                var a = (byte)((primaryColorArgb >> 24) & 0xFF);
                var r = (byte)((primaryColorArgb >> 16) & 0xFF);
                var g = (byte)((primaryColorArgb >> 8) & 0xFF);
                var b = (byte)(primaryColorArgb & 0xFF);
                MapColor = Color.FromArgb(a, r, g, b);
            }

            MapShape = symbol;
            MapSize = size;
            ShowOnMap = isChecked;

            // Setters given unchanged values fire no change handlers, so one event with the final
            // values is raised explicitly.
            RaiseCustomizationChanged();
        }
        finally
        {
            _suppressPersistence = false;
        }
    }

    /// <summary>
    /// Customization events are sent only for Finished or Failed runs; a save follows unless
    /// persistence is suppressed.
    /// </summary>
    private void RaiseCustomizationChanged()
    {
        if (!IsCompleted)
        {
            return;
        }

        // A 255, R 16, G 32, B 48 packs to 0xFF102030. Shifting 255 left by 24 sets the sign bit,
        // so the int is negative, which ApplyPersistedState unpacks the same way. Any alpha of 0
        // becomes 0.
        var argb = MapColor.A == 0
            ? 0
            : (MapColor.A << 24) | (MapColor.R << 16) | (MapColor.G << 8) | MapColor.B;
        // Alpha 128 gives 128 / 255.0, about 0.502.
        var opacity = Math.Clamp(MapColor.A / 255.0, 0.0, 1.0);
        var size = double.IsNaN(MapSize) || double.IsInfinity(MapSize) || MapSize <= 0 ? 6d : MapSize;
        _eventSystem.Raise(new ModelNodeCustomizationChangedEvent(InversionRunId, argb, MapShape, size, opacity));

        if (!_suppressPersistence)
        {
            _ = PersistAsync();
        }
    }

    /// <summary>
    /// Uses the same color packing and size fallback as RaiseCustomizationChanged; runs only for
    /// completed runs.
    /// </summary>
    private Task PersistAsync()
    {
        if (!IsCompleted)
        {
            return Task.CompletedTask;
        }

        var argb = MapColor.A == 0
            ? 0
            : (MapColor.A << 24) | (MapColor.R << 16) | (MapColor.G << 8) | MapColor.B;
        var size = double.IsNaN(MapSize) || double.IsInfinity(MapSize) || MapSize <= 0 ? 6d : MapSize;
        // Without a customization port, nothing is saved and a completed task is returned.
        return _mapCustomizationPort?.SaveModelNodeMapCustomizationAsync(InversionRunId, ShowOnMap, argb, (int)MapShape, size) ?? Task.CompletedTask;
    }
}
