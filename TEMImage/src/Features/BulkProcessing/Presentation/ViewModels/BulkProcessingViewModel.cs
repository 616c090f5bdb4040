/*
 * Lets a user pick a project, check some of its lines and some gate indices, then run bulk sign
 * flips or gate enabling/disabling through the bulk processing service and announce the results on
 * the event system. Construction starts loading projects, and choosing a project loads its lines
 * and gate counts, which resize the two gate grids. Line checkboxes, moment toggles and gate grid
 * changes flow into handlers that clear the status text and re-evaluate CanApply, which guards the
 * three apply commands. Each apply run wraps the service call in Task.Run under a cancellation
 * source that the close/cancel command can signal. BeginProcessing and EndProcessing bracket every
 * run.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Features.BulkProcessing.Domain.Entities;
using TEMImage.Features.BulkProcessing.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Events.Events.DataPlot;
using TEMImage.Shared.Events.Events.SoundingPlot;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using Microsoft.Extensions.Logging;

namespace TEMImage.Features.BulkProcessing.Presentation.ViewModels;

// Drives the Bulk Processing dialog: flip line signs and enable/disable gates on the selected lines of a project.
public sealed partial class BulkProcessingViewModel : ObservableObject
{
    private readonly IBulkProcessingService _service;
    private readonly IEventSystem _events;
    private readonly IMessageDialog _messageDialog;
    private readonly ILogger<BulkProcessingViewModel>? _logger;
    /// <summary>
    /// Created at the start of each apply run and disposed and nulled in EndProcessing, so it is
    /// null whenever no run is active and a confirmed cancel then does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public BulkProcessingViewModel(
        IBulkProcessingService service,
        IEventSystem events,
        IMessageDialog messageDialog,
        ILogger<BulkProcessingViewModel>? logger = null)
    {
        _service = service;
        _events = events;
        _messageDialog = messageDialog;
        _logger = logger;

        // Both grids feed one handler, so any gate change clears the status and keeps the gate
        // toggle text current.
        LowGates.PropertyChanged += OnGateSelectionChanged;
        HighGates.PropertyChanged += OnGateSelectionChanged;

        // Each apply command reads CanApply for CanExecute, and commands do not re-query by
        // themselves, so RefreshCanApply must run whenever an input of CanApply changes.
        ApplySignFlipCommand = new AsyncRelayCommand(ApplySignFlipAsync, () => CanApply);
        EnableGatesCommand = new AsyncRelayCommand(() => ApplyFilteringAsync(disable: false), () => CanApply);
        DisableGatesCommand = new AsyncRelayCommand(() => ApplyFilteringAsync(disable: true), () => CanApply);
        SelectAllLinesCommand = new RelayCommand(() => SetAllLinesSelected(true));
        ClearLinesCommand = new RelayCommand(() => SetAllLinesSelected(false));
        ToggleSelectionCommand = new RelayCommand(ToggleSelection);
        ToggleGateSelectionCommand = new RelayCommand(ToggleGateSelection);
        CloseOrCancelCommand = new AsyncRelayCommand(CloseOrCancelAsync);

        // Fire-and-forget: the constructor returns before projects arrive, and load failures are
        // logged inside InitializeAsync rather than thrown here.
        _ = InitializeAsync();
    }

    // Raised when the dialog should close.
    public event Action? RequestClose;

    /// <summary>
    /// Index of the last plainly clicked line, used as the fixed end of range clicks; -1 means no
    /// anchor, and LoadLinesAsync resets it because indices from the old list no longer apply.
    /// </summary>
    private int _anchorIndex = -1;

    [ObservableProperty]
    private ObservableCollection<ProjectChoice> _projects = new();

    [ObservableProperty]
    private ProjectChoice? _selectedProject;

    [ObservableProperty]
    private bool _applyLow = true;

    [ObservableProperty]
    private bool _applyHigh = true;

    [ObservableProperty]
    private bool _allGates = false;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private bool _isCancelPrompting;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _hasNoLines;

    [ObservableProperty]
    private bool _sectionsSpanMultipleFiles;

    /// <summary>
    /// Not backed by a field, so RefreshSelectionState raises its change notification by hand.
    /// </summary>
    public bool HasSelectedLines => Lines.Any(l => l.IsSelected);

    public string SelectionToggleText =>
        HasSelectedLines ? Resources.BulkProc_SelectNone : Resources.BulkProc_SelectAll;

    /// <summary>
    /// Offers "select none" only when both the low and the high grid are fully selected; a partial
    /// selection in either grid offers "select all".
    /// </summary>
    public string GateSelectionToggleText =>
        LowGates.AreAllSelected && HighGates.AreAllSelected
            ? Resources.BulkProc_SelectNone
            : Resources.BulkProc_SelectAll;

    public ObservableCollection<LineSelectionItemViewModel> Lines { get; } = new();

    public GateSelectionViewModel LowGates { get; } = new();

    public GateSelectionViewModel HighGates { get; } = new();

    public IAsyncRelayCommand ApplySignFlipCommand { get; }

    public IAsyncRelayCommand EnableGatesCommand { get; }

    public IAsyncRelayCommand DisableGatesCommand { get; }

    public IRelayCommand SelectAllLinesCommand { get; }

    public IRelayCommand ClearLinesCommand { get; }

    public IRelayCommand ToggleSelectionCommand { get; }

    public IRelayCommand ToggleGateSelectionCommand { get; }

    public IAsyncRelayCommand CloseOrCancelCommand { get; }

    public string CloseOrCancelText =>
        IsProcessing ? Resources.Button_Cancel : Resources.Button_Close;

    /// <summary>
    /// Needs at least one moment, at least one checked line and no load or run in progress; with
    /// ApplyLow and ApplyHigh both off, all three apply commands stay disabled even with lines
    /// checked.
    /// </summary>
    public bool CanApply => !IsBusy && SelectedProject != null && (ApplyLow || ApplyHigh) && Lines.Any(l => l.IsSelected);

    private async Task CloseOrCancelAsync()
    {
        if (IsProcessing)
        {
            // True only while the confirmation dialog is open; the finally resets it even if the
            // dialog call throws.
            IsCancelPrompting = true;
            bool confirmed;
            try
            {
                confirmed = await _messageDialog.ShowConfirmAsync(
                        Resources.BulkProc_CancelTitle,
                        Resources.BulkProc_CancelMessage,
                        Resources.BulkProc_CancelConfirm,
                        Resources.BulkProc_CancelDismiss);
            }
            finally
            {
                IsCancelPrompting = false;
            }
            // Confirming only signals the token; the running apply method's catch and finally then
            // set the status and reset the busy state. Declining lets the run continue.
            if (confirmed)
                _cts?.Cancel();
            return;
        }

        RequestClose?.Invoke();
    }

    private async Task InitializeAsync()
    {
        try
        {
            var projects = await _service.GetProjectsAsync();
            // Replacing the whole collection raises the Projects change; setting SelectedProject
            // to the first entry triggers OnSelectedProjectChanged and so the line load. An empty
            // result leaves SelectedProject null.
            Projects = new ObservableCollection<ProjectChoice>(projects);
            SelectedProject = Projects.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load projects for the Bulk Processing dialog");
        }
    }

    partial void OnSelectedProjectChanged(ProjectChoice? value)
    {
        ClearStatusMessage();
        // Not awaited; overlapping loads are sorted out by the version check inside
        // LoadLinesAsync.
        _ = LoadLinesAsync(value);
    }

    partial void OnApplyLowChanged(bool value)
    {
        ClearStatusMessage();
        RefreshCanApply();
    }

    partial void OnApplyHighChanged(bool value)
    {
        ClearStatusMessage();
        RefreshCanApply();
    }

    partial void OnAllGatesChanged(bool value) => ClearStatusMessage();

    partial void OnIsBusyChanged(bool value) => RefreshCanApply();

    partial void OnIsProcessingChanged(bool value)
    {
        OnPropertyChanged(nameof(CloseOrCancelText));
        RefreshCanApply();
    }

    private int _loadLinesVersion;

    private async Task LoadLinesAsync(ProjectChoice? project)
    {
        // Each call takes a new number; an older load that finishes after a newer one has started
        // sees a mismatch, drops its results and leaves IsBusy for the newer load to clear.
        int version = ++_loadLinesVersion;
        // Handlers come off before Clear so dropped items no longer call back into this view
        // model.
        DetachLineHandlers();
        Lines.Clear();
        HasNoLines = false;
        SectionsSpanMultipleFiles = false;
        StatusMessage = string.Empty;
        _anchorIndex = -1;
        // Gate grids are emptied so the previous project's gate counts are not shown while the new
        // summary loads.
        LowGates.Reset(0);
        HighGates.Reset(0);
        RefreshSelectionState();

        if (project == null)
        {
            // Cleared here because a superseded load's finally skips resetting IsBusy.
            IsBusy = false;
            return;
        }

        try
        {
            IsBusy = true;
            AdvancedGateSummary summary = await _service.GetGateSummaryAsync(project.Id);
            if (version != _loadLinesVersion)
                return;

            foreach (var line in summary.Lines)
            {
                var item = new LineSelectionItemViewModel(line.Section, line.LowCount, line.HighCount);
                item.PropertyChanged += OnLineItemChanged;
                Lines.Add(item);
            }
            // Only a successful load with zero lines sets this; a failed load leaves an empty list
            // with HasNoLines false.
            HasNoLines = Lines.Count == 0;
            SectionsSpanMultipleFiles = summary.SectionsSpanMultipleFiles;

            // Size the gate grids to the project's gate counts.
            LowGates.Reset(summary.LowGateCount);
            HighGates.Reset(summary.HighGateCount);
            RefreshSelectionState();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load lines for project {ProjectId}", project.Id);
        }
        finally
        {
            if (version == _loadLinesVersion)
                IsBusy = false;
        }
    }

    private void OnLineItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes on an item are ignored so they do not clear the status message.
        if (e.PropertyName != nameof(LineSelectionItemViewModel.IsSelected))
            return;

        ClearStatusMessage();
        RefreshSelectionState();
    }

    private void DetachLineHandlers()
    {
        foreach (var line in Lines)
            line.PropertyChanged -= OnLineItemChanged;
    }

    private void SetAllLinesSelected(bool selected)
    {
        // Each assignment raises the item's IsSelected change and so OnLineItemChanged; the
        // closing refresh also covers an empty list.
        foreach (var line in Lines)
            line.IsSelected = selected;
        RefreshSelectionState();
    }

    /// <summary>
    /// Any checked line makes this clear every line; with none checked it checks them all.
    /// </summary>
    private void ToggleSelection() => SetAllLinesSelected(!HasSelectedLines);

    private void ToggleGateSelection()
    {
        // Selects all unless both grids are already full; for example, a full low grid with a
        // partly filled high grid makes both full.
        bool selectAll = !LowGates.AreAllSelected || !HighGates.AreAllSelected;
        LowGates.SetAllSelected(selectAll);
        HighGates.SetAllSelected(selectAll);
        OnPropertyChanged(nameof(GateSelectionToggleText));
    }

    private void OnGateSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        ClearStatusMessage();

        if (e.PropertyName == nameof(GateSelectionViewModel.AreAllSelected))
            OnPropertyChanged(nameof(GateSelectionToggleText));
    }

    private void RefreshSelectionState()
    {
        OnPropertyChanged(nameof(HasSelectedLines));
        OnPropertyChanged(nameof(SelectionToggleText));
        OnPropertyChanged(nameof(GateSelectionToggleText));
        RefreshCanApply();
    }

    public void HandleLineClick(LineSelectionItemViewModel item, bool extendRange)
    {
        // An item not in Lines gives -1 and is ignored, leaving the anchor unchanged.
        int index = Lines.IndexOf(item);
        if (index < 0)
            return;

        _anchorIndex = ApplyLineClick(Lines, index, _anchorIndex, extendRange);
    }

    // An extended click sets every line between the anchor and the clicked line to the anchor's state; otherwise the
    // clicked line is toggled and becomes the new anchor.
    internal static int ApplyLineClick(IReadOnlyList<LineSelectionItemViewModel> lines, int index, int anchor, bool extendRange)
    {
        if (index < 0 || index >= lines.Count)
            return anchor;

        if (extendRange && anchor >= 0 && anchor < lines.Count)
        {
            bool targetState = lines[anchor].IsSelected;
            for (int i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++)
                lines[i].IsSelected = targetState;
            return anchor;
        }

        lines[index].IsSelected = !lines[index].IsSelected;
        return index;
    }

    private void RefreshCanApply()
    {
        OnPropertyChanged(nameof(CanApply));
        ApplySignFlipCommand.NotifyCanExecuteChanged();
        EnableGatesCommand.NotifyCanExecuteChanged();
        DisableGatesCommand.NotifyCanExecuteChanged();
    }

    private void ClearStatusMessage()
    {
        if (!string.IsNullOrEmpty(StatusMessage))
            StatusMessage = string.Empty;
    }

    private MomentFilter BuildMomentFilter()
    {
        // Flags combine, so both toggles give Low | High; neither gives None, a case CanApply
        // already blocks.
        MomentFilter filter = MomentFilter.None;
        if (ApplyLow)
            filter |= MomentFilter.Low;
        if (ApplyHigh)
            filter |= MomentFilter.High;
        return filter;
    }

    // The checked lines in collection order.
    private IReadOnlyList<PlotSection> SelectedGroups() =>
        Lines.Where(l => l.IsSelected).Select(l => l.Section).ToList();

    private async Task ApplySignFlipAsync()
    {
        if (SelectedProject == null)
            return;

        var groups = SelectedGroups();
        if (groups.Count == 0)
            return;

        // The project id and the moment filter are captured before the run, so UI changes during
        // processing do not alter it.
        int projectId = SelectedProject.Id;
        MomentFilter moments = BuildMomentFilter();

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        try
        {
            BeginProcessing();

            // Yield so the busy state renders before the work starts.
            await Task.Yield();

            // Passing ct to Task.Run means a cancellation before the task starts throws
            // OperationCanceledException without ever calling the service.
            LineProcessingResult result = await Task.Run(() => _service.FlipAsync(projectId, groups, moments, ct), ct);

            // Raised only after the service returns, using the station ids and moments it reports
            // as affected.
            _events.Raise(new DataPlotSignFlippedEvent(projectId, result.StationIds, result.Moments));

            StatusMessage = Resources.BulkProc_StatusApplied;
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation(
                "Bulk sign flip of {Moments} moments on {LineCount} lines of project {ProjectId} was cancelled",
                moments, groups.Count, projectId);
            StatusMessage = Resources.BulkProc_StatusCancelled;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to flip sign by line for project {ProjectId}", projectId);
            StatusMessage = Resources.BulkProc_StatusFailed;
        }
        finally
        {
            EndProcessing();
        }
    }

    // Enables or disables gates on the selected lines, one operation per moment, because Low and High carry
    // their own gate indices.
    private async Task ApplyFilteringAsync(bool disable)
    {
        if (SelectedProject == null)
            return;

        var groups = SelectedGroups();
        if (groups.Count == 0)
            return;

        // A false result leaves the status untouched and starts nothing.
        if (!TryBuildGateOperations(out var operations))
            return;

        // Reached when AllGates is off and no gates are picked for any enabled moment.
        if (operations.Count == 0)
        {
            StatusMessage = Resources.BulkProc_NoGatesEntered;
            return;
        }

        int projectId = SelectedProject.Id;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        try
        {
            BeginProcessing();

            // Yield so the busy state renders before the work starts.
            await Task.Yield();

            // Operations run one after another; each completed one raises its own event, so a
            // cancellation or failure after the first keeps the earlier changes and their
            // notifications.
            foreach (var (moments, gates) in operations)
            {
                // Checked between operations so a confirmed cancel stops before the next moment
                // starts.
                ct.ThrowIfCancellationRequested();

                LineProcessingResult result = await Task.Run(
                    () => _service.SetFilteringAsync(projectId, groups, moments, gates, disable, ct), ct);

                _events.Raise(new SoundingPointFilteringChangedEvent(
                    projectId, result.StationIds, result.RawDataIds, result.Moments, disable));
            }

            StatusMessage = Resources.BulkProc_StatusApplied;
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation(
                "Bulk {Action} of gates on {LineCount} lines of project {ProjectId} was cancelled",
                disable ? "disabling" : "enabling", groups.Count, projectId);
            StatusMessage = Resources.BulkProc_StatusCancelled;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to set gate filtering by line for project {ProjectId}", projectId);
            StatusMessage = Resources.BulkProc_StatusFailed;
        }
        finally
        {
            EndProcessing();
        }
    }

    private void BeginProcessing()
    {
        // IsBusy disables the apply commands, and IsProcessing turns the close button into a
        // cancel button.
        IsBusy = true;
        IsProcessing = true;
        StatusMessage = Resources.BulkProc_StatusProcessing;
    }

    private void EndProcessing()
    {
        // Runs from every apply method's finally; once _cts is disposed and nulled, a later
        // confirmed cancel has nothing to signal.
        IsProcessing = false;
        IsBusy = false;
        _cts?.Dispose();
        _cts = null;
    }

    // All Gates yields a single operation without a gate list for the selected moments. Returns false when a
    // selected moment's gate indices could not be read.
    private bool TryBuildGateOperations(out List<(MomentFilter Moments, IReadOnlyList<int>? Gates)> operations)
    {
        operations = new List<(MomentFilter, IReadOnlyList<int>?)>();

        if (AllGates)
        {
            // A null gate list covers every gate, and both moments travel in one filter, so this
            // path makes exactly one service call.
            operations.Add((BuildMomentFilter(), null));
            return true;
        }

        if (ApplyLow)
        {
            if (!LowGates.TryGetGateIndices(out var lowGates))
                return false;
            // A moment with no picked gates adds no operation; for example, low gates 0 and 3
            // picked with none for high gives only one Low operation.
            if (lowGates.Count > 0)
                operations.Add((MomentFilter.Low, lowGates));
        }

        if (ApplyHigh)
        {
            if (!HighGates.TryGetGateIndices(out var highGates))
                return false;
            if (highGates.Count > 0)
                operations.Add((MomentFilter.High, highGates));
        }

        return true;
    }
}
