/*
 * Holds the stations plotted for one project section and the list of inversion runs that can be
 * shown for that section. Loads go through the use case and the repository, with each call handed
 * to the dispatcher's RunInBackground. A new load cancels the previous one by swapping in a fresh
 * cancellation source. After every await, a load checks the project id, the active project's
 * generation and its token, and drops stale results if any of them changed. Changes to
 * SelectedInversion trigger reloads unless _suppressInversionReload is set, which every
 * programmatic rebuild of the selection list sets first.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Features.ModelPlot.Domain.Entities;
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Features.ModelPlot.Domain.UseCases.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Plot.ModelPlot.Entities;

namespace TEMImage.Features.ModelPlot.Presentation.ViewModels;

public partial class ModelPlotDataViewModel : ObservableObject
{
    private readonly IPlotModelsUseCase _plotModelsUseCase;
    private readonly IModelPlotDataRepository _repository;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Supplies CurrentGeneration, which each load reads before its first await and compares again
    /// after each await.
    /// </summary>
    private readonly IModelPlotActiveProject _activeProject;

    public ObservableCollection<StationPlotModel> Stations { get; } = new();
    /// <summary>
    /// Every rebuild puts the "No inversion" placeholder (run id 0) first, ahead of the runs from
    /// the repository.
    /// </summary>
    public ObservableCollection<ModelInversionRunInfo> AvailableInversions { get; } = new();

    /// <summary>
    /// While this is true, OnSelectedInversionChanged only refreshes the tooltip, and
    /// RefreshAvailableInversionsAsync returns at once. It must be reset in a finally block, or
    /// selection changes would stop reloading anything.
    /// </summary>
    private bool _suppressInversionReload;
    /// <summary>
    /// Once set, ApplyInversionsUi selects the placeholder even when runs exist, instead of
    /// defaulting to the latest run.
    /// </summary>
    private bool _userExplicitlySelectedNoInversion;

    /// <summary>
    /// True only while ReplaceStations repopulates Stations item by item.
    /// </summary>
    [ObservableProperty] private bool _isBatchUpdating;
    [ObservableProperty] private int? _currentProjectId;
    [ObservableProperty] private PlotSection? _currentSection;
    /// <summary>
    /// Latest station Time from the last ReplaceStations call, or null when empty.
    /// RefreshStationsOnlyAsync uses it to detect unchanged data.
    /// </summary>
    [ObservableProperty] private DateTime? _latestModelTimestamp;
    [ObservableProperty] private ModelPlotProjectBounds? _projectBounds;
    [ObservableProperty] private ModelInversionRunInfo? _selectedInversion;
    /// <summary>
    /// Id (&gt; 0) of the run last picked by the user. When the list is rebuilt it takes priority
    /// over SelectedInversion.
    /// </summary>
    private long? _lastUserSelectedInversionId;

    public bool HasMultipleInversions => AvailableInversions.Count > 1;
    public bool HasLineContext => CurrentSection != null;

    public string InversionToolTip =>
        ToInversionRunId(SelectedInversion) is null
            ? string.Empty
            : string.Format(
                Resources.LineSelector_InversionTooltipFormat,
                SelectedInversion!.Name);

    public ModelPlotDataViewModel(
        IPlotModelsUseCase plotModelsUseCase,
        IModelPlotDataRepository repository,
        IDispatcher dispatcher,
        IModelPlotActiveProject activeProject)
    {
        _plotModelsUseCase = plotModelsUseCase;
        _repository = repository;
        _dispatcher = dispatcher;
        _activeProject = activeProject;

        // HasMultipleInversions is computed, so its change must be raised by hand whenever the
        // list changes.
        AvailableInversions.CollectionChanged += (_, _) =>
            OnPropertyChanged(nameof(HasMultipleInversions));

        // Without suppression, the handler would treat the placeholder as a user pick and set
        // _userExplicitlySelectedNoInversion. That would later stop ApplyInversionsUi from
        // defaulting to the latest run.
        _suppressInversionReload = true;
        var no = CreateLocalizedNoInversion();
        AvailableInversions.Add(no);
        SelectedInversion = no;
        _suppressInversionReload = false;
    }

    // =====================================
    // Helpers
    // =====================================

    private static long? ToInversionRunId(ModelInversionRunInfo? inversion)
    {
        // Maps null and non-positive ids to null, so the placeholder (id 0) counts as "no run".
        // For example, id 0 gives null and id 42 gives 42.
        if (inversion == null)
            return null;

        return inversion.InversionRunId > 0
            ? inversion.InversionRunId
            : null;
    }

    private Task<T> OffloadDbAsync<T>(Func<Task<T>> fetch)
    {
        return _dispatcher.RunInBackground(fetch);
    }

    // -------------------------------------
    // Loading / Cache
    // -------------------------------------

    private CancellationTokenSource _loadCts = new();

    /// <summary>
    /// Swaps in the new source atomically and cancels the old one, so any load still holding the
    /// old token sees IsCancellationRequested and abandons its results.
    /// </summary>
    private CancellationToken BeginLoad()
    {
        var newCts = new CancellationTokenSource();
        Interlocked.Exchange(ref _loadCts, newCts).Cancel();
        return newCts.Token;
    }

    /// <summary>
    /// Current cancellation token for the active data load.
    /// Callers that span multiple data-loading operations should read this
    /// once and reuse the same token across calls so a newer load cancels
    /// the entire sequence at once.
    /// </summary>
    private CancellationToken CurrentLoadToken => Volatile.Read(ref _loadCts).Token;

    /// <summary>
    /// A cancellation is swallowed only when this token was cancelled, and then an empty set is
    /// returned. Callers check the token afterwards and discard that set. Other cancellations
    /// propagate.
    /// </summary>
    private async Task<IEnumerable<StationPlotModel>> FetchModelsAsync(
        PlotSection section,
        long inversionRunId,
        CancellationToken token)
    {
        try
        {
            return await OffloadDbAsync<IEnumerable<StationPlotModel>>(
                () => _plotModelsUseCase.ExecuteAsync(section, inversionRunId, token));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return Array.Empty<StationPlotModel>();
        }
    }

    public async Task LoadProjectAsync(int projectId, PlotSection? section = null)
    {
        // Generation and token are captured before any await, so every later guard compares
        // against the state at the start of this call.
        var generation = _activeProject.CurrentGeneration;
        var token = BeginLoad();

        // Saved before clearing, so that a call without a section can return to the section shown
        // before.
        var previousSection = CurrentSection;

        CurrentProjectId = projectId;
        CurrentSection = null;
        // Forgetting the previous selection lets the new project default to its latest run.
        _lastUserSelectedInversionId = null;
        _userExplicitlySelectedNoInversion = false;

        ResetInversionsToDefault();
        ClearStations();

        // Bounds are loaded first and applied only if the project is still current.
        await EnsureProjectBoundsAsync(projectId);

        // Guard: workspace switched while awaiting bounds
        if (CurrentProjectId != projectId)
            return;

        // Guard: newer LoadProjectAsync call superseded this one
        if (_activeProject.CurrentGeneration != generation)
            return;

        // Guard: newer load already started (combobox flicker)
        if (token.IsCancellationRequested)
            return;

        if (section == null)
        {
            // A section set by another caller during the await is left in place.
            if (CurrentSection != null)
                return;

            if (previousSection != null)
            {
                CurrentSection = previousSection;

                await RefreshAvailableInversionsAsync(
                    projectId,
                    previousSection,
                    cancellationToken: token);

                if (CurrentProjectId != projectId)
                    return;

                if (_activeProject.CurrentGeneration != generation)
                    return;

                // The section is compared by reference as well, because another load may have set
                // a different one during the await.
                if (CurrentSection != previousSection)
                    return;

                if (token.IsCancellationRequested)
                    return;

                // The selection chosen by RefreshAvailableInversionsAsync decides what is plotted.
                // The placeholder means nothing is fetched.
                var restoredInversionId = ToInversionRunId(SelectedInversion);

                if (!restoredInversionId.HasValue)
                {
                    ClearStations();
                    return;
                }

                var restored = await FetchModelsAsync(
                    previousSection,
                    restoredInversionId.Value,
                    token);

                if (CurrentProjectId != projectId)
                    return;

                if (_activeProject.CurrentGeneration != generation)
                    return;

                if (CurrentSection != previousSection)
                    return;

                if (token.IsCancellationRequested)
                    return;

                ReplaceStations(restored);
                return;
            }

            // With no section to restore, there is nothing to plot.
            ResetInversionsToDefault();
            ClearStations();
            return;
        }

        CurrentSection = section;

        await RefreshAvailableInversionsAsync(
            projectId,
            section,
            cancellationToken: token);

        if (CurrentProjectId != projectId)
            return;

        if (_activeProject.CurrentGeneration != generation)
            return;

        if (token.IsCancellationRequested)
            return;

        // The selection memory was cleared above, so this is normally the first run returned by
        // the repository, or the placeholder if there are none.
        var inversionIdA = ToInversionRunId(SelectedInversion);

        // No inversion selected — don't touch DB, don't plot anything
        if (!inversionIdA.HasValue)
        {
            ClearStations();
            return;
        }

        var data = await FetchModelsAsync(section, inversionIdA.Value, token);

        if (CurrentProjectId != projectId)
            return;

        if (_activeProject.CurrentGeneration != generation)
            return;

        if (token.IsCancellationRequested)
            return;

        ReplaceStations(data);
    }

    /// <summary>
    /// Unlike LoadProjectAsync, this keeps the remembered selection and does not reload bounds.
    /// That lets refreshes and ShowInversionAsync keep the chosen run.
    /// </summary>
    public async Task LoadBySectionAsync(int projectId, PlotSection section)
    {
        var generation = _activeProject.CurrentGeneration;
        var token = BeginLoad();

        CurrentProjectId = projectId;

        if (section == null)
        {
            ClearStations();
            return;
        }

        CurrentSection = section;

        await RefreshAvailableInversionsAsync(
            projectId,
            section,
            cancellationToken: token);

        if (CurrentProjectId != projectId)
            return;

        if (_activeProject.CurrentGeneration != generation)
            return;

        if (token.IsCancellationRequested)
            return;

        var inversionIdB = ToInversionRunId(SelectedInversion);

        // No inversion selected — don't touch DB, don't plot stations
        if (!inversionIdB.HasValue)
        {
            ClearStations();
            return;
        }

        var data = await FetchModelsAsync(section, inversionIdB.Value, token);

        if (CurrentProjectId != projectId)
            return;

        if (_activeProject.CurrentGeneration != generation)
            return;

        if (token.IsCancellationRequested)
            return;

        ReplaceStations(data);
    }

    /// <summary>
    /// Only forgets the section and the selection memory. The stations and the inversion list stay
    /// until the next load or refresh.
    /// </summary>
    public void ResetForWorkspaceSwitch()
    {
        CurrentSection = null;
        _lastUserSelectedInversionId = null;
        _userExplicitlySelectedNoInversion = false;
    }

    // -------------------------------------
    // Refresh / Results
    // -------------------------------------

    public async Task RefreshAsync()
    {
        // Without both a project and a section there is nothing to load, so the plot is emptied.
        if (CurrentProjectId.HasValue && CurrentSection != null)
        {
            await LoadBySectionAsync(CurrentProjectId.Value, CurrentSection);
        }
        else
        {
            ClearStations();
        }
    }

    /// <summary>
    /// Refreshes the plotted markers without reloading combobox metadata.
    /// Use this after ordinary inversion-result commits.
    /// </summary>
    public async Task RefreshStationsOnlyAsync()
    {
        var section = CurrentSection;

        if (CurrentProjectId is not { } projectId || section == null)
        {
            ClearStations();
            return;
        }

        // Reads the current token instead of calling BeginLoad. This refresh does not cancel a
        // running load, but it is abandoned if a newer load begins.
        var token = CurrentLoadToken;

        var inversionRunId = ToInversionRunId(SelectedInversion);

        if (!inversionRunId.HasValue)
        {
            ClearStations();
            return;
        }

        var data = await FetchModelsAsync(section, inversionRunId.Value, token);

        if (CurrentProjectId != projectId ||
            CurrentSection != section ||
            token.IsCancellationRequested)
        {
            return;
        }

        // Materialised once, because the list is read by Max, by HaveSameElevations and by
        // ReplaceStations.
        var modelList = data.ToList();

        // Skip replacing the stations when the fetched data is unchanged.
        // Elevation is not covered by the timestamp, so it must be compared explicitly.
        if (modelList.Count == Stations.Count &&
            modelList.Count > 0)
        {
            var latestFetched = modelList.Max(s => s.Time);

            if (latestFetched == LatestModelTimestamp &&
                HaveSameElevations(modelList))
            {
                return;
            }
        }

        // Bounds are refetched only when the data changed, and applied just before the stations.
        var projectBounds = await OffloadDbAsync(
            () => _plotModelsUseCase.GetBoundsAsync(projectId));

        if (CurrentProjectId != projectId ||
            CurrentSection != section ||
            token.IsCancellationRequested)
        {
            return;
        }

        ProjectBounds = projectBounds;

        ReplaceStations(modelList);
    }

    /// <summary>
    /// Maps each plotted station's ModelId to its ZCoordinate. A duplicate ModelId among current
    /// stations counts as a change. Each fetched model must then find its id with an equal
    /// elevation. For example, current {7: 120.5} against fetched {7: 121.0} gives false. The
    /// caller has already matched the counts.
    /// </summary>
    private bool HaveSameElevations(IReadOnlyCollection<StationPlotModel> models)
    {
        var currentElevations = new Dictionary<long, double>();

        foreach (var station in Stations)
        {
            if (!currentElevations.TryAdd(station.ModelId, station.ZCoordinate))
                return false;
        }

        return models.All(model =>
            currentElevations.TryGetValue(model.ModelId, out var elevation) &&
            elevation.Equals(model.ZCoordinate));
    }

    /// <summary>
    /// With no project, nothing happens. With no section, only the deleted run is removed locally.
    /// Otherwise the list is rebuilt from the repository under the current load token.
    /// </summary>
    public Task RefreshAvailableInversionsOnlyAsync(long? deletedInversionRunId = null)
    {
        if (CurrentProjectId is not { } projectId)
            return Task.CompletedTask;

        if (CurrentSection == null)
        {
            RemoveDeletedInversionFromUi(deletedInversionRunId);
            return Task.CompletedTask;
        }

        return RefreshAvailableInversionsAsync(
            projectId,
            CurrentSection,
            deletedInversionRunId,
            CurrentLoadToken);
    }

    public Task<PlotSection?> GetFirstSectionForInversionAsync(
        int projectId,
        long inversionRunId)
    {
        return OffloadDbAsync(
            () => _repository.GetFirstSectionForInversionAsync(projectId, inversionRunId));
    }

    public async Task ShowInversionAsync(
        int projectId,
        long inversionRunId,
        PlotSection section)
    {
        // A request for another project is ignored.
        if (CurrentProjectId != projectId)
            return;

        _userExplicitlySelectedNoInversion = false;
        // Recorded before the load, so ApplyInversionsUi keeps this run as its preserved id.
        _lastUserSelectedInversionId = inversionRunId;

        await LoadBySectionAsync(projectId, section);
    }

    private async Task EnsureProjectBoundsAsync(int projectId)
    {
        var bounds = await OffloadDbAsync(
            () => _plotModelsUseCase.GetBoundsAsync(projectId));

        if (CurrentProjectId == projectId)
            ProjectBounds = bounds;
    }

    private async Task RefreshAvailableInversionsAsync(
        int projectId,
        PlotSection section,
        long? deletedInversionRunId = null,
        CancellationToken cancellationToken = default)
    {
        // Also skips reloads started while a programmatic selection change is in progress.
        if (_suppressInversionReload)
            return;

        if (section == null)
            return;

        IReadOnlyList<ModelInversionRunInfo> runs;

        try
        {
            runs = await OffloadDbAsync(
                () => _repository.GetInversionRunsForContextAsync(
                    projectId,
                    section,
                    cancellationToken));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Project may have changed while loading; do not touch the wrong project's UI
        if (CurrentProjectId != projectId)
            return;

        // Cancelled while awaiting (newer load superseded this one)
        // Do not apply stale data or wipe SelectedInversion silently
        if (cancellationToken.IsCancellationRequested)
            return;

        // The collections are bound to the UI. If not already on the dispatcher thread, the update
        // is posted there, and the token is checked again once it runs.
        if (_dispatcher.CheckAccess())
        {
            ApplyInversionsUi();
        }
        else
        {
            await _dispatcher.PostAsync(() =>
            {
                if (!cancellationToken.IsCancellationRequested)
                    ApplyInversionsUi();
                return Task.CompletedTask;
            }, default);
        }

        void ApplyInversionsUi()
        {
            _suppressInversionReload = true;
            try
            {
                // True when the deleted run is the remembered or current choice. For example, if
                // the user picked 42 and run 42 is deleted, this is true.
                var deletedSelectedInversion =
                    deletedInversionRunId.HasValue &&
                    (_lastUserSelectedInversionId ?? SelectedInversion?.InversionRunId)
                    == deletedInversionRunId.Value;

                var preserveId = _lastUserSelectedInversionId
                                 ?? SelectedInversion?.InversionRunId;

                // Clearing the selection before the items, while suppressed, keeps the null
                // transition from reaching the restore logic in OnSelectedInversionChanged.
                SelectedInversion = null;
                AvailableInversions.Clear();

                var no = CreateLocalizedNoInversion();
                AvailableInversions.Add(no);

                foreach (var r in runs)
                    AvailableInversions.Add(r);

                ModelInversionRunInfo selection;

                if (deletedSelectedInversion || _userExplicitlySelectedNoInversion)
                {
                    // Explicit user choice "No Inversion" — always honour it,
                    // never override with the first loaded run.
                    selection = no;
                }
                else if (preserveId.HasValue && preserveId.Value > 0)
                {
                    // The preserved id also covers a run selected by default, not only one the
                    // user picked. If it is no longer returned, the first run or the placeholder
                    // is used instead.
                    selection = AvailableInversions.FirstOrDefault(x => x.InversionRunId == preserveId.Value)
                                ?? (runs.Count > 0 ? runs[0] : no);
                }
                else
                {
                    // No prior user selection — default to latest run if available
                    selection = runs.Count > 0 ? runs[0] : no;
                }

                SelectedInversion = selection;

                // Remembering the placeholder as an explicit choice keeps later rebuilds from
                // reselecting a run.
                if (deletedSelectedInversion)
                {
                    _lastUserSelectedInversionId = null;
                    _userExplicitlySelectedNoInversion = true;

                    // Empty map with no inversion — no DB round-trip
                    ClearStations();
                }
            }
            finally
            {
                _suppressInversionReload = false;
            }
        }
    }

    private void RemoveDeletedInversionFromUi(long? deletedInversionRunId)
    {
        if (!deletedInversionRunId.HasValue)
            return;

        var toRemove = AvailableInversions.FirstOrDefault(
            inversion => inversion.InversionRunId == deletedInversionRunId.Value);

        if (toRemove is not null)
            AvailableInversions.Remove(toRemove);

        if (SelectedInversion?.InversionRunId != deletedInversionRunId.Value)
            return;

        _suppressInversionReload = true;
        try
        {
            _lastUserSelectedInversionId = null;
            _userExplicitlySelectedNoInversion = true;

            // Placeholders are new instances each time, so lookup is by id 0 rather than by
            // reference.
            var no = AvailableInversions.FirstOrDefault(x => x.InversionRunId == 0)
                     ?? CreateLocalizedNoInversion();

            if (!AvailableInversions.Contains(no))
                AvailableInversions.Insert(0, no);

            SelectedInversion = no;
        }
        finally
        {
            _suppressInversionReload = false;
        }

        // Stations are cleared only when the deleted run was the selected one.
        ClearStations();
    }

    public void ReplaceStations(IEnumerable<StationPlotModel> data)
    {
        // Stays true until the finally block, even if enumerating data throws.
        IsBatchUpdating = true;

        try
        {
            Stations.Clear();

            DateTime? latestFetched = null;

            foreach (var station in data)
            {
                Stations.Add(station);

                // Tracks the maximum Time. Empty data leaves the timestamp null.
                if (latestFetched is null || station.Time > latestFetched)
                    latestFetched = station.Time;
            }

            LatestModelTimestamp = latestFetched;
        }
        finally
        {
            IsBatchUpdating = false;
        }
    }

    public void ClearStations()
    {
        Stations.Clear();
        // Also resets the timestamp, so the next RefreshStationsOnlyAsync never treats the data as
        // unchanged.
        LatestModelTimestamp = null;
    }

    public void ResetInversionsToDefault()
    {
        // Same rebuild as in the constructor, suppressed so the handler records no user choice.
        _suppressInversionReload = true;
        try
        {
            SelectedInversion = null;
            AvailableInversions.Clear();

            var no = CreateLocalizedNoInversion();
            AvailableInversions.Add(no);
            SelectedInversion = no;
        }
        finally
        {
            _suppressInversionReload = false;
        }
    }

    /// <summary>
    /// Run id 0 is what ToInversionRunId maps to null and what the lookups by id 0 find.
    /// </summary>
    private static ModelInversionRunInfo CreateLocalizedNoInversion() =>
        new(
            InversionRunId: 0,
            Name: Resources.ModelPlot_NoInversion,
            CreatedAt: DateTime.MinValue,
            FinishedAt: null);

    // -------------------------------------
    // Inversion selection
    // -------------------------------------

    partial void OnSelectedInversionChanged(ModelInversionRunInfo? oldValue, ModelInversionRunInfo? newValue)
    {
        // The tooltip is raised first, even while reloads are suppressed.
        OnPropertyChanged(nameof(InversionToolTip));

        // Reload is suppressed while the combo's Items are being rebuilt
        // — the pipeline is reloaded by a later explicit call.
        if (_suppressInversionReload)
            return;

        // Null arrives while bound items are being replaced. The old item or the remembered run is
        // put back without a reload.
        if (newValue == null)
        {
            // Combo SelectedIndex momentarily went to -1 during items rebuild —
            // restore the previous inversion instead of wiping stations.
            // Resolve the previous item strictly by identity — never let this
            // fallback establish a user selection.
            var restore = (oldValue != null && AvailableInversions.Contains(oldValue))
                ? oldValue
                : (_lastUserSelectedInversionId is not null
                    ? AvailableInversions.FirstOrDefault(
                        x => x.InversionRunId == _lastUserSelectedInversionId.Value)
                    : null);

            if (restore != null)
            {
                _suppressInversionReload = true;
                try
                {
                    SelectedInversion = restore;
                }
                finally
                {
                    _suppressInversionReload = false;
                }
                return;
            }

            // Last resort: pick "No Inversion" explicitly (do NOT wipe the map)
            _suppressInversionReload = true;
            try
            {
                // No match for the remembered id, so the placeholder is selected. The plot is
                // cleared only when a project is loaded.
                SelectedInversion = AvailableInversions.FirstOrDefault(x => x.InversionRunId == 0)
                                    ?? CreateLocalizedNoInversion();
            }
            finally
            {
                _suppressInversionReload = false;
            }

            if (CurrentProjectId.HasValue)
            {
                ClearStations();
            }
            return;
        }

        // Explicit user selection of a run or of "No Inversion"
        if (newValue.InversionRunId > 0)
        {
            _lastUserSelectedInversionId = newValue.InversionRunId;
            _userExplicitlySelectedNoInversion = false;
        }
        else
        {
            _lastUserSelectedInversionId = null;
            _userExplicitlySelectedNoInversion = true;
        }

        if (!CurrentProjectId.HasValue)
            return;

        // "No Inversion" — don't query models and don't call LoadBySectionAsync (it restores the last inversion).
        if (ToInversionRunId(newValue) is null)
        {
            ClearStations();
            return;
        }

        // Fire-and-forget. LoadBySectionAsync rebuilds the list, preserving the id recorded just
        // above, then plots that run.
        _ = RefreshAsync();
    }
}
