/*
 * Drives a status dialog for one inversion run, from queueing to its final state. UpdateInfo loads
 * the run and any saved progress from the job manager, clears the metrics and the misfit plot, and
 * maps the stored state onto a ProcessState. It then subscribes to progress and deletion events,
 * and every handler ignores ids other than the one shown. Handlers hand their work to the
 * dispatcher, and UpdateState calls a Mark method that sets status text, bar and log and starts or
 * stops a one-second elapsed-time timer. UpdateInfo can be called again for another run, because
 * it first drops the previous subscriptions; Dispose unhooks everything.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Features.LupusInversion.Domain.ValueObjects;
using TEMImage.Features.LupusInversion.Infrastructure;
using TEMImage.Shared;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Plot;
using Resources = TEMImage.Lang.Resources;
using System;
using System.Timers;

namespace TEMImage.Features.LupusInversion.Presentation.ViewModels;

public partial class InversionStatusViewModel : ObservableObject, IUpdateWithInfo
{
    [ObservableProperty] private long _inversionId;
    [ObservableProperty] private string _inversionName = string.Empty;
    [ObservableProperty] private string _projectName = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IterationDisplay))]
    private int _currentIteration;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IterationDisplay))]
    private int _maximumIterations;
    [ObservableProperty] private double _progressPercentage;
    [ObservableProperty] private string _currentIterationTime = "00:00:00";
    [ObservableProperty] private string _previousIterationTime = "00:00:00";
    [ObservableProperty] private string _totalInversionTime = "00:00:00";
    [ObservableProperty] private DateTime _startTime;
    [ObservableProperty] private string _runFolderPath = string.Empty;
    [ObservableProperty] private string _copyPathFeedback = string.Empty;
    [ObservableProperty] private string _logText = string.Empty;

    [ObservableProperty] private string _statusMessage = Resources.Lupus_StatusInitializing;
    [ObservableProperty] private string _errorText = string.Empty;
    /// <summary>
    /// NaN means no iteration metrics have arrived yet. UpdateInfo resets every metric to NaN when
    /// the dialog switches runs.
    /// </summary>
    [ObservableProperty] private double _dataMisfit = double.NaN;
    [ObservableProperty] private double _prior = double.NaN;
    [ObservableProperty] private double _vertical = double.NaN;
    [ObservableProperty] private double _lateral = double.NaN;
    [ObservableProperty] private double _relativeChange = double.NaN;
    [ObservableProperty] private double _totalAbs = double.NaN;
    /// <summary>
    /// The plot model is created once per view model instance. UpdateInfo clears and reuses its
    /// series and axes instead of replacing the model.
    /// </summary>
    [ObservableProperty] private PlotModel _misfitPlotModel = new() { Title = Resources.Lupus_PlotTitleMisfit };
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDataModelsSection))]
    private IReadOnlyList<PlotSection> _sections = Array.Empty<PlotSection>();

    /// <summary>
    /// This is the single source for every derived flag below. Only UpdateState assigns it, and
    /// that method raises the notifications those flags need.
    /// </summary>
    private ProcessState _state;
    /// <summary>
    /// OnInversionDeleted sets this for the shown run, and UpdateInfo clears it when a new run is
    /// loaded.
    /// </summary>
    private bool _runDiscarded;

    public bool IsRunning => _state == ProcessState.Running;
    public bool IsFinished => _state == ProcessState.Finished;
    public bool IsCompleted => _state is ProcessState.Finished or ProcessState.Cancelled or ProcessState.Failed;
    /// <summary>
    /// This is true while queued or running, and also in the initial None state before any
    /// UpdateState call. It gates CancelCommand.
    /// </summary>
    public bool IsNotCompleted => !IsCompleted || _state == ProcessState.None;
    public bool IsFailed => _state == ProcessState.Failed;

    /// <summary>
    /// Whether a failed inversion can be rerun; false once its run folder has been discarded.
    /// </summary>
    public bool CanRerun => IsFailed && !_runDiscarded;
    public bool IsQueued => _state == ProcessState.Queued;
    public bool IsProgressIndeterminate => _state is ProcessState.Queued or ProcessState.Running;
    public bool ShowCancelButton => _state is ProcessState.Queued or ProcessState.Running;
    public bool ShowMinimizeButton => !IsCompleted;
    public bool ShowDoneButton => IsCompleted;
    public string CloseButtonText => IsCompleted ? Resources.Button_Done : Resources.Button_Minimize;
    /// <summary>
    /// With a maximum of 10 and current iteration 4, the resource format receives (4, 10). With no
    /// known maximum (0), the result is just "4".
    /// </summary>
    public string IterationDisplay => MaximumIterations > 0
        ? string.Format(Resources.Lupus_IterationDisplayFormat, CurrentIteration, MaximumIterations)
        : CurrentIteration.ToString(CultureInfo.InvariantCulture);
    public bool ShowDataModelsSection => Sections.Count > 0;

    public event EventHandler? RequestClose;

    private readonly IInversionJobManager _inversionJobManager;
    private readonly IGetInversionLogUseCase _getInversionLogUseCase;
    private readonly IOpenRunFolderUseCase _openRunFolderUseCase;
    private readonly IMessageDialog _messageDialog;
    private readonly IEventSystem _eventSystem;
    private readonly ILogger<InversionStatusViewModel> _logger;
    private InversionRun? _inversion;
    /// <summary>
    /// This holds the id used to filter incoming events. It is null until the first UpdateInfo
    /// call, which is how UpdateInfo knows whether earlier subscriptions exist.
    /// </summary>
    private long? _currentInversionId;
    /// <summary>
    /// Marks when the iteration now in progress began. RefreshTimingSnapshot measures
    /// CurrentIterationTime from it and falls back to StartTime when it is null.
    /// </summary>
    private DateTime? _currentIterationStartedAtUtc;
    /// <summary>
    /// Null means no iteration has completed. RefreshCurrentIteration and CompletedPercentage both
    /// derive their values from it.
    /// </summary>
    private int? _lastCompletedIteration;
    private readonly OxyPlot.Series.LineSeries? _misfitSeries;
    private readonly OxyPlot.Axes.LinearAxis? _iterationAxis;
    private readonly OxyPlot.Axes.LogarithmicAxis? _misfitAxis;
    /// <summary>
    /// Set once the misfit axis maximum has been fixed from the first data point, so later, smaller
    /// misfits do not rescale it.
    /// </summary>
    private bool _misfitAxisLocked;
    private const double InitialIterationAxisMax = 10.0;
    private const double InitialMisfitAxisMax = 10.0;
    private readonly IWorkspacePathProviderContract _workspacePath;
    private readonly IDispatcher _dispatcher;

    public InversionStatusViewModel(
        IInversionJobManager inversionJobManager,
        IGetInversionLogUseCase getInversionLogUseCase,
        IOpenRunFolderUseCase openRunFolderUseCase,
        IMessageDialog messageDialog,
        ILogger<InversionStatusViewModel> logger,
        IEventSystem eventSystem,
        IWorkspacePathProviderContract workspacePath,
        IDispatcher dispatcher)
    {
        _inversionJobManager = inversionJobManager;
        _logger = logger;
        _eventSystem = eventSystem;
        _messageDialog = messageDialog;
        _openRunFolderUseCase = openRunFolderUseCase;
        _getInversionLogUseCase = getInversionLogUseCase;

        // Initial status message
        StatusMessage = Resources.Lupus_StatusWaitingMsg;

        // The bottom axis starts at 0–10 with one gridline per iteration. The progress methods
        // raise its Maximum as iterations pass the visible range.
        _iterationAxis = new OxyPlot.Axes.LinearAxis
        {
            Position = OxyPlot.Axes.AxisPosition.Bottom,
            Title = Resources.Lupus_PlotAxisIteration,
            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
            MinorGridlineStyle = OxyPlot.LineStyle.None,
            Minimum = 0,
            Maximum = InitialIterationAxisMax,
            MajorStep = 1,
            AbsoluteMinimum = 0
        };
        _workspacePath = workspacePath;
        _dispatcher = dispatcher;
        _workspacePath.PropertyChanged += OnWorkspacePathChanged;
        MisfitPlotModel.Axes.Add(_iterationAxis);

        // A logarithmic axis can only place positive values. UpdateFromProgressInfo therefore adds
        // points only when the misfit is above zero, and AbsoluteMinimum stops panning below 0.01.
        _misfitAxis = new OxyPlot.Axes.LogarithmicAxis
        {
            Position = OxyPlot.Axes.AxisPosition.Left,
            Title = Resources.Lupus_PlotTitleMisfit,
            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
            MinorGridlineStyle = OxyPlot.LineStyle.Dot,
            Minimum = 0.1,
            Maximum = InitialMisfitAxisMax,
            AbsoluteMinimum = 0.01
        };
        MisfitPlotModel.Axes.Add(_misfitAxis);

        _misfitSeries = new OxyPlot.Series.LineSeries
        {
            Title = Resources.Lupus_PlotSeriesMisfit,
            Color = OxyColors.DodgerBlue,
            StrokeThickness = 2,
            MarkerType = MarkerType.Circle,
            MarkerSize = 3,
            MarkerFill = OxyColors.DodgerBlue
        };

        // Reference line at 1.0
        var reference = new LineAnnotation
        {
            StrokeThickness = 1.5,
            Type = LineAnnotationType.Horizontal,
            LineStyle = OxyPlot.LineStyle.Solid,
            Color = OxyColors.Green,
            Y = 1.0,
            TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
            TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
            TextMargin = 4
        };
        MisfitPlotModel.Series.Add(_misfitSeries);
        MisfitPlotModel.Annotations.Add(reference);

        // Theme styling needs a running Avalonia application. When none exists, the plot keeps
        // OxyPlot's default look.
        var app = Avalonia.Application.Current;
        if (app is not null)
            PlotThemeStyling.Apply(MisfitPlotModel, app);

        MisfitPlotModel.InvalidatePlot(true);
    }

    /// <summary>
    /// Completion sets the bar to 100, loads the log from the run's output file and stops the
    /// timer. The final time is taken from the argument, else the run's FinishedAt, else the
    /// current UTC time.
    /// </summary>
    public void MarkCompleted(DateTime? finishedAtUtc = null)
    {
        StatusMessage = Resources.Lupus_StatusCompletedMsg;
        ProgressPercentage = 100;
        // With no loaded run, an empty path is passed to the log use case.
        LogText = _getInversionLogUseCase.GetLog(_inversion?.OutputFilePath ?? "");
        StopElapsedTimeTimer();
        RefreshTimingSnapshot(finishedAtUtc ?? _inversion?.FinishedAt ?? DateTime.UtcNow);
    }

    /// <summary>
    /// Failure shows the reason in ErrorText and empties the bar. It freezes the timing the same
    /// way completion does.
    /// </summary>
    public void MarkFailed(string? reason = null, DateTime? finishedAtUtc = null)
    {
        StatusMessage = Resources.Lupus_StatusFailedMsg;
        ErrorText = reason ?? string.Empty;
        ProgressPercentage = 0;
        LogText = _getInversionLogUseCase.GetLog(_inversion?.OutputFilePath ?? "");
        StopElapsedTimeTimer();
        RefreshTimingSnapshot(finishedAtUtc ?? _inversion?.FinishedAt ?? DateTime.UtcNow);
    }

    /// <summary>
    /// Queued clears both iteration times and the iteration start. It still starts the timer, so
    /// the total elapsed time keeps ticking while the run waits.
    /// </summary>
    public void MarkQueued()
    {
        StatusMessage = Resources.Lupus_StatusWaitingMsg;
        ProgressPercentage = 0;
        ErrorText = string.Empty;
        _currentIterationStartedAtUtc = null;
        CurrentIterationTime = FormatDuration(TimeSpan.Zero);
        PreviousIterationTime = FormatDuration(TimeSpan.Zero);
        StartElapsedTimeTimer();
        RefreshTimingSnapshot(DateTime.UtcNow);
    }

    /// <summary>
    /// Entering Running shows the iteration text as status. The ??= keeps an existing iteration
    /// start, so a repeated Running update does not restart the current iteration's clock.
    /// </summary>
    public void MarkRunning()
    {
        ErrorText = string.Empty;
        StatusMessage = IterationDisplay;
        // Show the last completed iteration's full bar until the next one
        // finishes, rather than snapping back to an empty bar.
        ProgressPercentage = CompletedPercentage();
        _currentIterationStartedAtUtc ??= DateTime.UtcNow;
        StartElapsedTimeTimer();
        RefreshTimingSnapshot(DateTime.UtcNow);
    }

    /// <summary>
    /// Cancellation empties the bar, loads the log and freezes timing at the best known finish
    /// time, just as failure does.
    /// </summary>
    public void MarkCancelled(DateTime? finishedAtUtc = null)
    {
        StatusMessage = Resources.Lupus_StatusCancelledMsg;
        ErrorText = string.Empty;
        LogText = _getInversionLogUseCase.GetLog(_inversion?.OutputFilePath ?? "");
        ProgressPercentage = 0;
        StopElapsedTimeTimer();
        RefreshTimingSnapshot(finishedAtUtc ?? _inversion?.FinishedAt ?? DateTime.UtcNow);
    }

    /// <summary>
    /// Available until the run reaches a final state. After the user confirms, the job manager
    /// performs the cancellation; the resulting state change comes back later through a progress
    /// event.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsNotCompleted))]
    private async Task CancelAsync()
    {
        // Ask for confirmation before dispatching the cancellation.
        bool isConfirmed = await _messageDialog.ShowConfirmAsync(
            Resources.Lupus_CancelInversion,
            string.Format(Resources.Lupus_CancelConfirmFormat, InversionName),
            Resources.Button_Yes,
            Resources.Button_No);
        if (!isConfirmed)
            return;

        await _inversionJobManager.CancelJobAsync(InversionId);
    }

    [RelayCommand]
    private void Close()
    {
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task CopyPath()
    {
        if (string.IsNullOrWhiteSpace(RunFolderPath))
        {
            return;
        }

        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime &&
            lifetime.MainWindow?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(RunFolderPath);
            CopyPathFeedback = Resources.Lupus_PathCopied;
            // This call is not awaited, so the command finishes at once and the feedback text
            // clears about two seconds later.
            ClearCopyFeedbackAsync();
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        _openRunFolderUseCase.OpenFolder(RunFolderPath);
    }

    [RelayCommand(CanExecute = nameof(IsFailed))]
    private async Task Delete()
    {
        // Remove the inversion and its results, then close the dialog.
        await _inversionJobManager.RemoveJobAsync(InversionId);
        Close();
    }

    [RelayCommand(CanExecute = nameof(CanRerun))]
    private async Task Rerun()
    {
        try
        {
            await _inversionJobManager.RerunInversionWithId(InversionId);
            Close();
        }
        catch (Domain.Exceptions.InversionInstrumentNotLicensedException ex)
        {
            // The missing-licence case is shown to the user without being logged, unlike the two
            // cases below.
            ErrorText = string.Format(Resources.ResourceManager.GetString("Lupus_InstrumentNotLicensedFormat")!, ex.InstrumentType);
        }
        catch (Domain.Exceptions.LupusEngineNotFoundException ex)
        {
            _logger.LogError("Failed to rerun inversion {InversionId}: {ErrorMessage}", InversionId, ex.Message);
            ErrorText = string.Format(Resources.Lupus_FailedToStart, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rerun inversion {InversionId}", InversionId);
            ErrorText = string.Format(Resources.Lupus_FailedToStart, ex.Message);
        }
    }

    /// <summary>
    /// The state is stored first because the Mark methods and RefreshTimingSnapshot read it.
    /// RefreshCurrentIteration runs before the Mark call so that MarkRunning's status text already
    /// shows the new iteration number.
    /// </summary>
    private void UpdateState(ProcessState state, string? errorMessage = null, DateTime? finishedAtUtc = null)
    {
        _state = state;
        RefreshCurrentIteration();

        switch (state)
        {
            case ProcessState.Queued:
                MarkQueued();
                break;
            case ProcessState.Running:
                MarkRunning();
                break;
            case ProcessState.Cancelled:
                MarkCancelled(finishedAtUtc);
                break;
            case ProcessState.Failed:
                MarkFailed(errorMessage, finishedAtUtc);
                break;
            case ProcessState.Finished:
                MarkCompleted(finishedAtUtc);
                break;
        }

        // These are computed properties with no backing observable field, so each one must be
        // announced by hand whenever the state changes.
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsFinished));
        OnPropertyChanged(nameof(IsCompleted));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(CanRerun));
        OnPropertyChanged(nameof(IsQueued));
        OnPropertyChanged(nameof(IsNotCompleted));
        OnPropertyChanged(nameof(ShowCancelButton));
        OnPropertyChanged(nameof(ShowMinimizeButton));
        OnPropertyChanged(nameof(ShowDoneButton));
        OnPropertyChanged(nameof(IsProgressIndeterminate));
        OnPropertyChanged(nameof(CloseButtonText));
        // Commands re-query CanRerun, IsFailed and IsNotCompleted only when told to, so buttons
        // would keep a stale enabled state without these calls.
        RerunCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Maps the persistent entity state onto the dialog process state.
    /// </summary>
    private void UpdateState(
        InversionRunState state, string? errorMessage = null, DateTime? finishedAtUtc = null)
    {
        // Queued and Running pass no finish time, because only final states freeze the timing. Any
        // value outside these five cases is ignored.
        switch (state)
        {
            case InversionRunState.Queued:
                UpdateState(ProcessState.Queued, errorMessage);
                break;
            case InversionRunState.Running:
                UpdateState(ProcessState.Running, errorMessage);
                break;
            case InversionRunState.Finished:
                UpdateState(ProcessState.Finished, errorMessage, finishedAtUtc);
                break;
            case InversionRunState.Cancelled:
                UpdateState(ProcessState.Cancelled, errorMessage, finishedAtUtc);
                break;
            case InversionRunState.Failed:
                UpdateState(ProcessState.Failed, errorMessage, finishedAtUtc);
                break;
        }
    }

    /// <summary>
    /// Close the dialog whenever the workspace folder changes.
    /// </summary>
    private void OnWorkspacePathChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty or null property name means "all properties changed", so that also counts as a
        // workspace change.
        if (string.IsNullOrEmpty(e.PropertyName) ||
            e.PropertyName == nameof(IWorkspacePathProviderContract.CurrentPath))
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Unhooks the workspace handler and event subscriptions so the provider and event system no
    /// longer call into this instance, and stops the shared timer.
    /// </summary>
    public void Dispose()
    {
        _workspacePath.PropertyChanged -= OnWorkspacePathChanged;
        StopElapsedTimeTimer();

        // Unsubscribe from event automatically when ViewModel is disposed
        _eventSystem.Unsubscribe<InversionProgressEvent>(this);
        _eventSystem.Unsubscribe<InversionDeletedEvent>(this);
    }

    public void UpdateInfo(object info)
    {
        // Only StatusDialogInfo is accepted; any other object throws an ArgumentException.
        if (info is not StatusDialogInfo statusInfo)
            throw new ArgumentException("Invalid info type", nameof(info));

        // The same instance can show several runs in turn. Old subscriptions are dropped before
        // the id changes, so events for the previous run stop arriving.
        if (_currentInversionId is not null)
        {
            _eventSystem.Unsubscribe<InversionProgressEvent>(this);
            _eventSystem.Unsubscribe<InversionDeletedEvent>(this);
        }

        _currentInversionId = statusInfo.InversionId;
        _runDiscarded = false;
        (_inversion, InversionProgress? progress, DateTime? lastSeenUtc) =
            _inversionJobManager.GetInversionRunFromId(statusInfo.InversionId);
        InversionId = _inversion.InversionId;
        InversionName = _inversion.InversionName;
        ProjectName = _inversion.ProjectName;
        MaximumIterations = _inversion.MaximumIterations;
        StartTime = _inversion.StartTime;
        _currentIterationStartedAtUtc = null;
        CurrentIterationTime = FormatDuration(TimeSpan.Zero);
        PreviousIterationTime = FormatDuration(TimeSpan.Zero);
        RunFolderPath = _inversion.RunFolderPath;

        // Reset plot/metrics from any previous view model usage.
        _lastCompletedIteration = null;
        CurrentIteration = 0;
        ProgressPercentage = 0;
        DataMisfit = double.NaN;
        Prior = double.NaN;
        Vertical = double.NaN;
        Lateral = double.NaN;
        RelativeChange = double.NaN;
        TotalAbs = double.NaN;
        LogText = string.Empty;
        if (_misfitSeries is not null)
        {
            _misfitSeries.Points.Clear();
            _misfitAxisLocked = false;
            if (_iterationAxis is not null)
                _iterationAxis.Maximum = InitialIterationAxisMax;
            if (_misfitAxis is not null)
                _misfitAxis.Maximum = InitialMisfitAxisMax;
            MisfitPlotModel?.InvalidatePlot(true);
        }

        // Saved metrics mean at least one iteration finished. The last one becomes the completed
        // iteration, and lastSeenUtc becomes the start of the next iteration.
        if (progress is not null && progress.IterationMetrics.Count > 0)
        {
            _lastCompletedIteration = progress.IterationMetrics.Last().Iteration;
            MaximumIterations = progress.MaximumIterations;
            _currentIterationStartedAtUtc = lastSeenUtc ?? DateTime.UtcNow;
        }

        // A run still stored as Queued but with metrics is shown as Running. For example, stored
        // state Queued with two metrics gives Running and iteration 3 of the maximum.
        InversionRunState queryState = progress is not null && progress.IterationMetrics.Count > 0
            && _inversion.State == InversionRunState.Queued
            ? InversionRunState.Running
            : _inversion.State;
        UpdateState(queryState, _inversion.ErrorMessage, _inversion.FinishedAt);

        // A null section list becomes an empty list, so ShowDataModelsSection is simply false.
        Sections = _inversion.Sections?.ToList() ?? new List<PlotSection>();

        // Subscribe to progress updates for this specific inversion
        _eventSystem.Subscribe<InversionProgressEvent>(this, OnProgressUpdated);
        _eventSystem.Subscribe<InversionDeletedEvent>(this, OnInversionDeleted);
        // This runs after UpdateState, so UpdateFromProgress sees the final _state when choosing
        // between live timing and frozen timing.
        if (progress is not null)
        {
            UpdateFromProgress(progress);
        }
        else if (_state == ProcessState.Finished)
        {
            RefreshTimingSnapshot(_inversion.FinishedAt ?? DateTime.UtcNow);
            // A finished inversion with no progress at hand gets its metrics
            // backfilled from the stored progress.
            _ = LoadStoredProgressAsync(_inversion.InversionId);
        }
        else if (_state == ProcessState.Running)
        {
            // A running run with no progress times its current iteration from the run's start.
            _currentIterationStartedAtUtc ??= StartTime;
            RefreshTimingSnapshot(DateTime.UtcNow);
        }
        else
        {
            RefreshTimingSnapshot(_inversion?.FinishedAt ?? DateTime.UtcNow);
        }
    }

    private async Task LoadStoredProgressAsync(long inversionId)
    {
        // Guard against the reused view model having moved on to another
        // inversion while the output file was still being read.
        try
        {
            // The job manager's call runs on the thread pool. Awaiting the Task.Run result yields
            // the loaded progress, or null when there is none.
            InversionProgress? progress = await Task.Run(
                () => _inversionJobManager.LoadStoredProgressAsync(inversionId));
            if (progress is null)
                return;

            _dispatcher.Post(() =>
            {
                // Checked on the dispatcher at apply time, so progress for an inversion the dialog
                // has already left is dropped.
                if (_currentInversionId == inversionId)
                    UpdateFromProgress(progress);
            });
        }
        catch (Exception ex)
        {
            // A read failure is only logged, and the dialog keeps whatever metrics it already
            // shows.
            _logger.LogWarning(ex, "Failed to read the stored progress of inversion {InversionId}", inversionId);
        }
    }

    private void OnInversionDeleted(object? sender, InversionDeletedEvent e)
    {
        if (e.InversionRunId != _currentInversionId)
            return;

        // The run folder is gone, so the log is still shown but a rerun has
        // nothing to start from – switch the button off instead of failing.
        _runDiscarded = true;
        // The flag is set straight away, and the property and command notifications go through the
        // dispatcher.
        _dispatcher.Post(() =>
        {
            OnPropertyChanged(nameof(CanRerun));
            RerunCommand.NotifyCanExecuteChanged();
        });
    }

    private void OnProgressUpdated(object? sender, InversionProgressEvent e)
    {
        // Only process events for our specific inversion
        if (e.InversionId != _currentInversionId)
            return;

        // All view state changes go through the dispatcher. The id check happens first, so events
        // for other runs are never queued.
        _dispatcher.Post(() => UpdateFromProgressInfo(e.Progress, e.State, e.ErrorMessage, e.FinishedAtUtc));
    }

    /// <summary>
    /// Applies a full metric history: the latest entry fills the metric fields, and the plot series
    /// is rebuilt from every entry.
    /// </summary>
    private void UpdateFromProgress(InversionProgress progress)
    {
        MaximumIterations = progress.MaximumIterations;

        if (progress.IterationMetrics.Count == 0)
        {
            // With no metrics yet, only the maximum and the timing are updated; the plot and
            // metrics stay untouched.
            if (_state == ProcessState.Running)
            {
                _currentIterationStartedAtUtc ??= StartTime;
                RefreshTimingSnapshot(DateTime.UtcNow);
            }
            return;
        }

        var lastMetric = progress.IterationMetrics.Last();
        _lastCompletedIteration = lastMetric.Iteration;
        RefreshCurrentIteration();
        if (_state == ProcessState.Running)
            ProgressPercentage = CompletedPercentage();
        DataMisfit = lastMetric.DataMisfit;
        Prior = lastMetric.Prior;
        Vertical = lastMetric.Vertical;
        Lateral = lastMetric.Lateral;
        RelativeChange = lastMetric.RelativeChange;
        TotalAbs = lastMetric.TotalAbs;
        // While running, the previous time is the last finished iteration's duration. Otherwise
        // the last and second-to-last durations fill the current and previous slots, and with
        // fewer than two metrics the previous time is zero.
        if (_state == ProcessState.Running)
        {
            PreviousIterationTime = FormatIterationTime(lastMetric.Iteration, lastMetric.IterationTimeSeconds);
            RefreshTimingSnapshot(DateTime.UtcNow);
        }
        else
        {
            CurrentIterationTime = FormatDuration(TimeSpan.FromSeconds(lastMetric.IterationTimeSeconds));
            PreviousIterationTime = progress.IterationMetrics.Count < 2
                ? FormatDuration(TimeSpan.Zero)
                : FormatIterationTime(
                    progress.IterationMetrics[^2].Iteration,
                    progress.IterationMetrics[^2].IterationTimeSeconds);
            RefreshTimingSnapshot(_inversion?.FinishedAt ?? DateTime.UtcNow);
        }

        if (_misfitSeries is not null)
        {
            // Clear and rebuild the plot series from the complete history
            _misfitSeries.Points.Clear();
            foreach (var metric in progress.IterationMetrics)
            {
                _misfitSeries.Points.Add(new DataPoint(metric.Iteration, metric.DataMisfit));

                // Lock the Y-axis to the first iteration's misfit rounded up to the nearest 5,
                // so the plot keeps a stable scale as the misfit shrinks.
                if (!_misfitAxisLocked && _misfitAxis is not null)
                {
                    // Worked example: a first misfit of 23.4 gives ceil(4.68) = 5, times 5 = 25,
                    // which is above 10, so the maximum becomes 25. A first misfit of 3 gives
                    // max(5, 5) = 5, so the axis stays at 10.
                    var baseline = Math.Max(5, Math.Ceiling(metric.DataMisfit / 5) * 5);
                    if (baseline <= _misfitAxis.Maximum)
                    {
                        _misfitAxisLocked = true;
                    }
                    else
                    {
                        _misfitAxis.Maximum = baseline;
                        _misfitAxisLocked = true;
                    }
                }

                // Keep the current iteration visible on the iteration axis.
                if (_iterationAxis is not null && CurrentIteration >= _iterationAxis.Maximum)
                {
                    _iterationAxis.Maximum = CurrentIteration + 1;
                }

            }
            MisfitPlotModel?.InvalidatePlot(true);
        }

        if (_state == ProcessState.Running)
        {
            StatusMessage = IterationDisplay;
        }

        _logger.LogDebug("Loaded progress with metrics from {IterationCount} iterations",
            progress.IterationMetrics.Count);
    }

    /// <summary>
    /// Applies one incremental event: the state first, then the metrics. Unlike UpdateFromProgress,
    /// it appends a single plot point and takes the bar percentage straight from the event.
    /// </summary>
    private void UpdateFromProgressInfo(
        InversionProgressEvent.ProgressInfo? progress,
        ProcessState state,
        string? errorMessage = null,
        DateTime? finishedAtUtc = null)
    {
        UpdateState(state, errorMessage, finishedAtUtc);

        // Events that only report a state change carry no progress. They still update state and
        // timing through UpdateState.
        if (progress is null)
        {
            return;
        }

        MaximumIterations = progress.MaximumIterations;
        _lastCompletedIteration = progress.CompletedIteration;
        RefreshCurrentIteration();
        ProgressPercentage = progress.ProgressPercentage;
        DataMisfit = progress.DataMisfit;
        Prior = progress.Prior;
        Vertical = progress.Vertical;
        Lateral = progress.Lateral;
        RelativeChange = progress.RelativeChange;
        TotalAbs = progress.TotalAbs;
        if (_state == ProcessState.Running)
        {
            PreviousIterationTime = FormatIterationTime(progress.CompletedIteration, progress.IterationTimeSeconds);
            // The event's iteration start time wins when present. Otherwise the current UTC time
            // becomes the start of the new iteration.
            _currentIterationStartedAtUtc = progress.CurrentIterationStartedAtUtc ?? DateTime.UtcNow;
            RefreshTimingSnapshot(DateTime.UtcNow);
        }
        else
        {
            CurrentIterationTime = FormatDuration(TimeSpan.FromSeconds(progress.IterationTimeSeconds));
            RefreshTimingSnapshot(finishedAtUtc ?? _inversion?.FinishedAt ?? DateTime.UtcNow);
        }

        // Add new data point to plot as it comes per iteration.
        if (_misfitSeries is not null && progress.DataMisfit > 0)
        {
            _misfitSeries.Points.Add(new DataPoint(progress.CompletedIteration, progress.DataMisfit));

            // Keep the current iteration visible, and lock the Y-axis to the
            // first iteration's misfit rounded up to the nearest 5.
            if (_iterationAxis is not null && CurrentIteration >= _iterationAxis.Maximum)
            {
                _iterationAxis.Maximum = CurrentIteration + 1;
            }
            // This uses the same lock rule as UpdateFromProgress: the first plotted misfit,
            // rounded up to a multiple of 5 with a floor of 5, can only raise the axis maximum.
            if (!_misfitAxisLocked && _misfitAxis is not null)
            {
                var baseline = Math.Max(5, Math.Ceiling(progress.DataMisfit / 5) * 5);
                if (baseline <= _misfitAxis.Maximum)
                {
                    _misfitAxisLocked = true;
                }
                else
                {
                    _misfitAxis.Maximum = baseline;
                    _misfitAxisLocked = true;
                }
            }

            MisfitPlotModel.InvalidatePlot(true);
        }

        if (_state == ProcessState.Running)
        {
            StatusMessage = IterationDisplay;
        }

        // Logged at trace level because this runs once per iteration event.
        _logger.LogTrace("Progress updated: iteration {Iteration} of {MaximumIterations}, data misfit {DataMisfit:F4}",
            progress.CompletedIteration, progress.MaximumIterations, progress.DataMisfit);
    }

    private async Task ClearCopyFeedbackAsync()
    {
        // Clears the feedback after 2000 ms. A second copy within that time starts another delay,
        // and the first delay to finish clears the text.
        await Task.Delay(2000);
        CopyPathFeedback = string.Empty;
    }

    /// <summary>
    /// Created lazily and kept for the instance's lifetime. Start and Stop toggle it between states
    /// instead of creating a new timer each time.
    /// </summary>
    private System.Timers.Timer? _elapsedTimeTimer;

    private void StartElapsedTimeTimer()
    {
        EnsureElapsedTimeTimer();
        _elapsedTimeTimer?.Start();
    }

    private void StopElapsedTimeTimer()
    {
        _elapsedTimeTimer?.Stop();
    }

    private void EnsureElapsedTimeTimer()
    {
        if (_elapsedTimeTimer is not null)
            return;

        // Timer for updating total elapsed time in real-time (once per second)
        _elapsedTimeTimer = new System.Timers.Timer(1000);
        // System.Timers.Timer raises Elapsed on a thread-pool thread, so the refresh is posted to
        // the dispatcher before any bound property is touched.
        _elapsedTimeTimer.Elapsed += (sender, args) =>
            _dispatcher.Post(() => RefreshTimingSnapshot(DateTime.UtcNow));
    }

    private void RefreshCurrentIteration()
    {
        // While running, the shown iteration is the one in progress, capped at the maximum;
        // otherwise it is the last completed one. With 3 done of 10 while running, it shows 4;
        // with 10 of 10 it shows 10; when not running with 3 done, it shows 3.
        if (_lastCompletedIteration is not int completedIteration)
        {
            CurrentIteration = 0;
            return;
        }

        CurrentIteration = _state == ProcessState.Running
            ? (MaximumIterations > 0 ? Math.Min(completedIteration + 1, MaximumIterations) : completedIteration + 1)
            : completedIteration;
    }

    /// <summary>
    /// The bar position corresponding to the last completed iteration.
    /// </summary>
    private double CompletedPercentage()
    {
        // No known maximum, or no completed iteration, gives 0. For example, 3 completed of a
        // maximum of 12 gives 25.0.
        int completedIteration = MaximumIterations > 0
            ? (_lastCompletedIteration ?? 0)
            : 0;
        return MaximumIterations > 0
            ? (double)completedIteration / MaximumIterations * 100.0
            : 0;
    }

    /// <summary>
    /// The total time is always refreshed from StartTime. The current iteration time only changes
    /// while running, so final states keep the value the Mark and progress methods set.
    /// </summary>
    internal void RefreshTimingSnapshot(DateTime nowUtc)
    {
        TotalInversionTime = FormatDuration(nowUtc - StartTime);

        if (_state != ProcessState.Running)
        {
            return;
        }

        DateTime iterationStart = _currentIterationStartedAtUtc ?? StartTime;
        CurrentIterationTime = FormatDuration(nowUtc - iterationStart);
    }

    /// <summary>
    /// Iteration 0 or below reports zero duration, whatever seconds value it carries.
    /// </summary>
    private static string FormatIterationTime(int iteration, double seconds)
        => FormatDuration(iteration > 0 ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero);

    private static string FormatDuration(TimeSpan duration)
    {
        // Negative spans, such as a start time after nowUtc, are shown as 00:00:00.
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        // The hh specifier formats only the TimeSpan's Hours part, so output runs from 00:00:00 to
        // 23:59:59.
        return duration.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
    }
}
