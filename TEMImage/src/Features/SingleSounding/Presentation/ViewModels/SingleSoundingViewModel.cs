using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using OxyPlot;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using TEMImage.Features.SingleSounding.Domain.Entities;
using TEMImage.Features.SingleSounding.Domain.Interfaces;
using TEMImage.Features.SingleSounding.Domain.UseCases.Interfaces;
using TEMImage.Features.SingleSounding.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Events.SingleSounding;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Plot;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.SingleSounding.Presentation.ViewModels;

/// <summary>
/// ViewModel of the standalone single-sounding inspection window: pick a line, inspect a
/// station's decay(s), its 1D model and its GPS position
/// </summary>
public partial class SingleSoundingViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, System.IDisposable, IUpdateWithInfo
{
    /// <summary>
    /// Sentinel id of the in-memory <see cref="Domain.Entities.InversionRunItem"/> meaning "no
    /// inversion": the plot shows plain sounding decays with no model.
    /// </summary>
    private const long NoneInversionId = long.MinValue;

    /// <summary>
    /// Bounds passed to the axis dialog as the range a user may enter, converted to the display
    /// unit for conductivity.
    /// </summary>
    private const double ResistivityAxisAllowedMin = 0.0001;
    private const double ResistivityAxisAllowedMax = 1e9;
    private const double DepthAxisAllowedMin = 0.0;
    private const double DepthAxisAllowedMax = 1e6;

    private readonly System.Collections.Generic.List<int> _allLines = [];
    private readonly ISingleSoundingRepository _repository;
    private readonly IUpdateStationPositionUseCase _updateStationPosition;
    private readonly IUtmToLatLongUseCase _utmToLatLong;
    private readonly ISectionService _sectionService;
    private readonly IEventSystem _events;
    private readonly TEMImage.Shared.Services.Interfaces.IMessageDialog _dialogs;
    private readonly TEMImage.Shared.Services.Interfaces.IDialogService _dialogService;
    private readonly ISettingReader<SingleSoundingShortcutSettings> _shortcutSettings;
    private readonly ISettingReader<ModelUnitSettings> _modelUnitSettings;
    private readonly System.IDisposable _modelUnitSubscription;
    /// <summary>
    /// Compared by reference in EffectiveInversion, so this one instance must be the entry added to
    /// Inversions.
    /// </summary>
    private readonly InversionRunItem _noneInversion = new(NoneInversionId, TEMImage.Lang.Resources.SingleSoundingView_InversionNone);
    private readonly Microsoft.Extensions.Logging.ILogger<SingleSoundingViewModel> _log;
    /// <summary>
    /// The pre-edit values per station, in latitude/longitude, used by Reset and Undo All to
    /// restore a station.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<(int LineNumber, int StationNumber, long? FileId), (double Latitude, double Longitude, double Elevation)> _originalGps = [];
    private readonly System.Collections.Generic.HashSet<(int LineNumber, int StationNumber, long? FileId)> _editedStations = [];
    private int? _pendingInitialLine;
    private long? _pendingInitialInversionRunId;
    private int? _pendingInitialStation;
    private int _stationLoadVersion;
    private (double UtmX, double UtmY)? _stationUtm;
    private Model1d? _currentModel;
    /// <summary>
    /// Non-null only while LockAxisLimits is on and a model has been fitted.
    /// </summary>
    private Resistivity1DAxisLimits? _lockedLimits;
    private double? _customResistivityMin;
    private double? _customResistivityMax;
    private double? _customDepthMin;
    private double? _customDepthMax;

    /// <summary>
    /// Guards the line→station cascade while an inversion change repopulates
    /// <see cref="Lines"/> and repoints <see cref="SelectedLine"/> programmatically,
    /// so the nested value change doesn't run the cascade a second time
    /// </summary>
    private bool _suppressLineCascade;

    /// <summary>
    /// Guards the <see cref="SelectedInversion"/> change handler while <see cref="LoadProjectDataAsync"/>
    /// assigns the initial inversion, so its cascade isn't run on top of the
    /// project load's own line/interval load
    /// </summary>
    private bool _suppressInversionCascade;

    [ObservableProperty]
    private string _windowTitle = string.Empty;

    [ObservableProperty]
    private int _projectId;

    [ObservableProperty]
    private int? _selectedLine;

    [ObservableProperty]
    private bool _hasNoLines;

    /// <summary>True when the project has no line data at all and is inspected by distance interval instead</summary>
    [ObservableProperty]
    private bool _intervalMode;

    /// <summary>
    /// The distance section whose stations are listed, in <see cref="IntervalMode"/>
    /// (a line-mode view instead scopes by <see cref="SelectedLine"/>). Steppable via the
    /// section navigation commands.
    /// </summary>
    [ObservableProperty]
    private TEMImage.Shared.Types.PlotSection? _selectedInterval;

    /// <summary>
    /// True when the project holds more than one towed file (<see cref="IntervalMode"/>
    /// only).
    /// </summary>
    [ObservableProperty]
    private bool _towedMultiFileWarning;

    public System.Collections.ObjectModel.ObservableCollection<int> Lines { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<TEMImage.Shared.Types.PlotSection> Intervals { get; } = new();

    /// <summary>
    /// Inversion runs selectable in the Inversions dropdown: the
    /// project's imported runs plus <see cref="NoneInversionId"/>'s <see cref="_noneInversion"/>
    /// meaning no inversion
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<InversionRunItem> Inversions { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelHintText))]
    private InversionRunItem? _selectedInversion;

    public System.Collections.ObjectModel.ObservableCollection<string> SelectedModels { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetStationCommand))]
    private StationItem? _selectedStation;

    public System.Collections.ObjectModel.ObservableCollection<StationItem> Stations { get; } = new();

    /// <summary>
    /// Name of the raw data file the selected station's readings came from, shown
    /// read-only in the station header.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStationFileName))]
    private string? _stationFileName;

    [ObservableProperty]
    private string? _latitude;

    [ObservableProperty]
    private string? _longitude;

    [ObservableProperty]
    private string? _elevation;

    [ObservableProperty]
    private OxyPlot.PlotModel? _model1dPlot;

    /// <summary>
    /// True while the Model 1D panel shows a model. Raises <see cref="ShowModelHint"/> so the
    /// in-plot empty hint tracks it without the view recomputing model presence itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowModelHint))]
    private bool _hasModel;

    public TEMImage.Shared.UI.Abstractions.ISoundingDecayPlotLoader DecayPlot { get; }

    /// <summary>The fixed in-window key bindings (step stations / lines), from settings</summary>
    public SingleSoundingShortcutSettings KeyboardShortcuts => _shortcutSettings.Value;

    /// <summary>
    /// The inversion the resistivity model follows: the dropdown pick, or <see langword="null"/> for the "None" sentinel
    /// (plain decays, no model)
    /// </summary>
    private InversionRunItem? EffectiveInversion => ReferenceEquals(SelectedInversion, _noneInversion) ? null : SelectedInversion;

    /// <summary>
    /// True once a raw data file name has resolved, drives the header field's visibility.
    /// </summary>
    public bool HasStationFileName => !System.String.IsNullOrWhiteSpace(StationFileName);

    /// <summary>
    /// Header of the model panel, naming a conductivity or a resistivity model per the
    /// display unit
    /// </summary>
    public string ModelHeaderText =>
        DisplayUnit == ModelUnit.Conductivity
            ? TEMImage.Lang.Resources.SingleSoundingView_ConductivityModel
            : TEMImage.Lang.Resources.SingleSoundingView_ResistivityModel;

    /// <summary>
    /// True while the Model 1D panel shows the no-model hint
    /// </summary>
    public bool ShowModelHint => !HasModel;

    private ModelUnit DisplayUnit => _modelUnitSettings.CurrentModelUnit();

    /// <summary>
    /// Text of the in-plot empty hint: the no-model one while an inversion is chosen, otherwise the
    /// inversion prompt (which also covers no-selection). Recomputed whenever
    /// the inversion changes via <see cref="SelectedInversion"/>'s notifying setter.
    /// </summary>
    public string ModelHintText =>
        EffectiveInversion is not null
            ? TEMImage.Lang.Resources.SingleSoundingView_NoModelForStation
            : TEMImage.Lang.Resources.SingleSoundingView_ModelHint;

    /// <summary>
    /// True while the model axes stay fixed as stations are stepped, rather than
    /// re-fitting each time
    /// </summary>
    [ObservableProperty]
    private bool _lockAxisLimits;

    public SingleSoundingViewModel(
        ISingleSoundingRepository repository,
        IUpdateStationPositionUseCase updateStationPosition,
        IUtmToLatLongUseCase utmToLatLong,
        ISectionService sectionService,
        IEventSystem events,
        TEMImage.Shared.Services.Interfaces.IMessageDialog dialogs,
        ISettingReader<SingleSoundingShortcutSettings> shortcutSettings,
        ISettingReader<ModelUnitSettings> modelUnitSettings,
        ISoundingDecayPlotLoader decayPlot,
        TEMImage.Shared.Services.Interfaces.IDialogService dialogService,
        ILogger<SingleSoundingViewModel> log)
    {
        _repository = repository;
        _updateStationPosition = updateStationPosition;
        _utmToLatLong = utmToLatLong;
        _sectionService = sectionService;
        _events = events;
        _dialogs = dialogs;
        _shortcutSettings = shortcutSettings;
        _modelUnitSettings = modelUnitSettings;
        DecayPlot = decayPlot;
        _dialogService = dialogService;
        _log = log;

        // A project elevation overwrite re-computes every station GPS in the database: re-fetch
        // the loaded station's row so it reflects the new elevation, instead of showing the
        // pre-overwrite value until the station is navigated away and back
        _events.Subscribe<TEMImage.Shared.Events.Events.DigitalElevationModel.ProjectElevationChangedEvent>(this, OnProjectElevationChanged);

        // A model unit change re-renders the plotted model in the new unit
        _modelUnitSubscription = _modelUnitSettings.SubscribeModelUnitChanged(_ => OnModelUnitChanged());
    }

    /// <summary>
    /// Sets up the window for the project and starts loading its name, lines and inversion
    /// runs; a project with no line data at all is inspected by distance intervals instead
    /// of lines.
    /// </summary>
    public void Initialize(int projectId, int? initialLineNumber = null, long? initialInversionRunId = null, int? initialStationNumber = null)
    {
        ProjectId = projectId;
        WindowTitle = string.Format(TEMImage.Lang.Resources.SingleSoundingView_WindowTitleFormat, projectId);
        // Both decay sets are shown on every initialisation, overriding any earlier toggle.
        DecayPlot.ShowLow = true;
        DecayPlot.ShowHigh = true;
        _pendingInitialLine = initialLineNumber;
        _pendingInitialInversionRunId = initialInversionRunId;
        _pendingInitialStation = initialStationNumber;

        // Fire-and-forget: LoadProjectDataAsync catches and logs its own failures.
        _ = LoadProjectDataAsync();
    }

    public void UpdateInfo(object info)
    {
        if (info is SingleSoundingDialogRequest request)
        {
            Initialize(request.ProjectId, request.InitialLineNumber, request.InitialInversionRunId, request.InitialStationNumber);
        }
    }

    private async System.Threading.Tasks.Task LoadProjectDataAsync()
    {
        try
        {
            var projectName = await _repository.GetProjectNameAsync(ProjectId);
            if (!System.String.IsNullOrWhiteSpace(projectName))
            {
                WindowTitle = string.Format(TEMImage.Lang.Resources.SingleSoundingView_WindowTitleFormat, projectName);
            }

            var lines = await _repository.GetLineNumbersAsync(ProjectId);
            var inversions = await _repository.GetInversionRunsAsync(ProjectId);
            _allLines.Clear();
            _allLines.AddRange(lines);
            HasNoLines = _allLines.Count == 0;
            // A project with no lines is always inspected by interval; there is no toggle between
            // the two modes.
            IntervalMode = HasNoLines;

            Inversions.Clear();

            // "None" is always listed first, meaning no inversion model is shown: plain
            // decays, no model.
            Inversions.Add(_noneInversion);
            foreach (var inversion in inversions)
            {
                Inversions.Add(inversion);
            }

            // An unknown or absent requested run id yields null here, so the inversion dropdown
            // starts with no selection rather than on the None entry.
            InversionRunItem? pendingInversion = _pendingInitialInversionRunId is { } id
                ? Inversions.FirstOrDefault(i => i.InversionRunId == id)
                : null;
            // Cleared once consumed so a later re-initialisation without an id doesn't pick up a
            // stale request.
            _pendingInitialInversionRunId = null;

            if (IntervalMode)
            {
                // The flag is set only around this assignment, so the inversion handler skips its
                // own cascade here; the LoadIntervalsAsync call below loads sections and stations
                // once.
                _suppressInversionCascade = true;
                SelectedInversion = pendingInversion;
                _suppressInversionCascade = false;
                var towedFileCount = await _repository.GetTowedFileCountAsync(ProjectId);
                TowedMultiFileWarning = towedFileCount > 1;
                await LoadIntervalsAsync(pendingInversion);
            }
            else
            {
                // Scope the Lines dropdown to the initial inversion before a line is picked
                await ApplyLineScopeAsync(pendingInversion);

                _suppressInversionCascade = true;
                SelectedInversion = pendingInversion;
                _suppressInversionCascade = false;

                // A requested line that the inversion scope filtered out of Lines falls back to
                // the first listed line, or to null when Lines is empty, which leaves the station
                // list empty.
                var initialNumber = _pendingInitialLine is int wanted && Lines.Contains(wanted)
                    ? wanted
                    : (Lines.Count > 0 ? Lines[0] : (int?)null);
                _pendingInitialLine = null;

                // SelectedLine's change handler runs the line→station cascade itself, so this
                // single assignment covers the station list and plot load
                SelectedLine = initialNumber;
            }
        }
        catch (System.Exception ex)
        {
            _log.LogWarning(ex, "Failed to load project data for project {ProjectId}", ProjectId);
        }
    }

    [RelayCommand(CanExecute = nameof(CanPreviousLine))]
    private void PreviousLine() => StepLine(-1);

    [RelayCommand(CanExecute = nameof(CanNextLine))]
    private void NextLine() => StepLine(1);

    private bool CanPreviousLine
    {
        get
        {
            if (SelectedLine is not int value)
            {
                return false;
            }

            var index = Lines.IndexOf(value);
            return index > 0;
        }
    }

    /// <summary>Bindable mirror of <see cref="CanPreviousLine"/> for VM-first button tooltips</summary>
    public bool HasPreviousLine => CanPreviousLine;

    private bool CanNextLine
    {
        get
        {
            if (SelectedLine is not int value)
            {
                return false;
            }

            var index = Lines.IndexOf(value);
            return index >= 0 && index < Lines.Count - 1;
        }
    }

    /// <summary>Bindable mirror of <see cref="CanNextLine"/> for VM-first button tooltips</summary>
    public bool HasNextLine => CanNextLine;

    private void NotifyLineNavCanExecuteChanged()
    {
        PreviousLineCommand.NotifyCanExecuteChanged();
        NextLineCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasPreviousLine));
        OnPropertyChanged(nameof(HasNextLine));
    }

    /// <summary>
    /// Steps the distance interval in interval mode, like <see cref="PreviousLine"/> and
    /// <see cref="NextLine"/> step the line in line mode
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPreviousSection))]
    private void PreviousSection() => StepInterval(-1);

    [RelayCommand(CanExecute = nameof(CanNextSection))]
    private void NextSection() => StepInterval(1);

    private bool CanPreviousSection
    {
        get
        {
            if (SelectedInterval is not { } value)
            {
                return false;
            }

            var index = Intervals.IndexOf(value);
            return index > 0;
        }
    }

    /// <summary>Bindable mirror of <see cref="CanPreviousSection"/> for VM-first button tooltips</summary>
    public bool HasPreviousSection => CanPreviousSection;

    private bool CanNextSection
    {
        get
        {
            if (SelectedInterval is not { } value)
            {
                return false;
            }

            var index = Intervals.IndexOf(value);
            return index >= 0 && index < Intervals.Count - 1;
        }
    }

    /// <summary>Bindable mirror of <see cref="CanNextSection"/> for VM-first button tooltips</summary>
    public bool HasNextSection => CanNextSection;

    private void NotifySectionNavCanExecuteChanged()
    {
        PreviousSectionCommand.NotifyCanExecuteChanged();
        NextSectionCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasPreviousSection));
        OnPropertyChanged(nameof(HasNextSection));
    }

    /// <summary>Bindable mirror of the station navigation enabled state (VM-first tooltips)</summary>
    public bool HasPreviousStation
    {
        get
        {
            if (SelectedStation is not { } value)
            {
                return false;
            }

            var index = Stations.IndexOf(value);
            return index > 0;
        }
    }

    /// <summary>Bindable mirror of the station navigation enabled state (VM-first tooltips)</summary>
    public bool HasNextStation
    {
        get
        {
            if (SelectedStation is not { } value)
            {
                return false;
            }

            var index = Stations.IndexOf(value);
            return index >= 0 && index < Stations.Count - 1;
        }
    }

    private void NotifyStationNavStateChanged()
    {
        OnPropertyChanged(nameof(HasPreviousStation));
        OnPropertyChanged(nameof(HasNextStation));
    }

    [RelayCommand]
    private void PreviousStation() => StepStation(-1);

    [RelayCommand]
    private void NextStation() => StepStation(1);

    [RelayCommand]
    private void PreviousInversion() => StepInversion(-1);

    [RelayCommand]
    private void NextInversion() => StepInversion(1);

    /// <summary>
    /// Selects the line at the current position plus <paramref name="delta"/> in <see cref="Lines"/>,
    /// clamped to the valid range.
    /// </summary>
    private void StepLine(int delta)
    {
        if (Lines.Count == 0)
        {
            return;
        }

        // With no current selection, stepping forward starts at the first entry and stepping back
        // at the last.
        var current = SelectedLine is int value ? Lines.IndexOf(value) : -1;
        var target = current < 0
            ? (delta > 0 ? 0 : Lines.Count - 1)
            : System.Math.Clamp(current + delta, 0, Lines.Count - 1);
        SelectedLine = Lines[target];
    }

    /// <summary>
    /// Selects the interval at the current position plus <paramref name="delta"/> in
    /// <see cref="Intervals"/>, clamped to the valid range, like <see cref="StepLine"/>
    /// for line mode.
    /// </summary>
    private void StepInterval(int delta)
    {
        if (Intervals.Count == 0)
        {
            return;
        }

        var current = SelectedInterval is { } value ? Intervals.IndexOf(value) : -1;
        var target = current < 0
            ? (delta > 0 ? 0 : Intervals.Count - 1)
            : System.Math.Clamp(current + delta, 0, Intervals.Count - 1);
        SelectedInterval = Intervals[target];
    }

    private void StepInversion(int delta)
    {
        if (Inversions.Count == 0)
        {
            return;
        }

        // Inversion stepping has no CanExecute guard, so it clamps at the ends rather than being
        // disabled there.
        var current = SelectedInversion is { } value ? Inversions.IndexOf(value) : -1;
        var target = current < 0
            ? (delta > 0 ? 0 : Inversions.Count - 1)
            : System.Math.Clamp(current + delta, 0, Inversions.Count - 1);
        SelectedInversion = Inversions[target];
    }

    /// <summary>Selects the station at the current position plus <paramref name="delta"/> with the same clamped behaviour.</summary>
    private void StepStation(int delta)
    {
        if (Stations.Count == 0)
        {
            return;
        }

        var current = SelectedStation is { } value ? Stations.IndexOf(value) : -1;
        var target = current < 0
            ? (delta > 0 ? 0 : Stations.Count - 1)
            : System.Math.Clamp(current + delta, 0, Stations.Count - 1);
        SelectedStation = Stations[target];
    }

    private async System.Threading.Tasks.Task OnInversionChangedAsync(InversionRunItem? inversion)
    {
        // The None sentinel is normalised to null so the interval and line scoping below treat it
        // as no inversion.
        inversion = ReferenceEquals(inversion, _noneInversion) ? null : inversion;

        // Interval mode has no lines to re-validate and no inversion-restricted station list
        // (stations come from the section itself), a new inversion only changes
        // which model (if any) is fetched.
        if (IntervalMode)
        {
            await LoadModelAsync();
            return;
        }

        // A newly-selected inversion may not cover the line the user was already on, this
        // repopulates Lines and repoints SelectedLine first (the nested change's cascade
        // below is suppressed via _suppressLineCascade, so it doesnt run a second time), so
        // the subsequent load always uses the final line
        var keepLine = SelectedLine;
        _suppressLineCascade = true;
        await ApplyLineScopeAsync(inversion);
        // Keeps the user's line when the newly scoped list still holds it; otherwise the first
        // line, or null when the inversion covers no line at all.
        SelectedLine = keepLine is int value && Lines.Contains(value)
            ? value
            : (Lines.Count > 0 ? Lines[0] : null);
        // Reset before the loads below so that later user line changes run their own cascade
        // again.
        _suppressLineCascade = false;

        // Runs explicitly because the line change above was suppressed; this is the single station
        // reload for the inversion change.
        await LoadStationsAsync(SelectedLine);
        await LoadModelAsync();
    }

    /// <summary>
    /// Fills <see cref="Lines"/> with the project's lines; with an inversion, only the lines it
    /// holds models for.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyLineScopeAsync(InversionRunItem? inversion)
    {
        System.Collections.Generic.IEnumerable<int> scoped = _allLines;
        if (inversion is not null && !ReferenceEquals(inversion, _noneInversion))
        {
            var modelLines = await _repository.GetModelLinesForInversionAsync(ProjectId, inversion.InversionRunId);
            scoped = _allLines.Where(modelLines.Contains).ToList();
        }

        Lines.Clear();
        foreach (var line in scoped)
            Lines.Add(line);
    }

    /// <summary>
    /// Drops every custom model axis bound, returning the model plot to its calculated limits
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCustomModelBounds))]
    private void ResetModelAxesToCalculated()
    {
        _customResistivityMin = null;
        _customResistivityMax = null;
        _customDepthMin = null;
        _customDepthMax = null;

        NotifyModelBoundsChanged();
        RenderModel();
    }

    private async System.Threading.Tasks.Task LoadStationsAsync(int? lineNumber)
    {
        var version = ++_stationLoadVersion;
        // Clearing the selection first raises the station handler with null, which clears GPS, map
        // pin, decays and model before the new list arrives.
        SelectedStation = null;
        Stations.Clear();
        NotifyStationNavStateChanged();

        if (lineNumber is not int line)
        {
            return;
        }

        try
        {
            var stations = await _repository.GetStationsAsync(ProjectId, line);
            var inversion = EffectiveInversion;
            if (inversion is not null)
            {
                // Only the stations the inversion modelled on this line are listed
                var modelled = (await _repository.GetModelStationNumbersAsync(inversion.InversionRunId, line))
                    .ToHashSet();
                stations = stations.Where(s => modelled.Contains(s.StationNumber)).ToList();
            }

            // A newer line load started meanwhile and owns the station list
            if (version != _stationLoadVersion)
            {
                return;
            }

            foreach (var station in stations)
            {
                Stations.Add(station);
            }

            // The pending station is consumed by the first station load only; later line changes
            // select the first station instead.
            var wanted = _pendingInitialStation;
            _pendingInitialStation = null;
            // Falls back to the first station when the requested number isn't on this line or was
            // filtered out by the inversion; an empty list leaves no selection.
            SelectedStation = (wanted is int number ? Stations.FirstOrDefault(s => s.StationNumber == number) : null)
                ?? (Stations.Count > 0 ? Stations[0] : null);
        }
        catch (System.Exception ex)
        {
            _log.LogWarning(ex, "Failed to load stations for project {ProjectId}, line {LineNumber}", ProjectId, line);
        }
    }

    /// <summary>
    /// Loads the project's distance sections the window can step through and selects the
    /// first section of <paramref name="pendingInversion"/> when there is one, else the
    /// first section.
    /// </summary>
    private async System.Threading.Tasks.Task LoadIntervalsAsync(InversionRunItem? pendingInversion)
    {
        Intervals.Clear();
        SelectedInterval = null;

        try
        {
            // Every project section is listed up front, so stepping needs no further queries.
            var sections = await _sectionService.GetProjectSectionsAsync(ProjectId, SectionNavigationMode.Line, null, true, false);
            foreach (var section in sections)
            {
                Intervals.Add(section);
            }

            TEMImage.Shared.Types.PlotSection? start = null;
            if (pendingInversion is not null)
            {
                var first = await _sectionService.GetFirstInversionSectionAsync(ProjectId, pendingInversion.InversionRunId, sections);
                if (first is not null)
                {
                    // The matching entry is taken from Intervals itself so the selection refers to
                    // an element of the bound collection; a first section not in the list leaves
                    // start null.
                    start = Intervals.FirstOrDefault(i => i == first);
                }
            }

            SelectedInterval = start ?? (Intervals.Count > 0 ? Intervals[0] : null);
        }
        catch (System.Exception ex)
        {
            _log.LogWarning(ex, "Failed to load distance sections for project {ProjectId}", ProjectId);
        }
    }

    /// <summary>
    /// Reloads the station list for the given interval (interval mode only), keeping the
    /// pending initial station selected when it lies in the interval.
    /// </summary>
    private async System.Threading.Tasks.Task LoadStationsForIntervalAsync(TEMImage.Shared.Types.PlotSection? interval)
    {
        var version = ++_stationLoadVersion;
        SelectedStation = null;
        Stations.Clear();
        NotifyStationNavStateChanged();

        // Only a real section has a From/To range to query; any other entry leaves the station
        // list empty.
        if (interval is null || !interval.IsSection)
        {
            return;
        }

        try
        {
            var stations = await _repository.GetStationsInSectionAsync(ProjectId, interval.From, interval.To);
            // A newer station load started meanwhile and owns the station list
            if (version != _stationLoadVersion)
            {
                return;
            }

            foreach (var station in stations)
            {
                Stations.Add(station);
            }

            var wanted = _pendingInitialStation;
            _pendingInitialStation = null;
            SelectedStation = (wanted is int number ? Stations.FirstOrDefault(s => s.StationNumber == number) : null)
                ?? (Stations.Count > 0 ? Stations[0] : null);
        }
        catch (System.Exception ex)
        {
            _log.LogWarning(ex, "Failed to load stations for project {ProjectId}, section {From}-{To}", ProjectId, interval.From, interval.To);
        }
    }

    private async System.Threading.Tasks.Task OnStationSelectedAsync(StationItem? station)
    {
        if (station is null)
        {
            ClearGpsFields();
            ClearMapHighlight();
            DecayPlot.Clear();
            ClearModel();
            StationFileName = null;
            return;
        }

        await LoadStationGpsAsync(station);
        await LoadStationFileNameAsync(station);

        try
        {
            await DecayPlot.ShowStationsAsync(ProjectId, station.StationIds);
        }
        catch (System.Exception ex)
        {
            _log.LogWarning(ex, "Failed to plot sounding for station {StationNumber} of project {ProjectId}", station.StationNumber, ProjectId);
        }

        await LoadModelAsync();
    }

    /// <summary>
    /// Resolves the raw data file the station's readings came from via
    /// <see cref="ISingleSoundingRepository.GetStationFileNameAsync"/>, shown read-only in
    /// the station header. Falls back to nothing (empty text) on any failure, same
    /// convention as the rest of this ViewModels data loads.
    /// </summary>
    private async System.Threading.Tasks.Task LoadStationFileNameAsync(StationItem station)
    {
        // A station with no reading ids has no row to resolve a file name from.
        if (station.StationIds.Count == 0)
        {
            StationFileName = null;
            return;
        }

        try
        {
            // Only the first reading id is used; the file name shown assumes all of a station's
            // readings share one file.
            var name = await _repository.GetStationFileNameAsync(station.StationIds[0]);
            StationFileName = name;
        }
        catch (System.Exception ex)
        {
            _log.LogWarning(ex, "Failed to resolve the source file for station {StationNumber} of project {ProjectId}", station.StationNumber, ProjectId);
            StationFileName = null;
        }
    }

    /// <summary>
    /// Loads the selected station's 1D model of the effective inversion, or clears the model
    /// panel when there is none.
    /// </summary>
    private async System.Threading.Tasks.Task LoadModelAsync()
    {
        var station = SelectedStation;
        var inversion = EffectiveInversion;

        if (station is null || inversion is null)
        {
            ClearModel();
            return;
        }

        // Interval mode has no line: the model is addressed by the station's file id with
        // line number -1 instead of SelectedLine
        int lineNumberForModel;
        long? fileIdForModel;
        if (IntervalMode)
        {
            // -1 matches the line part of the interval-mode key in CurrentStationKey, so models
            // and GPS edits are addressed the same way there.
            lineNumberForModel = -1;
            fileIdForModel = station.FileId;
        }
        else
        {
            // In line mode a station with no selected line cannot address a model, so the panel is
            // cleared.
            if (SelectedLine is not int line)
            {
                ClearModel();
                return;
            }

            lineNumberForModel = line;
            fileIdForModel = null;
        }

        try
        {
            var model = await _repository.GetStationModelAsync(inversion.InversionRunId, lineNumberForModel, station.StationNumber, fileIdForModel);
            if (model is null)
            {
                ClearModel();
                return;
            }

            // Kept so axis dialogs, unit changes and lock toggles can re-render without another
            // database read.
            _currentModel = model;
            RenderModel();
        }
        catch (System.Exception ex)
        {
            _log.LogWarning(ex, "Failed to load 1D model for station {StationNumber} of project {ProjectId}", station.StationNumber, ProjectId);
            ClearModel();
        }
    }

    private void ClearModel()
    {
        _currentModel = null;

        var model = new OxyPlot.PlotModel();
        PlotThemeStyling.Apply(model);
        Model1dPlot = model;

        HasModel = false;
    }

    /// <summary>
    /// Renders <see cref="_currentModel"/> in the display unit. With lock on, the limits kept
    /// from the first fit are reused instead of re-fitting each model; custom bounds override
    /// the calculated or locked limits field by field.
    /// </summary>
    private void RenderModel()
    {
        var model = _currentModel;
        if (model is null)
        {
            ClearModel();
            return;
        }

        var input = ToPlotInput(model);
        // The first render after locking with no stored limits fixes them from this model; later
        // stations reuse them.
        if (LockAxisLimits && _lockedLimits is null)
        {
            _lockedLimits = Resistivity1DPlotBuilder.ComputeLimits(input);
        }

        var baseLimits = LockAxisLimits && _lockedLimits is { } locked
            ? locked
            : Resistivity1DPlotBuilder.ComputeLimits(input);

        // Each custom bound overrides only its own field, e.g. a custom resistivity max of 1000
        // with everything else from the fit keeps the fitted min and both depth limits.
        var limits = new Resistivity1DAxisLimits(
            _customResistivityMin ?? baseLimits.ResistivityMin,
            _customResistivityMax ?? baseLimits.ResistivityMax,
            _customDepthMin ?? baseLimits.DepthMin,
            _customDepthMax ?? baseLimits.DepthMax);

        var plot = Resistivity1DPlotBuilder.Build(input, limits, null, DisplayUnit);
        PlotThemeStyling.Apply(plot);
        Model1dPlot = plot;
        HasModel = true;
    }

    private void OnModelUnitChanged()
    {
        OnPropertyChanged(nameof(ModelHeaderText));
        RenderModel();
    }

    /// <summary>
    /// True while a custom bound for at least one model axis is in effect, gates
    /// <see cref="ResetModelAxesToCalculatedCommand"/> while none is
    /// </summary>
    public bool HasCustomModelBounds =>
        _customResistivityMin.HasValue ||
        _customResistivityMax.HasValue ||
        _customDepthMin.HasValue ||
        _customDepthMax.HasValue;

    [RelayCommand]
    private async System.Threading.Tasks.Task CustomXAxisLimitsAsync()
    {
        var model = _currentModel;
        if (model is null)
        {
            return;
        }

        var unit = DisplayUnit;
        // Seeds come from the fresh fit, not the locked limits, so the dialog shows this model's
        // own range where no custom bound exists.
        var computedDefault = Resistivity1DPlotBuilder.ComputeLimits(ToPlotInput(model));
        var storedMin = _customResistivityMin ?? computedDefault.ResistivityMin;
        var storedMax = _customResistivityMax ?? computedDefault.ResistivityMax;
        var (seedMin, seedMax) = ModelUnitConversion.ToDisplayRangeRounded(storedMin, storedMax, unit);
        // The allowed range is converted with the same unit so the dialog validates in the units
        // the user sees.
        var (allowedLo, allowedHi) = ModelUnitConversion.ToDisplayRangeRounded(ResistivityAxisAllowedMin, ResistivityAxisAllowedMax, unit);

        var (min, max) = await _dialogService.PromptMinMaxAsync(
            unit == ModelUnit.Conductivity
                ? TEMImage.Lang.Resources.SingleSoundingView_ConductivityAxisLimitsTitle
                : TEMImage.Lang.Resources.SingleSoundingView_ResistivityAxisLimitsTitle,
            TEMImage.Lang.Resources.SoundingPlot_Minimum,
            TEMImage.Lang.Resources.SoundingPlot_Maximum,
            seedMin,
            seedMax,
            allowedLo,
            allowedHi);
        // A null from either field is treated as a cancelled dialog and leaves the bounds
        // untouched.
        if (min is null || max is null)
        {
            return;
        }

        // Keeps the stored value exact (never derived from the rounded display digits)
        // unless the user actually altered the displayed value itself
        var (storedNewMin, storedNewMax) = ModelUnitConversion.FromDisplayRangeKeepingSeed(
            min.Value, max.Value, unit, seedMin, seedMax, storedMin, storedMax);

        _customResistivityMin = storedNewMin;
        _customResistivityMax = storedNewMax;
        NotifyModelBoundsChanged();
        RenderModel();
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task CustomYAxisLimitsAsync()
    {
        var model = _currentModel;
        if (model is null)
        {
            return;
        }

        var computedDefault = Resistivity1DPlotBuilder.ComputeLimits(ToPlotInput(model));

        var (min, max) = await _dialogService.PromptMinMaxAsync(
            TEMImage.Lang.Resources.SingleSoundingView_DepthAxisLimitsTitle,
            TEMImage.Lang.Resources.SoundingPlot_Minimum,
            TEMImage.Lang.Resources.SoundingPlot_Maximum,
            _customDepthMin ?? computedDefault.DepthMin,
            _customDepthMax ?? computedDefault.DepthMax,
            DepthAxisAllowedMin,
            DepthAxisAllowedMax);
        if (min is null || max is null)
        {
            return;
        }

        // Depth is entered in plot units directly, so no unit conversion applies, unlike the
        // resistivity axis.
        _customDepthMin = min;
        _customDepthMax = max;
        NotifyModelBoundsChanged();
        RenderModel();
    }

    private void NotifyModelBoundsChanged()
    {
        OnPropertyChanged(nameof(HasCustomModelBounds));
        ResetModelAxesToCalculatedCommand.NotifyCanExecuteChanged();
    }

    private static Resistivity1DModel ToPlotInput(Model1d model)
    {
        return new Resistivity1DModel(
            model.Resistivities,
            model.Thicknesses,
            model.Depths,
            model.DepthOfInvestigation);
    }

    /// <summary>
    /// Key GPS edits are tracked by: (line, station, file). In line mode the line number
    /// tells the same station number on different lines apart; in <see cref="IntervalMode"/>
    /// the line is -1 and the source file id does that instead. Returns
    /// <see langword="null"/> when nothing is selected, or in line mode with no line.
    /// </summary>
    private (int LineNumber, int StationNumber, long? FileId)? CurrentStationKey()
    {
        if (SelectedStation is not { } station)
        {
            return null;
        }

        if (IntervalMode)
        {
            // In interval mode a null file id still forms a key, so stations with no file id and
            // the same number share one entry.
            return (-1, station.StationNumber, station.FileId);
        }

        if (SelectedLine is not int line)
        {
            return null;
        }

        return (line, station.StationNumber, (long?)null);
    }

    private async System.Threading.Tasks.Task LoadStationGpsAsync(StationItem station)
    {
        var gps = await LoadStationGpsFieldsAsync(station);
        if (gps is null)
        {
            return;
        }

        _events.Raise(
            TEMImage.Shared.Events.Events.Map.PlotCursorLiveGpsPositionChangedEvent.Pinned(gps.UtmX, gps.UtmY, ProjectId),
            nameof(LoadStationGpsAsync));
    }

    private async System.Threading.Tasks.Task<Domain.Entities.StationGps?> LoadStationGpsFieldsAsync(StationItem station)
    {
        if (station.StationIds.Count == 0)
        {
            ClearGpsFields();
            // Returning null makes the caller skip the map pin event, so an unreadable station
            // leaves the previous pin in place.
            return null;
        }

        try
        {
            var gps = await _repository.GetStationGpsAsync(station.StationIds[0]);
            if (gps is null)
            {
                ClearGpsFields();
                return null;
            }

            // The lat/long snapshot below is taken after this conversion, so restoring writes back
            // the converted values rather than the raw UTM.
            var (latitude, longitude) = await _utmToLatLong.ExecuteAsync(ProjectId, gps.UtmX, gps.UtmY);

            Latitude = FormatCoordinate(latitude);
            Longitude = FormatCoordinate(longitude);
            Elevation = FormatCoordinate(gps.Elevation);
            // Kept for ZoomToStation, which needs UTM rather than the displayed latitude and
            // longitude.
            _stationUtm = (gps.UtmX, gps.UtmY);

            // First time this station's row is read, snapshot its original, unedited values
            // once (only `TryAdd`, an already-edited coordinate's snapshot isnt overwritten
            // by a later re-read of its own post-edit row)
            if (ReferenceEquals(SelectedStation, station) && CurrentStationKey() is { } key)
            {
                // TryAdd keeps the first snapshot, so repeated reads after an edit never replace
                // the pre-edit baseline that Reset and Undo All restore.
                _originalGps.TryAdd(key, (latitude, longitude, gps.Elevation));
            }

            return gps;
        }
        catch (System.Exception ex)
        {
            _log.LogWarning(ex, "Failed to load GPS for station {StationNumber} of project {ProjectId}", station.StationNumber, ProjectId);
            return null;
        }
    }

    /// <summary>
    /// async void is required by the event handler signature; the awaited read logs its own
    /// failures, so none escape from here.
    /// </summary>
    private async void OnProjectElevationChanged(object? sender, TEMImage.Shared.Events.Events.DigitalElevationModel.ProjectElevationChangedEvent e)
    {
        if (e.ProjectId != ProjectId)
        {
            return;
        }

        // Every station's own row was recalculated, so previously remembered "original" values
        // are stale (pre-overwrite), drop them all before re-reading the loaded station's row
        // below, which then becomes the new baseline instead
        _originalGps.Clear();
        // Edited marks are dropped along with the baselines because resetting without a baseline
        // is refused anyway.
        _editedStations.Clear();
        NotifyEditStateChanged();

        if (SelectedStation is not null)
        {
            await LoadStationGpsFieldsAsync(SelectedStation);
        }
    }

    /// <summary>Clears the GPS box fields (not the live position, which keeps following the map cursor if hovering)</summary>
    private void ClearGpsFields()
    {
        Latitude = null;
        Longitude = null;
        Elevation = null;
        _stationUtm = null;
    }

    private void ClearMapHighlight()
    {
        _events.Raise(
            TEMImage.Shared.Events.Events.Map.PlotCursorLiveGpsPositionChangedEvent.ClearPinned(),
            nameof(ClearMapHighlight));
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task ApplyAsync()
    {
        // Both a station and a key are required; in line mode with no line there is nothing to
        // address the edit by.
        if (SelectedStation is not { } station || CurrentStationKey() is not { } key)
        {
            return;
        }

        // Parsing uses the invariant culture to match FormatCoordinate, so a value shown in the
        // box parses back unchanged regardless of the system locale.
        if (!TryParseCoordinate(Latitude, out var latitude) ||
            !TryParseCoordinate(Longitude, out var longitude) ||
            !TryParseCoordinate(Elevation, out var elevation))
        {
            _log.LogDebug("Cannot apply GPS edit for station {StationNumber}: latitude/longitude/elevation must be numbers", station.StationNumber);
            return;
        }

        try
        {
            await _updateStationPosition.ExecuteAsync(ProjectId, key.LineNumber, key.StationNumber, latitude, longitude, elevation, key.FileId);
            // The station is marked edited only after the update succeeds, so a failed write
            // leaves Reset disabled for it.
            _editedStations.Add(key);
            NotifyEditStateChanged();

            _log.LogInformation("Applied a GPS edit to station {StationNumber} on line {LineNumber} of project {ProjectId}", key.StationNumber, key.LineNumber, ProjectId);

            // Re-read rather than trust the typed input: confirms what the database actually
            // stored (and refreshes the live-position triangle) after the calculation step
            await LoadStationGpsAsync(station);
        }
        catch (System.Exception ex)
        {
            _log.LogError(ex, "Failed to apply GPS edit for station {StationNumber} on line {LineNumber} of project {ProjectId}", key.StationNumber, key.LineNumber, ProjectId);
        }
    }

    private static bool TryParseCoordinate(string? text, out double value) =>
        System.Double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Up to seven decimals, with trailing zeros dropped, e.g. 55.1234567 shows as is and 12.5
    /// shows as 12.5.
    /// </summary>
    private static string FormatCoordinate(double value) =>
        value.ToString("0.#######", System.Globalization.CultureInfo.InvariantCulture);

    [RelayCommand]
    private void ZoomToStation()
    {
        if (_stationUtm is not { } station)
        {
            return;
        }

        _events.Raise(
            new TEMImage.Shared.Events.Events.SingleSounding.ZoomToStationRequestedEvent(station.UtmX, station.UtmY, ProjectId),
            nameof(ZoomToStation));
    }

    private bool CanReset => CurrentStationKey() is { } key && _editedStations.Contains(key);

    [RelayCommand(CanExecute = nameof(CanReset))]
    private async System.Threading.Tasks.Task ResetStationAsync()
    {
        if (SelectedStation is not { } station || CurrentStationKey() is not { } key)
        {
            return;
        }

        // A station edited without its row having been read first has no baseline, so the reset is
        // refused rather than written with guessed values.
        if (!_originalGps.TryGetValue(key, out var original))
        {
            _log.LogWarning("Cannot reset station {StationNumber} on line {LineNumber} of project {ProjectId}: its original position was not recorded", key.StationNumber, key.LineNumber, ProjectId);
            return;
        }

        try
        {
            await _updateStationPosition.ExecuteAsync(ProjectId, key.LineNumber, key.StationNumber, original.Latitude, original.Longitude, original.Elevation, key.FileId);
            // Removed before the re-read so the edited state is already off when
            // NotifyEditStateChanged runs.
            _editedStations.Remove(key);

            _log.LogInformation("Reset the GPS position of station {StationNumber} on line {LineNumber} of project {ProjectId}", key.StationNumber, key.LineNumber, ProjectId);

            // Re-read to confirm what the database now stores (original, untouched-by-edit
            // values) and refresh the live-position triangle
            await LoadStationGpsAsync(station);
            NotifyEditStateChanged();
        }
        catch (System.Exception ex)
        {
            _log.LogError(ex, "Failed to reset station {StationNumber} on line {LineNumber} of project {ProjectId}", key.StationNumber, key.LineNumber, ProjectId);
        }
    }

    private bool CanUndoAll => _editedStations.Count > 0;

    [RelayCommand(CanExecute = nameof(CanUndoAll))]
    private async System.Threading.Tasks.Task UndoAllAsync()
    {
        if (_editedStations.Count == 0)
        {
            return;
        }

        // A copy is taken because the set is cleared after the loop and the dialog await below
        // could interleave with other edits.
        var edited = _editedStations.ToList();

        // The confirmation also names the inversions that hold models at the edited stations
        var inversionIds = await _repository.GetInversionIdsForModelStationsAsync(ProjectId, edited.Select(k => (k.LineNumber, k.StationNumber)).ToList());
        // Ids with no matching dropdown entry are dropped from the message rather than shown as
        // raw ids.
        var inversionNames = Inversions.Where(i => inversionIds.Contains(i.InversionRunId)).Select(i => i.Name).ToList();

        var message = new System.Text.StringBuilder();
        if (IntervalMode)
        {
            message.AppendLine(string.Format(TEMImage.Lang.Resources.SingleSoundingView_UndoAllIntervalIntroFormat, edited.Count));
        }
        else
        {
            // Ordered by line so the message lists lines in ascending order, e.g. three edits on
            // lines 2 and 5 give two group lines.
            var lineGroups = edited.GroupBy(k => k.LineNumber).OrderBy(g => g.Key).ToList();
            message.AppendLine(string.Format(TEMImage.Lang.Resources.SingleSoundingView_UndoAllIntroFormat, edited.Count, lineGroups.Count));
            foreach (var group in lineGroups)
            {
                message.AppendLine(string.Format(TEMImage.Lang.Resources.SingleSoundingView_UndoLineFormat, group.Key, group.Count()));
            }
        }

        if (inversionNames.Count > 0)
        {
            message.AppendLine();
            message.Append(string.Format(TEMImage.Lang.Resources.SingleSoundingView_UndoAllInversionsFormat, string.Join(", ", inversionNames)));
        }

        var confirmed = await _dialogs.ShowConfirmAsync(TEMImage.Lang.Resources.SingleSoundingView_UndoAllTitle, message.ToString(), TEMImage.Lang.Resources.SingleSoundingView_UndoAll, TEMImage.Lang.Resources.Button_Cancel);
        if (!confirmed)
        {
            return;
        }

        var missingOriginals = 0;
        var failed = 0;
        foreach (var key in edited)
        {
            // Stations without a recorded baseline are counted and skipped rather than stopping
            // the whole undo.
            if (!_originalGps.TryGetValue(key, out var original))
            {
                missingOriginals++;
                continue;
            }

            try
            {
                await _updateStationPosition.ExecuteAsync(ProjectId, key.LineNumber, key.StationNumber, original.Latitude, original.Longitude, original.Elevation, key.FileId);
            }
            catch (System.Exception ex)
            {
                failed++;
                _log.LogError(ex, "Failed to undo station {StationNumber} on line {LineNumber} of project {ProjectId}", key.StationNumber, key.LineNumber, ProjectId);
            }
        }

        if (missingOriginals > 0)
        {
            _log.LogWarning("Skipped {Count} edited stations of project {ProjectId} during undo: their original positions were not recorded", missingOriginals, ProjectId);
        }

        // Succeeded count is edited minus failed minus skipped, e.g. 10 edits with 1 failure and 2
        // skipped logs 7.
        _log.LogInformation("Undid the GPS edits of {Count} stations in project {ProjectId} ({FailedCount} failed, {SkippedCount} skipped)", edited.Count - failed - missingOriginals, ProjectId, failed, missingOriginals);

        // Cleared even for failed or skipped stations, so their edited marks are lost and Reset
        // stays off for them afterwards.
        _editedStations.Clear();

        // Re-read the currently selected station's position
        if (SelectedStation is not null)
        {
            await LoadStationGpsAsync(SelectedStation);
        }

        NotifyEditStateChanged();
    }

    private void NotifyEditStateChanged()
    {
        ResetStationCommand.NotifyCanExecuteChanged();
        UndoAllCommand.NotifyCanExecuteChanged();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Removes the pin from the map so the closed window leaves no highlighted station behind.
        ClearMapHighlight();
        _events.Unsubscribe<TEMImage.Shared.Events.Events.DigitalElevationModel.ProjectElevationChangedEvent>(this);
        _modelUnitSubscription.Dispose();
        (DecayPlot as System.IDisposable)?.Dispose();
    }

    partial void OnSelectedLineChanged(int? value)
    {
        // Line navigation availability follows the selected line
        NotifyLineNavCanExecuteChanged();

        // While suppressed, the nested change only refreshes navigation state; the inversion
        // handler does the station load.
        if (_suppressLineCascade)
        {
            // SelectedInversion's cascade is repopulating Lines and repointing SelectedLine
            // (already valid for the restricted list); it owns the station reload too,
            // firing again here would double-run the same load
            return;
        }

        // Fire-and-forget: the station list reload cascades into the selected station's
        // GPS, decay plot and model
        _ = LoadStationsAsync(value);
    }

    partial void OnSelectedIntervalChanged(TEMImage.Shared.Types.PlotSection? value)
    {
        NotifySectionNavCanExecuteChanged();

        // Like line mode's OnSelectedLineChanged: the station list reload cascades into the
        // selected station's plots
        _ = LoadStationsForIntervalAsync(value);
    }

    partial void OnSelectedInversionChanged(InversionRunItem? value)
    {
        // While LoadProjectDataAsync assigns the initial inversion, the line/interval load
        // that follows it owns the station and model load
        if (_suppressInversionCascade)
        {
            return;
        }

        // Discarded task: each load step inside catches and logs its own failures.
        _ = OnInversionChangedAsync(value);
    }

    partial void OnSelectedStationChanged(StationItem? value)
    {
        NotifyStationNavStateChanged();
        // Navigation state is refreshed before the async load so buttons follow the new selection
        // at once.
        _ = OnStationSelectedAsync(value);
    }

    partial void OnLockAxisLimitsChanged(bool value)
    {
        // Locking with a model loaded keeps its current fit for the following stations;
        // unlocking drops it so each model is fitted afresh.
        _lockedLimits = value && _currentModel is not null
            ? Resistivity1DPlotBuilder.ComputeLimits(ToPlotInput(_currentModel))
            : null;
        // RenderModel clears the panel when no model is loaded, so toggling with nothing shown is
        // harmless.
        RenderModel();
    }
}
