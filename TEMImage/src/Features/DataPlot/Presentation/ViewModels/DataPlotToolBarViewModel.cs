/*
 * Presents a plot toolbar's state: it mirrors the paging and moment state of a DataPlotViewModel,
 * holds the display settings, keeps a project picker in step with a project list service, and
 * syncs a shared X axis mode through the event system. Project lists arrive either from a
 * background load or from pushed snapshots. Both paths post ApplyProjectsStable to the dispatcher,
 * which rebuilds the picker and reselects a project. A local shared-mode change publishes
 * XAxisModeChangedEvent, while incoming events are applied under a flag so they are not
 * re-published. Display changes raise SettingsChanged, and Dispose drops the event and
 * project-list subscriptions.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Features.DataPlot.Domain;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Shared.Events.Events.Plotting;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;
using XEventSystem = TEMImage.Shared.Events.Interfaces.IEventSystem;

namespace TEMImage.Features.DataPlot.Presentation.ViewModels;

/// <summary>
/// VM for the bottom toolbar inside the plot panel. Provides prev/next line navigation,
/// the page info text, the project picker and the plot display settings.
/// </summary>
public sealed class DataPlotToolBarViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// True only while an incoming XAxisModeChangedEvent is being applied; the SharedXAxisMode
    /// setter reads it to skip raising the event again.
    /// </summary>
    private bool _applyingSharedXAxisModeEvent;
    private readonly DataPlotViewModel _data;
    private readonly XEventSystem _events;
    private readonly IDataPlotProjectListService _projectListService;
    private readonly IDispatcher _dispatcher;
    private readonly IDisposable _projectListSubscription;
    private readonly IDataPlotActiveProject _activeProject;
    private readonly ILogger<DataPlotToolBarViewModel> _logger;
    private ProjectListItem? _selectedProject;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new(n));

    /// <summary>The selection mode name to display next to the picker (read-only).</summary>
    public string SelectionName => _data.SelectionMode;

    /// <summary>Picker source — every project.</summary>
    public ObservableCollection<ProjectListItem> AvailableProjects { get; } = new();

    /// <summary>Two-way bound to the picker. Selecting points the plot at that project.</summary>
    public ProjectListItem? SelectedProject
    {
        get => _selectedProject;
        set
        {
            // Compares by Id rather than by reference, so a rebuilt list holding new item
            // instances with the same Id leaves the selection and active project untouched; two
            // nulls also match.
            if (_selectedProject?.Id == value?.Id) return;
            _selectedProject = value;
            OnPropertyChanged(nameof(SelectedProject));
            // Setting null clears the picker but not the active project; only a non-null choice
            // calls Select.
            if (value != null) _activeProject.Select(value.Id);
        }
    }

    private XSharedAxisMode _sharedXAxisMode;


    public XSharedAxisMode SharedXAxisMode
    {
        get => _sharedXAxisMode;
        set
        {
            if (_sharedXAxisMode == value)
                return;

            _sharedXAxisMode = value;
            OnPropertyChanged(nameof(SharedXAxisMode));

            // Maps the shared mode onto the local axis mode: GpsTimeStamp gives GpsTimestamp, and
            // any other shared mode gives ProfileCoordinate. When XAxisMode actually changes, its
            // own setter also raises SettingsChanged, so the event can fire twice here.
            XAxisMode = value == XSharedAxisMode.GpsTimeStamp
                ? XAxisMode.GpsTimestamp
                : XAxisMode.ProfileCoordinate;

            SettingsChanged?.Invoke(this, EventArgs.Empty);

            if (!_applyingSharedXAxisModeEvent)
            {
                _events.Raise(
                    new XAxisModeChangedEvent(value),
                    nameof(SharedXAxisMode));
            }
        }
    }

    /// <summary>
    /// Unlike the setter, picking the mode that is already current still raises the event, so other
    /// subscribers are told the mode even when nothing changed locally.
    /// </summary>
    public void SelectSharedXAxisMode(XSharedAxisMode mode)
    {
        if (SharedXAxisMode == mode)
        {
            _events.Raise(
                new XAxisModeChangedEvent(mode),
                nameof(SelectSharedXAxisMode));
            return;
        }

        SharedXAxisMode = mode;
    }

    private bool _showDataPoints = true;
    private XAxisMode _xAxisMode = XAxisMode.ProfileCoordinate;
    /// <summary>
    /// This order sets the toggle cycle and the option list: ProfileCoordinate, StationIndex,
    /// GpsTimestamp, then back to the start.
    /// </summary>
    private static readonly XAxisMode[] AxisModes =
        { XAxisMode.ProfileCoordinate, XAxisMode.StationIndex, XAxisMode.GpsTimestamp };

    public DataPlotToolBarViewModel(DataPlotViewModel data, XEventSystem events, IDispatcher dispatcher, IDataPlotActiveProject activeProject, IDataPlotProjectListService projectListService, ILogger<DataPlotToolBarViewModel> logger)
    {
        _data = data;
        _events = events;
        _projectListService = projectListService;
        _dispatcher = dispatcher;
        _activeProject = activeProject;
        _logger = logger;

        // Also receives events this instance raised. If the mode already matches, only XAxisMode
        // is re-derived and SettingsChanged raised; this undoes a toggle to StationIndex, for
        // example. Otherwise the setter runs with the flag set, and finally clears the flag even
        // on the early return.
        _events.Subscribe<XAxisModeChangedEvent>(this, (_, e) =>
        {
            _applyingSharedXAxisModeEvent = true;
            try
            {
                if (SharedXAxisMode == e.Mode)
                {
                    XAxisMode = e.Mode == XSharedAxisMode.GpsTimeStamp
                        ? XAxisMode.GpsTimestamp
                        : XAxisMode.ProfileCoordinate;

                    SettingsChanged?.Invoke(this, EventArgs.Empty);
                    return;
                }

                SharedXAxisMode = e.Mode;
            }
            finally
            {
                _applyingSharedXAxisModeEvent = false;
            }
        });

        // Pushed snapshots are applied fire-and-forget; the returned task is discarded, so a
        // failure in the posted apply is not observed here.
        _projectListSubscription = _projectListService.SubscribeToProjectListChanges(projects =>
        {
            _ = ApplyProjectListSnapshotAsync(projects);
        });

        // After moving, can-execute state and page properties are refreshed directly instead of
        // waiting for the data view model to report changes.
        NextLineCommand = new RelayCommand(() => { _data.NextLine(); RaiseNavCanExec(); NotifyPageProps(); }, () => _data.CanNextLine());
        PrevLineCommand = new RelayCommand(() => { _data.PrevLine(); RaiseNavCanExec(); NotifyPageProps(); }, () => _data.CanPrevLine());
        ToggleXAxisModeCommand = new RelayCommand(() => XAxisMode = NextAxisMode(XAxisMode));

        // Re-raises page-related changes from the data view model as this view model's own
        // properties. A SelectedMoment change made elsewhere also raises SettingsChanged.
        _data.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(DataPlotViewModel.SelectedSection)
                or nameof(DataPlotViewModel.HasNextPage)
                or nameof(DataPlotViewModel.HasPreviousPage)
                or nameof(DataPlotViewModel.PageInfoText))
            {
                NotifyPageProps();
                RaiseNavCanExec();
            }

            if (e.PropertyName == nameof(DataPlotViewModel.SelectedMoment))
            {
                OnPropertyChanged(nameof(SelectedMoment));
                SettingsChanged?.Invoke(this, EventArgs.Empty);
            }
        };
        // Not awaited, so the constructor returns before the list arrives; load failures are
        // caught and logged inside.
        RefreshProjectListAsync();
    }

    public async Task RefreshProjectListAsync()
    {
        try
        {
            // Fetches on a background path, then applies on the dispatcher, because
            // AvailableProjects is the picker's bound source.
            IReadOnlyList<ProjectListItem> projects = await _dispatcher.RunInBackground(
                () => _projectListService.GetAllProjectsAsync());

            // Read after the load completes, so the fallback is the selection at that moment.
            int? previousSelectedId = _selectedProject?.Id;

            await _dispatcher.PostAsync(() =>
            {
                ApplyProjectsStable(projects, previousSelectedId);
                return Task.CompletedTask;
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load the project list for the data plot");
        }
    }

    private async Task ApplyProjectListSnapshotAsync(IReadOnlyList<ProjectListItem> projects)
    {
        // The fallback selection is read on the calling thread before the apply step is posted.
        int? previousSelectedId = _selectedProject?.Id;

        await _dispatcher.PostAsync(() =>
        {
            ApplyProjectsStable(projects, previousSelectedId);
            return Task.CompletedTask;
        });
    }

    private void ApplyProjectsStable(IReadOnlyList<ProjectListItem> projects, int? previousSelectedId)
    {
        // The list is rebuilt in full each time, not merged, so stale projects disappear.
        AvailableProjects.Clear();

        foreach (ProjectListItem project in projects)
            AvailableProjects.Add(project);

        // A positive active project id wins; otherwise the previous selection is used, and 0 means
        // none. Example: active id 0 and previous id 7 reselect project 7 if it is still listed.
        // If it is gone, FirstOrDefault yields null and the picker clears.
        int currentId = _activeProject.CurrentProjectId > 0
            ? _activeProject.CurrentProjectId
            : previousSelectedId ?? 0;

        SelectedProject = currentId > 0
            ? AvailableProjects.FirstOrDefault(p => p.Id == currentId)
            : null;
    }

    public bool HasNextPage => _data.HasNextPage;
    public bool HasPreviousPage => _data.HasPreviousPage;
    public string PageInfoText => _data.PageInfoText;

    public ICommand NextLineCommand { get; }
    public ICommand PrevLineCommand { get; }
    /// <summary>
    /// Both commands are built as RelayCommand in the constructor, so these casts find them.
    /// </summary>
    private void RaiseNavCanExec() { (NextLineCommand as RelayCommand)?.NotifyCanExecuteChanged(); (PrevLineCommand as RelayCommand)?.NotifyCanExecuteChanged(); }
    private void NotifyPageProps() { OnPropertyChanged(nameof(HasNextPage)); OnPropertyChanged(nameof(HasPreviousPage)); OnPropertyChanged(nameof(PageInfoText)); }

    private bool _useLogScale;
    /// <summary>
    /// Each display setting below raises PropertyChanged and SettingsChanged only when its value
    /// really changes.
    /// </summary>
    public bool UseLogScale
    {
        get => _useLogScale;
        set
        {
            if (_useLogScale == value) return;
            _useLogScale = value;
            OnPropertyChanged(nameof(UseLogScale));
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private bool _showErrorBars;
    public bool ShowErrorBars
    {
        get => _showErrorBars;
        set
        {
            if (_showErrorBars == value) return;
            _showErrorBars = value;
            OnPropertyChanged(nameof(ShowErrorBars));
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool ShowDataPoints
    {
        get => _showDataPoints;
        set
        {
            if (_showDataPoints == value) return;
            _showDataPoints = value;
            OnPropertyChanged(nameof(ShowDataPoints));
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public XAxisMode XAxisMode
    {
        get => _xAxisMode;
        set
        {
            if (_xAxisMode == value) return;
            _xAxisMode = value;
            OnPropertyChanged(nameof(XAxisMode));
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }


    /// <summary>Two-way bound to the Avg/Min/Max radio cluster.</summary>
    public MomentType SelectedMoment
    {
        // The value lives on the data view model. If that view model reports SelectedMoment, the
        // relay in the constructor raises SettingsChanged a second time.
        get => _data.SelectedMoment;
        set
        {
            if (_data.SelectedMoment == value) return;
            _data.SelectedMoment = value;
            OnPropertyChanged(nameof(SelectedMoment));
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public IEnumerable<XAxisMode> XAxisModeOptions => AxisModes;
    public ICommand ToggleXAxisModeCommand { get; }
    public event EventHandler? SettingsChanged;

    /// <summary>
    /// Example: from GpsTimestamp at index 2, (2 + 1) % 3 = 0 gives ProfileCoordinate. A value not
    /// in the array restarts at the first entry.
    /// </summary>
    private static XAxisMode NextAxisMode(XAxisMode current)
    {
        int index = Array.IndexOf(AxisModes, current);
        if (index < 0)
            return AxisModes[0];

        return AxisModes[(index + 1) % AxisModes.Length];
    }
    /// <summary>
    /// Releases the event-system and project-list subscriptions; the handler attached to the data
    /// view model's PropertyChanged is not removed.
    /// </summary>
    public void Dispose()
    {
        _events.Unsubscribe<XAxisModeChangedEvent>(this);
        _projectListSubscription?.Dispose();
    }
}
