/*
 * Loads the plot sections of the open project and the station and raw gates for one selected
 * section, split into low and high moments. Sections are either survey lines or distance sections,
 * depending on NavigationMode. Setting a project, switching mode, editing the section distance, or
 * requesting a section or the first section all lead to LoadSectionsAsync, which rebuilds
 * AvailableSections and picks a selection. Setting SelectedSection then starts LoadDataAsync,
 * which publishes gates on the dispatcher. Counters for requests, section loads and data loads,
 * plus the active project's generation, let slower async work see that it was superseded and drop
 * its results.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.DataPlot.Presentation.ViewModels;

public partial class DataPlotViewModel : ObservableObject
{
    private readonly IShowStationStackDataUseCase _showStation;
    private readonly IShowRawStackDataUseCase _showRaw;
    private readonly IGetProjectSectionsUseCase _getSections;
    private readonly ILogger<DataPlotViewModel> _logger;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Supplies CurrentGeneration, which is read before a data load and checked again before its
    /// results are published.
    /// </summary>
    private readonly Domain.Interfaces.IDataPlotActiveProject _activeProject;
    /// <summary>
    /// Supplies the workspace scope used in every cache key, and the last line number remembered
    /// for each project.
    /// </summary>
    private readonly Domain.Interfaces.ILastViewedLineMemory _lineMemory;

    /// <summary>
    /// Started at the beginning of LoadSectionsAsync and logged only when that load is still
    /// current, so superseded loads leave no timing.
    /// </summary>
    private static readonly TimingMetric SectionListLoadMetric =
        new("DataPlot", "section_list_load", "Loaded the data plot section list");

    /// <summary>
    /// Logged only after gates are published; loads that fail or are superseded return before
    /// logging.
    /// </summary>
    private static readonly TimingMetric SectionLoadMetric =
        new("DataPlot", "section_load", "Loaded the data plot section");
    private PlotSection? _selectedSection;

    /// <summary>
    /// Rebuilt in full on each LoadSectionsAsync. Its order defines paging in NextLine and PrevLine
    /// and the position shown in PageInfoText.
    /// </summary>
    public ObservableCollection<PlotSection> AvailableSections { get; } = new();

    /// <summary>
    /// Changing the moment through SelectedMoment only repoints StationGates and RawGates at the
    /// cached low or high lists; nothing is fetched.
    /// </summary>
    private MomentType _moment;
    /// <summary>
    /// Each of these always refers to either its Low or its High list below, chosen by
    /// SelectedMoment.
    /// </summary>
    public IReadOnlyList<Gate> StationGates { get; private set; } = Array.Empty<Gate>();
    public IReadOnlyList<Gate> RawGates { get; private set; } = Array.Empty<Gate>();

    /// <summary>
    /// Filled by LoadDataCoreAsync from a single fetch that asks for both moments.
    /// </summary>
    public IReadOnlyList<Gate> StationGatesLow { get; private set; } = Array.Empty<Gate>();
    public IReadOnlyList<Gate> StationGatesHigh { get; private set; } = Array.Empty<Gate>();
    public IReadOnlyList<Gate> RawGatesLow { get; private set; } = Array.Empty<Gate>();
    public IReadOnlyList<Gate> RawGatesHigh { get; private set; } = Array.Empty<Gate>();

    /// <summary>
    /// Text mirror of NavigationMode ("Line" or "Distance"), set only by OnNavigationModeChanged.
    /// </summary>
    [ObservableProperty]
    private string _selectionMode = "Line";

    [ObservableProperty]
    private SectionNavigationMode _navigationMode;

    partial void OnNavigationModeChanged(SectionNavigationMode value)
    {
        if (value == SectionNavigationMode.Line)
        {
            // Choosing Line mode drops the record that Distance mode was forced for a project
            // without lines, so LoadSectionsAsync no longer treats Distance as forced.
            _distanceForcedFor = null;
        }

        SelectionMode = value == SectionNavigationMode.Distance ? "Distance" : "Line";
        OnPropertyChanged(nameof(IsDistanceNavigation));
        OnPropertyChanged(nameof(ShowDistanceInterval));

        // Set while SyncNavigationModeToEffective aligns the mode during a load. That load already
        // uses the effective mode, so no second reload is started.
        if (_suppressNavReload)
        {
            return;
        }

        ReloadSectionsForNavigationChange();
    }

    [ObservableProperty]
    private double _sectionDistanceMeters;

    partial void OnSectionDistanceMetersChanged(double value)
    {
        // Counts as an edit even outside Distance mode; from then on LoadSectionsAsync passes the
        // distance to the sections use case in Line mode as well.
        _sectionDistanceEdited = true;

        if (NavigationMode != SectionNavigationMode.Distance)
        {
            return;
        }

        // Debounce: each change cancels the pending reload. Typing 5, 50 and 500 within 300 ms
        // therefore ends in one reload with 500.
        _distanceReloadCts?.Cancel();
        _distanceReloadCts?.Dispose();
        _distanceReloadCts = new CancellationTokenSource();
        _ = DebouncedDistanceReloadAsync(_distanceReloadCts.Token);
    }

    [ObservableProperty]
    private bool _hasLines;
    /// <summary>
    /// True only inside SyncNavigationModeToEffective.
    /// </summary>
    private bool _suppressNavReload;
    /// <summary>
    /// Workspace and project for which Distance mode was forced because the project had no lines.
    /// </summary>
    private (string Workspace, int Project)? _distanceForcedFor;
    private bool _sectionDistanceEdited;
    /// <summary>
    /// Owned by OnSectionDistanceMetersChanged; replaced and disposed on every distance change.
    /// </summary>
    private CancellationTokenSource? _distanceReloadCts;

    public bool IsDistanceNavigation
    {
        get => NavigationMode == SectionNavigationMode.Distance;
        // The setter goes through NavigationMode, so its change handler runs and reloads the
        // sections.
        set => NavigationMode = value ? SectionNavigationMode.Distance : SectionNavigationMode.Line;
    }

    public bool ShowDistanceInterval => NavigationMode == SectionNavigationMode.Distance;

    /// <summary>
    /// When the project has no lines, the toggle's tooltip explains that no line file is present.
    /// </summary>
    public string NavModeToggleTooltip => HasLines
        ? Lang.Resources.LineSelector_NavModeTooltip
        : Lang.Resources.DataPlot_NoLineFilePresent;

    partial void OnHasLinesChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowDistanceInterval));
        OnPropertyChanged(nameof(NavModeToggleTooltip));
    }

    [ObservableProperty]
    private bool _isRawDataEnabled = true;

    partial void OnIsRawDataEnabledChanged(bool value)
    {
        // Reloads only when no raw gates are shown for a selected section. forceReload starts a
        // new load instead of joining one that may have read the flag as off.
        if (value && RawGates.Count == 0 && SelectedSection != null)
        {
            _ = LoadDataAsync(forceReload: true);
        }
    }

    /// <summary>
    /// LinesChanged follows a section-list rebuild or clear. DataChanged follows published gates, a
    /// moment switch, or a clear.
    /// </summary>
    public event EventHandler? LinesChanged;
    public event EventHandler? DataChanged;

    private int _projectUid = -1;

    /// <summary>
    /// The open project, or -1 when none.
    /// </summary>
    public int ProjectUid
    {
        get => _projectUid;
        private set
        {
            // Assigning the same value raises no notification.
            if (_projectUid == value)
            {
                return;
            }

            _projectUid = value;
            OnPropertyChanged(nameof(ProjectUid));
        }
    }

    /// <summary>
    /// Last selection per workspace and project for this session. Sections are re-created on each
    /// load, so it is resolved again through MatchAvailableSection.
    /// </summary>
    private readonly Dictionary<(string Workspace, int Project), PlotSection> _lastSectionByProject = new();

    /// <summary>
    /// Empty when the memory has no scope. Loads compare it case-insensitively to detect a
    /// workspace switch while they were running.
    /// </summary>
    public string WorkspaceScope => _lineMemory.ScopeKey ?? string.Empty;

    public PlotSection? SelectedSection
    {
        get => _selectedSection;
        set
        {
            if (ReferenceEquals(_selectedSection, value))
            {
                return;
            }

            // Compares with PlotSection's == operator. When a different instance counts as equal,
            // it is stored and notified but no new data load starts.
            var sameById = _selectedSection == value;
            _selectedSection = value;
            // A null selection, or one made with no project open, leaves the per-project memory
            // untouched.
            if (value != null && ProjectUid >= 0)
            {
                _lastSectionByProject[SectionCacheKey(ProjectUid)] = value;
                PersistLastLine(value);
            }

            OnPropertyChanged(nameof(SelectedSection));
            OnPropertyChanged(nameof(HasNextPage));
            OnPropertyChanged(nameof(HasPreviousPage));
            OnPropertyChanged(nameof(PageInfoText));

            // Re-selecting an equal section needs no reload.
            if (!sameById)
            {
                _ = LoadDataAsync(forceReload: false);
            }
        }
    }

    public MomentType SelectedMoment
    {
        get => _moment;
        set
        {
            if (_moment == value) return;
            _moment = value;
            // Reuses the already loaded lists for the other moment, so a switch costs no fetch.
            StationGates = value == MomentType.Low ? StationGatesLow : StationGatesHigh;
            RawGates = value == MomentType.Low ? RawGatesLow : RawGatesHigh;
            OnPropertyChanged(nameof(SelectedMoment));
            OnPropertyChanged(nameof(StationGates));
            OnPropertyChanged(nameof(RawGates));

            DataChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool HasNextPage => CanNextLine();
    public bool HasPreviousPage => CanPrevLine();

    public string PageInfoText
    {
        get
        {
            // Example: line "L3" at index 1 of 5 sections gives the full format with ("L3", 2, 5).
            // A selection missing from the list (index -1) uses the simple format with only its
            // identifier.
            var isSection = SelectedSection?.IsSection ?? false;

            if (AvailableSections.Count == 0)
            {
                return isSection ? Lang.Resources.DataPlot_AllSections : Lang.Resources.DataPlot_AllLines;
            }

            if (string.IsNullOrEmpty(SelectedSection?.Identifier))
            {
                return isSection ? Lang.Resources.DataPlot_SectionNone : Lang.Resources.DataPlot_LineNone;
            }

            var sectionIndex = AvailableSections.IndexOf(SelectedSection!);
            var format = sectionIndex >= 0
                ? isSection ? Lang.Resources.DataPlot_SectionFormat : Lang.Resources.DataPlot_LineFormat
                : isSection ? Lang.Resources.DataPlot_SectionSimpleFormat : Lang.Resources.DataPlot_LineSimpleFormat;

            return sectionIndex >= 0
                ? string.Format(format, SelectedSection!.Identifier, sectionIndex + 1, AvailableSections.Count)
                : string.Format(format, SelectedSection!.Identifier);
        }
    }

    public DataPlotViewModel(
        IShowStationStackDataUseCase showStation,
        IShowRawStackDataUseCase showRaw,
        IGetProjectSectionsUseCase getSections,
        ILogger<DataPlotViewModel> logger,
        IDispatcher dispatcher,
        Domain.Interfaces.IDataPlotActiveProject activeProject,
        Domain.Interfaces.ILastViewedLineMemory lineMemory,
        ISettingReader<PlotSectioningSettings>? sectioningSettings = null)
    {
        _showStation = showStation;
        _showRaw = showRaw;
        _logger = logger;
        _getSections = getSections;
        _dispatcher = dispatcher;
        _activeProject = activeProject;
        _lineMemory = lineMemory;
        // Writes the backing field directly, so the default of 500 m (used when no settings are
        // given) neither counts as an edit nor triggers a reload.
        _sectionDistanceMeters = sectioningSettings?.Value?.SectionLengthMeters ?? 500;
    }

    /// <summary>
    /// _loadGate guards the in-flight load fields. _dataLoadLock lets one data load or cross-mode
    /// mapping run at a time.
    /// </summary>
    private readonly object _loadGate = new();
    private readonly SemaphoreSlim _dataLoadLock = new(1, 1);

    public bool RequestSection(PlotSection section)
    {
        // Returns true when the section is already available and now selected. Otherwise the
        // request stays pending, keyed to the current workspace and project, and the next
        // LoadSectionsAsync applies it.
        ArgumentNullException.ThrowIfNull(section);

        // Bumping the version voids any first-section request handed out earlier.
        Interlocked.Increment(ref _sectionRequestVersion);
        if (!section.IsSection && NavigationMode != SectionNavigationMode.Line)
        {
            // A line request while in Distance mode switches the mode without the automatic
            // reload.
            SyncNavigationModeToEffective(SectionNavigationMode.Line);
        }
        _requestedSection = section;
        _requestedSectionKey = SectionCacheKey(ProjectUid);
        _selectFirstSectionRequestKey = null;

        var match = MatchAvailableSection(section);
        if (match != null)
        {
            SelectedSection = match;

            // Only a request with a ConfigLineId is cleared once matched. Other requests stay
            // pending, so the next section load for the same key selects their match again.
            if (section.ConfigLineId != null)
            {
                _requestedSection = null;
                _requestedSectionKey = null;
            }
            return true;
        }
        return false;
    }

    private void ReloadSectionsForNavigationChange()
    {
        if (ProjectUid < 0)
        {
            return;
        }

        // Saved for MapSectionAcrossModeAsync. Clearing the selection makes LoadSectionsAsync
        // treat the selection as needing a new pick.
        _sectionBeforeModeSwitch = SelectedSection;
        SelectedSection = null;
        _ = LoadSectionsAsync(forceReselect: false);
    }

    private void SyncNavigationModeToEffective(SectionNavigationMode mode)
    {
        if (NavigationMode == mode)
        {
            return;
        }

        _suppressNavReload = true;
        // The finally block resets the flag even when a change handler throws.
        try
        {
            NavigationMode = mode;
        }
        finally
        {
            _suppressNavReload = false;
        }
    }

    private async Task DebouncedDistanceReloadAsync(CancellationToken token)
    {
        try
        {
            // Cancellation during the 300 ms wait ends quietly; a newer edit has taken over.
            await Task.Delay(300, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        await _dispatcher.PostAsync(() =>
        {
            // Checked again on the UI thread, because a newer edit can cancel after the delay has
            // already finished.
            if (!token.IsCancellationRequested)
            {
                ReloadSectionsForNavigationChange();
            }

            return Task.CompletedTask;
        });
    }

    public async Task SetProjectAsync(int projectUid)
    {
        _logger.LogDebug("Setting project {ProjectId} (current project {CurrentProjectId}, {SectionCount} sections loaded)",
            projectUid, ProjectUid, AvailableSections.Count);

        // Same project with a still-listed selection: nothing to do.
        if (ProjectUid == projectUid &&
            AvailableSections.Count > 0 &&
            SelectedSection != null &&
            AvailableSections.Contains(SelectedSection))
        {
            return;
        }

        ProjectUid = projectUid;
        SelectedSection = null;
        _sectionBeforeModeSwitch = null;
        _requestedSection = null;
        _requestedSectionKey = null;
        _selectFirstSectionRequestKey = null;
        // Voids first-section requests made for the previous project.
        Interlocked.Increment(ref _sectionRequestVersion);
        await LoadSectionsAsync(forceReselect: false);
        // Selecting inside LoadSectionsAsync already started a load. If that load is still running
        // for the same key, this call awaits it instead of starting another.
        await LoadDataAsync(forceReload: false);
    }

    public async Task RefreshSectionsAsync()
    {
        if (ProjectUid <= 0)
        {
            return;
        }

        // forceReselect resolves the selection again against the fresh list, even when the current
        // instance is still listed.
        await LoadSectionsAsync(forceReselect: true);
        await LoadDataAsync(forceReload: false);
    }

    public long RequestFirstSection()
    {
        // Returns 0 when no project is open. ApplyFirstSectionRequestAsync ignores 0.
        if (ProjectUid <= 0)
        {
            return 0;
        }

        var version = Interlocked.Increment(ref _sectionRequestVersion);
        _requestedSection = null;
        _requestedSectionKey = null;
        // A LoadSectionsAsync running for the same key before the apply call also selects the
        // first entry.
        _selectFirstSectionRequestKey = SectionCacheKey(ProjectUid);
        return version;
    }

    public async Task ApplyFirstSectionRequestAsync(long requestVersion, bool forceReload = true)
    {
        // Applies only when nothing has bumped the version since RequestFirstSection. Bumps come
        // from RequestSection, SetProjectAsync, ClearData or another first-section request.
        if (requestVersion == 0 || requestVersion != Volatile.Read(ref _sectionRequestVersion))
        {
            return;
        }

        if (ProjectUid <= 0 || AvailableSections.Count == 0)
        {
            _selectFirstSectionRequestKey = null;
            return;
        }

        _selectFirstSectionRequestKey = null;
        var first = AvailableSections[0];
        var changedSelection = !ReferenceEquals(SelectedSection, first);
        SelectedSection = first;
        // forceReload only decides whether data is loaded when the selection did not change. The
        // call can still join an in-flight load.
        if (changedSelection || forceReload)
        {
            await LoadDataAsync(forceReload: false);
        }
    }

    public async Task LoadSectionsAsync(bool forceReselect = false)
    {
        // The list and selection are bound to the UI, so the whole method runs again on the
        // dispatcher thread.
        if (!_dispatcher.CheckAccess())
        {
            await _dispatcher.InvokeAsync(() => LoadSectionsAsync(forceReselect));
            return;
        }

        // Each call takes a new generation. A call that finds a newer generation after its awaits
        // discards its results.
        var generation = Interlocked.Increment(ref _sectionsLoadGeneration);
        var loadTiming = SectionListLoadMetric.Start();
        var projectUid = ProjectUid;
        var workspaceScope = WorkspaceScope;
        var mode = NavigationMode;

        bool? knownHasLines = null;
        // Distance mode was forced for another workspace or project. If the project now loaded has
        // lines, its lines are fetched instead. Example: forced for (ws, 7), now loading project 9
        // with lines, so the mode becomes Line.
        if (mode == SectionNavigationMode.Distance &&
            _distanceForcedFor is { } forcedScope &&
            (forcedScope.Workspace != workspaceScope || forcedScope.Project != projectUid))
        {
            knownHasLines = await _dispatcher.RunInBackground(
                () => _getSections.ProjectHasLinesAsync(projectUid));
        }

        var leaveForcedDistance = knownHasLines == true;
        if (leaveForcedDistance)
        {
            mode = SectionNavigationMode.Line;
        }

        // The distance is sent in Distance mode, or once it has been edited; otherwise null is
        // passed.
        double? distance = mode == SectionNavigationMode.Distance || _sectionDistanceEdited
            ? SectionDistanceMeters
            : null;
        var sections = await _dispatcher.RunInBackground(() =>
            _getSections.Execute(projectUid, mode, distance));

        var hasLines = knownHasLines ?? await _dispatcher.RunInBackground(() =>
            _getSections.ProjectHasLinesAsync(projectUid));
        // A newer load or a workspace switch wins; these results and the timing are dropped.
        if (generation != Volatile.Read(ref _sectionsLoadGeneration) ||
            !string.Equals(WorkspaceScope, workspaceScope, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        loadTiming.Log(_logger);

        HasLines = hasLines;

        if (!hasLines)
        {
            // A project without lines is marked as forced to Distance when the user was in Line
            // mode or it was already forced.
            if (NavigationMode == SectionNavigationMode.Line || _distanceForcedFor != null)
            {
                _distanceForcedFor = (workspaceScope, projectUid);
            }
        }

        // The effective mode is Distance without lines, Line when leaving forced distance, and
        // otherwise unchanged. The flag stops this from triggering a second reload.
        SyncNavigationModeToEffective(
            !hasLines ? SectionNavigationMode.Distance
            : leaveForcedDistance ? SectionNavigationMode.Line
            : NavigationMode);

        _logger.LogDebug("Loaded {SectionCount} sections for project {ProjectId} (mode {Mode}, has lines {HasLines})",
            sections.Count, ProjectUid, mode, hasLines);
        AvailableSections.Clear();
        foreach (var section in sections)
        {
            AvailableSections.Add(section);
        }

        // Pending requests apply only to the workspace and project they were made for. They are
        // consumed either way.
        var requestedSection = _requestedSectionKey == SectionCacheKey(ProjectUid)
            ? _requestedSection
            : null;
        _requestedSection = null;
        _requestedSectionKey = null;
        var selectFirstRequested = _selectFirstSectionRequestKey == SectionCacheKey(ProjectUid);
        _selectFirstSectionRequestKey = null;
        var matchedSection = requestedSection != null ? MatchAvailableSection(requestedSection) : null;
        if (requestedSection != null && matchedSection == null)
        {
            _logger.LogDebug(
                "Requested section {Section} is not in the {SectionCount} sections of project {ProjectId}; using the default selection",
                requestedSection.Identifier, AvailableSections.Count, ProjectUid);
        }

        // Selection priority: empty list gives null, then the matched request, then a
        // first-section request. After that, only when a reselect is needed: cross-mode mapping,
        // session memory, persisted line, and finally the first entry. Otherwise the current
        // selection stays.
        var shouldReselect = forceReselect
            || SelectedSection == null
            || !AvailableSections.Contains(SelectedSection);

        if (AvailableSections.Count == 0)
        {
            SelectedSection = null;
        }
        else if (matchedSection != null)
        {
            SelectedSection = matchedSection;
        }
        else if (selectFirstRequested)
        {
            SelectedSection = AvailableSections[0];
        }
        else if (shouldReselect)
        {
            // A navigation-mode switch keeps roughly the same point in the survey: the
            // section at the current spot when going to distance, the line over the
            // current section when going back. Sections are re-created on every load,
            // so "keeping the section" means matching a line number or position.
            var mapped = await MapSectionAcrossModeAsync(mode, generation);
            if (mapped != null)
            {
                SelectedSection = mapped;
            }
            else
            {
                var lastSelected = _lastSectionByProject.GetValueOrDefault(SectionCacheKey(ProjectUid));
                SelectedSection = lastSelected != null
                    ? MatchAvailableSection(lastSelected) ?? AvailableSections[0]
                    : ResolvePersistedLine() ?? AvailableSections[0];
            }
        }

        // Raised even when the selection is unchanged, because its index in the rebuilt list may
        // differ.
        OnPropertyChanged(nameof(HasNextPage));
        OnPropertyChanged(nameof(HasPreviousPage));
        OnPropertyChanged(nameof(PageInfoText));
        LinesChanged?.Invoke(this, EventArgs.Empty);
    }

    // The section that was selected before a mode-switch reload. Consumed by
    // MapSectionAcrossModeAsync.
    private PlotSection? _sectionBeforeModeSwitch;

    /// <summary>
    /// Maps the section that was selected before a navigation-mode switch onto the new
    /// granularity: the section of the same line (line → section) or the line over the
    /// same survey point (section → line). Returns null when there is nothing to map and
    /// the caller falls back to the default selection.
    /// </summary>
    private async Task<PlotSection?> MapSectionAcrossModeAsync(SectionNavigationMode mode, int generation)
    {
        // A one-shot value: consumed whether or not a mapping is found.
        var prev = _sectionBeforeModeSwitch;
        _sectionBeforeModeSwitch = null;

        if (prev == null)
        {
            return null;
        }

        var toDistance = mode == SectionNavigationMode.Distance;
        // The previous selection already has the target granularity, so there is nothing to map.
        if (prev.IsSection == toDistance)
        {
            return null; // No mode switch actually happened (e.g. line → sections fallback).
        }

        var projectUid = ProjectUid;
        try
        {
            // Holding the data lock keeps these queries from overlapping a data load.
            await _dataLoadLock.WaitAsync();
            try
            {
                if (toDistance)
                {
                    var profile = await _dispatcher.RunInBackground(() =>
                        _getSections.GetLineMinProfileCoordinateAsync(projectUid, prev.LineId, prev.LineNumber));
                    // A newer section load has replaced the list this result would be matched
                    // against.
                    if (generation != Volatile.Read(ref _sectionsLoadGeneration) || profile == null)
                    {
                        return null;
                    }

                    // Ranges are half-open. With sections 0–500 and 500–1000, a profile coordinate
                    // of 500 maps to the second section.
                    return AvailableSections.FirstOrDefault(s =>
                        s.IsSection && s.From <= profile.Value && profile.Value < s.To);
                }

                // Going back to lines picks the lowest line number within the previous section's
                // profile range.
                var lineNumber = await _dispatcher.RunInBackground(() =>
                    _getSections.GetLowestLineNumberInProfileRangeAsync(projectUid, prev.From, prev.To));
                if (generation != Volatile.Read(ref _sectionsLoadGeneration) || lineNumber == null)
                {
                    return null;
                }

                return AvailableSections.FirstOrDefault(s => !s.IsSection && s.LineNumber == lineNumber);
            }
            finally
            {
                _dataLoadLock.Release();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including the lock wait, is logged, and the caller falls back to the
            // default selection.
            _logger.LogWarning(ex, "Cross-mode section mapping failed for project {ProjectId}; using the default selection", projectUid);
            return null;
        }
    }

    private (string Workspace, int Project) SectionCacheKey(int projectId) =>
        (WorkspaceScope, projectId);

    private void PersistLastLine(PlotSection section)
    {
        // Only line selections are persisted across sessions; distance sections are not stored.
        if (section.IsSection)
        {
            return;
        }

        _lineMemory.SetLastLine(ProjectUid, section.LineNumber);
    }

    /// <summary>
    /// Finds the section matching the given one among the sections currently available.
    /// A distance section matches by its range; a line section matches by its identity
    /// key — a stored preset's ID, its line ID, or (failing both) its line number.
    /// </summary>
    public PlotSection? MatchAvailableSection(PlotSection section)
    {
        // Distance sections match only on exact From and To. Sections built with a different
        // length never match.
        if (section.IsSection)
        {
            return AvailableSections.FirstOrDefault(s =>
                s.IsSection && s.From.Equals(section.From) && s.To.Equals(section.To));
        }

        // A preset ID is matched only on that ID, with no fallback to the line ID or line number.
        if (section.ConfigLineId is { } configLineId)
        {
            return AvailableSections.FirstOrDefault(s =>
                !s.IsSection && s.ConfigLineId == configLineId);
        }

        if (section.LineId is { } lineId)
        {
            var byLine = AvailableSections.FirstOrDefault(s =>
                !s.IsSection && s.LineId == lineId);
            if (byLine != null)
            {
                return byLine;
            }
        }

        return AvailableSections.FirstOrDefault(s =>
            !s.IsSection && s.LineNumber == section.LineNumber);
    }

    private PlotSection? ResolvePersistedLine()
    {
        // Null when this project has no remembered line. A remembered line absent from the list
        // also gives null.
        var lineNumber = _lineMemory.GetLastLine(ProjectUid);
        if (lineNumber == null)
        {
            return null;
        }

        return AvailableSections.FirstOrDefault(s => !s.IsSection && s.LineNumber == lineNumber.Value);
    }

    public async Task LoadDataAsync(bool forceReload = false)
    {
        if (ProjectUid < 0) return;
        var sec = SelectedSection;
        if (sec == null) return;

        // Concurrent callers for the same project, section and moment share one running task
        // unless forceReload is set.
        var request = (ProjectUid, sec, SelectedMoment);
        Task load;
        lock (_loadGate)
        {
            if (!forceReload && _inFlightLoad != null && !_inFlightLoad.IsCompleted && _inFlightLoadKey is { } inFlightKey && inFlightKey.Equals(request))
            {
                load = _inFlightLoad;
            }
            else
            {
                _inFlightLoadKey = request;
                // Started under the lock, so a second caller can never start a duplicate for the
                // same key.
                _inFlightLoad = LoadDataCoreAsync();
                load = _inFlightLoad;
            }
        }
        await load;
    }

    private Task? _inFlightLoad;
    private (int Project, PlotSection Section, MomentType Moment)? _inFlightLoadKey;
    private int _dataLoadGeneration;

    private async Task LoadDataCoreAsync()
    {
        if (ProjectUid < 0) return;
        var selectedSection = SelectedSection;
        if (selectedSection == null)
        {
            return;
        }

        _logger.LogDebug("Loading data for section {Section} of project {ProjectId}", selectedSection.Identifier, ProjectUid);
        var loadTiming = SectionLoadMetric.Start();
        // Every call takes a new generation, and only the newest may publish.
        var loadGeneration = Interlocked.Increment(ref _dataLoadGeneration);
        var sec = selectedSection;
        var projectUid = ProjectUid;
        var workspaceScope = WorkspaceScope;
        var generation = _activeProject.CurrentGeneration;
        // While this waits for the lock, a newer call can raise the generation; the check below
        // then stops this load early.
        await _dataLoadLock.WaitAsync();
        try
        {
            // A newer load for another selection has superseded this one before it got
            // into flight; loading and publishing would only be replaced again by the
            // newer request.
            if (loadGeneration != Volatile.Read(ref _dataLoadGeneration) ||
                !string.Equals(WorkspaceScope, workspaceScope, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            (IEnumerable<Gate> StationLow, IEnumerable<Gate> StationHigh, IReadOnlyList<Gate>? RawLow, IReadOnlyList<Gate>? RawHigh) data;
            try
            {
                data = await _dispatcher.RunInBackground(async () =>
                {
                    var stationGates = (await _showStation.Execute(projectUid, sec, MomentFilter.Both)).ToList(); // Need to load all, high moments might be empty
                    IEnumerable<Gate> stationLow = SelectMoment(stationGates, MomentType.Low);
                    IEnumerable<Gate> stationHigh = SelectMoment(stationGates, MomentType.High);

                    IReadOnlyList<Gate>? rawLow = null;
                    IReadOnlyList<Gate>? rawHigh = null;
                    // Reads the raw flag when the background work runs. When raw data is off, both
                    // raw lists end up empty.
                    if (_showRaw != null && IsRawDataEnabled)
                    {
                        var rawGates = await _showRaw.Execute(projectUid, sec, MomentFilter.Both);
                        rawLow = SelectMoment(rawGates, MomentType.Low);
                        rawHigh = SelectMoment(rawGates, MomentType.High);
                    }
                    return (stationLow, stationHigh, rawLow, rawHigh);
                });
            }
            catch (Exception ex)
            {
                // On failure the previously published gates stay on screen and no timing is
                // logged.
                _logger.LogWarning(ex, "Failed to load data for section {Section} of project {ProjectId}; keeping the last plotted data",
                    sec.Identifier, projectUid);
                return;
            }

            // A superseded or invalidated load must not publish. Otherwise an older section can finish
            // after a newer load and show stale station/raw gates beside the correct section, direction,
            // and distance labels.
            if (loadGeneration != Volatile.Read(ref _dataLoadGeneration) ||
                _activeProject.CurrentGeneration != generation ||
                !string.Equals(WorkspaceScope, workspaceScope, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var (stationLow, stationHigh, rawLow, rawHigh) = data;
            // Properties and events are updated on the dispatcher thread.
            await _dispatcher.PostAsync(() =>
            {
                StationGatesLow = (stationLow ?? Array.Empty<Gate>()).ToList();
                StationGatesHigh = (stationHigh ?? Array.Empty<Gate>()).ToList();
                OnPropertyChanged(nameof(StationGatesLow));
                OnPropertyChanged(nameof(StationGatesHigh));

                if (rawLow != null)
                {
                    RawGatesLow = rawLow;
                    // A missing high list becomes an empty list, so both raw lists are non-null.
                    RawGatesHigh = rawHigh ?? new List<Gate>();
                }
                else
                {
                    RawGatesLow = RawGatesHigh = Array.Empty<Gate>();
                }
                OnPropertyChanged(nameof(RawGatesLow));
                OnPropertyChanged(nameof(RawGatesHigh));

                // Repoints the current-moment lists to match SelectedMoment, as the SelectedMoment
                // setter does.
                StationGates = SelectedMoment == MomentType.Low ? StationGatesLow : StationGatesHigh;
                RawGates = SelectedMoment == MomentType.Low ? RawGatesLow : RawGatesHigh;
                OnPropertyChanged(nameof(StationGates));
                OnPropertyChanged(nameof(RawGates));

                DataChanged?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            });

            loadTiming.Log(_logger);
        }
        finally
        {
            _dataLoadLock.Release();
        }
    }

    private static List<Gate> SelectMoment(IEnumerable<Gate> gates, MomentType moment)
    {
        // Example: gate 3 with points [Low, High, Low] becomes gate 3 with two points in the low
        // result and one in the high result. A gate with no points of the moment is dropped, so
        // the lists can differ in count and gate numbers.
        return gates
            .Select(gate => new Gate(
                gate.DataPoints.Where(point => point.Moment == moment).ToList(),
                gate.GateNumber))
            .Where(gate => gate.DataPoints.Count != 0)
            .ToList();
    }

    public void ResetDataAsync()
    {
        // Keeps the project and the section list; only the selection and gates are cleared.
        SelectedSection = null;
        ClearGates();
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ClearGates()
    {
        // Both the current-moment lists and their Low and High sources are emptied, and all six
        // are notified.
        StationGates = RawGates = Array.Empty<Gate>();
        StationGatesLow = StationGatesHigh = RawGatesLow = RawGatesHigh = Array.Empty<Gate>();
        OnPropertyChanged(nameof(StationGatesLow));
        OnPropertyChanged(nameof(StationGatesHigh));
        OnPropertyChanged(nameof(RawGatesLow));
        OnPropertyChanged(nameof(RawGatesHigh));
        OnPropertyChanged(nameof(StationGates));
        OnPropertyChanged(nameof(RawGates));
    }

    public bool CanNextLine()
    {
        if (SelectedSection == null) return false;

        if (AvailableSections.Count <= 1) return false;

        var sectionIndex = AvailableSections.IndexOf(SelectedSection);
        // A selection missing from the list (index -1) has no next entry.
        return sectionIndex >= 0 && sectionIndex < AvailableSections.Count - 1;
    }
    public bool CanPrevLine()
    {
        if (SelectedSection == null) return false;

        if (AvailableSections.Count <= 1) return false;

        var sectionIndex = AvailableSections.IndexOf(SelectedSection);
        return sectionIndex > 0;
    }

    public void NextLine()
    {
        if (!CanNextLine()) return;

        var sectionIndex = AvailableSections.IndexOf(SelectedSection!);
        // Setting the selection starts the data load through the SelectedSection setter.
        SelectedSection = AvailableSections[sectionIndex + 1];
    }

    public void PrevLine()
    {
        if (!CanPrevLine()) return;

        var sectionIndex = AvailableSections.IndexOf(SelectedSection!);
        SelectedSection = AvailableSections[sectionIndex - 1];
    }

    public void ClearData(bool preserveProjectSelection = false)
    {
        if (!preserveProjectSelection)
        {
            // With preserveProjectSelection, ProjectUid stays set, so RefreshSectionsAsync and
            // LoadSectionsAsync still target the same project.
            ProjectUid = -1;
        }
        _sectionBeforeModeSwitch = null;
        _requestedSection = null;
        _requestedSectionKey = null;
        _selectFirstSectionRequestKey = null;
        // Voids any first-section request handed out before the clear.
        Interlocked.Increment(ref _sectionRequestVersion);

        SelectedSection = null;
        AvailableSections.Clear();
        ClearGates();
        OnPropertyChanged(nameof(HasNextPage));
        OnPropertyChanged(nameof(HasPreviousPage));
        OnPropertyChanged(nameof(PageInfoText));
        LinesChanged?.Invoke(this, EventArgs.Empty);
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Bumped by every LoadSectionsAsync call.
    /// </summary>
    private int _sectionsLoadGeneration;
    /// <summary>
    /// The pending RequestSection target and the workspace and project it was made for.
    /// </summary>
    private PlotSection? _requestedSection;
    private (string Workspace, int Project)? _requestedSectionKey;
    /// <summary>
    /// Bumped by every section request, project change and clear. ApplyFirstSectionRequestAsync
    /// compares against it.
    /// </summary>
    private long _sectionRequestVersion;
    private (string Workspace, int Project)? _selectFirstSectionRequestKey;
}
