/*
 * Backs the model plot's tool bar. The X-axis mode is kept in step across plots through
 * XAxisModeChangedEvent: choosing a mode here sets it and raises the event, and the subscription
 * takes modes chosen elsewhere. The project picker is rebuilt by ApplyProjects, either from the
 * list service's change callback through the dispatcher or from RefreshAndSelectProjectAsync.
 * Setting SelectedProject moves the active project only when the Id really changes. The dialog
 * commands reject cancelled or invalid input before writing to the display, and Dispose drops the
 * event subscription and the list subscription.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Features.ModelPlot.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Events.Events.Plotting;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;

namespace TEMImage.Features.ModelPlot.Presentation.ViewModels;

/// <summary>
/// The model plot's tool bar: the project picker, the shared X-axis mode and the display actions
/// (colour range and palette, Y limits, view style, DOI and data-fit lines, bar width, zoom).
/// </summary>
public sealed partial class ModelPlotToolBarViewModel : ObservableObject, IDisposable
{
    private readonly ModelPlotDisplayViewModel _display;
    private readonly ModelPlotDisplayHostViewModel _host;
    private readonly IDialogService _dialogService;
    private readonly IEventSystem _events;
    private readonly IDispatcher _dispatcher;
    private readonly IModelPlotActiveProject _activeProject;
    private readonly IModelPlotProjectListService _projectListService;
    private readonly ILogger<ModelPlotToolBarViewModel> _logger;
    /// <summary>
    /// Handle from the project list service; disposing it in Dispose stops the change callbacks.
    /// </summary>
    private readonly IDisposable _projectListSubscription;
    private ProjectListItem? _selectedProject;
    /// <summary>
    /// Profile is the mode until a selection here or an event from another plot changes it.
    /// </summary>
    private XSharedAxisMode _xAxisMode = XSharedAxisMode.Profile;

    public ModelPlotToolBarViewModel(
        ModelPlotDisplayViewModel display,
        ModelPlotDisplayHostViewModel host,
        IDialogService dialogService,
        IEventSystem events,
        ISetting<ModelPlotSettings> modelPlotSettings,
        IDispatcher dispatcher,
        IModelPlotActiveProject activeProject,
        IModelPlotProjectListService projectListService,
        ILogger<ModelPlotToolBarViewModel> logger)
    {
        _display = display;
        _host = host;
        _dialogService = dialogService;
        _events = events;
        _dispatcher = dispatcher;
        _activeProject = activeProject;
        _projectListService = projectListService;
        _logger = logger;

        SetMinMaxCommand = new AsyncRelayCommand(SetColorScaleRangeAsync);
        SetYAxisLimitsCommand = new AsyncRelayCommand(SetYAxisLimitsAsync);
        SetBarWidthCommand = new AsyncRelayCommand(SetBarWidthAsync);
        ResetViewCommand = new RelayCommand(() => _host.ResetView());
        ZoomInCommand = new RelayCommand(() => _host.ZoomIn());
        FlipColorMapCommand = new RelayCommand(() => _display.IsColorMapFlipped = !_display.IsColorMapFlipped);
        ToggleDoiLineCommand = new RelayCommand(() => _display.ShowDoiLine = !_display.ShowDoiLine);
        ToggleDataFitLineCommand = new RelayCommand(() => _display.ShowDataFitLine = !_display.ShowDataFitLine);
        SetBar1DViewCommand = new RelayCommand(() => _display.DisplayMode = ModelDisplayMode.Bar1D);
        SetInterpolatedOnlyViewCommand = new RelayCommand(() => _display.DisplayMode = ModelDisplayMode.Interpolated);
        SetBothViewsCommand = new RelayCommand(() => _display.DisplayMode = ModelDisplayMode.Both);
        SetJetPaletteCommand = new RelayCommand(() => _display.SelectedColorMap = ColorMapKind.Jet);
        SetTurboPaletteCommand = new RelayCommand(() => _display.SelectedColorMap = ColorMapKind.Turbo);
        SetGistNcarPaletteCommand = new RelayCommand(() => _display.SelectedColorMap = ColorMapKind.GistNcar);
        SetRainbowPaletteCommand = new RelayCommand(() => _display.SelectedColorMap = ColorMapKind.Rainbow);
        SetCertR1PaletteCommand = new RelayCommand(() => _display.SelectedColorMap = ColorMapKind.CertR1);
        SetViridisPaletteCommand = new RelayCommand(() => _display.SelectedColorMap = ColorMapKind.Viridis);
        SetXAxisDistanceModeCommand = new RelayCommand(() => SelectXAxisMode(XSharedAxisMode.Profile));
        SetXAxisTimeModeCommand = new RelayCommand(() => SelectXAxisMode(XSharedAxisMode.GpsTimeStamp));

        // The mode is shared by every plot: a change made anywhere is shown here.
        _events.Subscribe<XAxisModeChangedEvent>(this, (_, e) => XAxisMode = e.Mode);
        // The callback may come from any thread, so the list is applied through the dispatcher.
        // The returned task is discarded, so the callback does not wait for the list to be
        // applied.
        _projectListSubscription = _projectListService.SubscribeToProjectListChanges(
            projects => _ = _dispatcher.InvokeAsync(() => ApplyProjects(projects)));
    }

    public ObservableCollection<ProjectListItem> AvailableProjects { get; } = new();

    /// <summary>Selecting a project points the model plot at it; clearing leaves the plot as it is.</summary>
    public ProjectListItem? SelectedProject
    {
        get => _selectedProject;
        set
        {
            // The same instance again changes nothing and raises nothing.
            if (ReferenceEquals(_selectedProject, value))
                return;
            // Compared by Id: after a reload, a new item for the same project raises
            // PropertyChanged but does not select that project again.
            var changed = _selectedProject?.Id != value?.Id;
            _selectedProject = value;
            OnPropertyChanged();
            // Select is skipped when the project is already active, as happens when ApplyProjects
            // reselects the current project.
            if (changed && value is not null && value.Id != _activeProject.CurrentProjectId)
                _activeProject.Select(value.Id);
        }
    }

    public XSharedAxisMode XAxisMode
    {
        get => _xAxisMode;
        private set
        {
            // SetProperty returns false for an unchanged value, so the two derived flags are
            // notified only on a real change.
            if (!SetProperty(ref _xAxisMode, value))
                return;
            OnPropertyChanged(nameof(IsXAxisDistanceModeSelected));
            OnPropertyChanged(nameof(IsXAxisTimeModeSelected));
        }
    }

    /// <summary>
    /// Any mode other than GpsTimeStamp counts as distance, so exactly one of the two flags is
    /// true.
    /// </summary>
    public bool IsXAxisDistanceModeSelected => XAxisMode != XSharedAxisMode.GpsTimeStamp;
    public bool IsXAxisTimeModeSelected => XAxisMode == XSharedAxisMode.GpsTimeStamp;

    public event EventHandler<double>? BarWidthChanged;

    public IAsyncRelayCommand SetMinMaxCommand { get; }
    public IAsyncRelayCommand SetYAxisLimitsCommand { get; }
    public IAsyncRelayCommand SetBarWidthCommand { get; }
    public IRelayCommand ResetViewCommand { get; }
    public IRelayCommand ZoomInCommand { get; }
    public IRelayCommand FlipColorMapCommand { get; }
    public IRelayCommand ToggleDoiLineCommand { get; }
    public IRelayCommand ToggleDataFitLineCommand { get; }
    public IRelayCommand SetBar1DViewCommand { get; }
    public IRelayCommand SetInterpolatedOnlyViewCommand { get; }
    public IRelayCommand SetBothViewsCommand { get; }
    public IRelayCommand SetJetPaletteCommand { get; }
    public IRelayCommand SetTurboPaletteCommand { get; }
    public IRelayCommand SetGistNcarPaletteCommand { get; }
    public IRelayCommand SetRainbowPaletteCommand { get; }
    public IRelayCommand SetCertR1PaletteCommand { get; }
    public IRelayCommand SetViridisPaletteCommand { get; }
    public IRelayCommand SetXAxisDistanceModeCommand { get; }
    public IRelayCommand SetXAxisTimeModeCommand { get; }

    private void SelectXAxisMode(XSharedAxisMode mode)
    {
        XAxisMode = mode;
        // If the event reaches this view model's own subscription, the setter sees the same value
        // and does nothing.
        _events.Raise(new XAxisModeChangedEvent(mode));
    }

    /// <summary>Loads the project list and selects the given project in the picker.</summary>
    public async Task RefreshAndSelectProjectAsync(int projectId)
    {
        try
        {
            // A failure while loading or applying is logged and not rethrown, so a failed load
            // leaves the picker with its previous list.
            var projects = await _dispatcher.RunInBackground(() => _projectListService.GetAllProjectsAsync());
            ApplyProjects(projects, projectId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load the project list for the model plot");
        }
    }

    private void ApplyProjects(IReadOnlyList<ProjectListItem> projects) =>
        ApplyProjects(projects, _activeProject.CurrentProjectId > 0 ? _activeProject.CurrentProjectId : _selectedProject?.Id ?? 0);

    private void ApplyProjects(IReadOnlyList<ProjectListItem> projects, int selectedId)
    {
        // Rebuilt in place so bindings keep the same collection. When the Id is not in the list,
        // the selection becomes null, which leaves the active project unchanged.
        AvailableProjects.Clear();
        foreach (var project in projects)
            AvailableProjects.Add(project);
        SelectedProject = AvailableProjects.FirstOrDefault(p => p.Id == selectedId);
    }

    private async Task SetColorScaleRangeAsync()
    {
        var (min, max) = await _dialogService.PromptColorScaleRangeAsync(
            _display.ColorScaleMin, _display.ColorScaleMax, _host.ModelPlotVm.ColorScale.DisplayUnit);
        // Stops on a missing bound, or when max is not greater than min; this also rejects NaN.
        // For example, 10 and 10 is rejected, while 1 and 100 is applied.
        if (min is not { } lo || max is not { } hi || !(hi > lo))
            return;
        _display.ColorScaleMin = lo;
        _display.ColorScaleMax = hi;
    }

    private async Task SetYAxisLimitsAsync()
    {
        var (leftMin, leftMax, rightMin, rightMax) = await _dialogService.PromptYAxisLimitsAsync(
            _host.LeftYAxisMin, _host.LeftYAxisMax, _host.RightYAxisMin, _host.RightYAxisMax);
        // All four limits are written back as the dialog returns them.
        _host.LeftYAxisMin = leftMin;
        _host.LeftYAxisMax = leftMax;
        _host.RightYAxisMin = rightMin;
        _host.RightYAxisMax = rightMax;
    }

    private async Task SetBarWidthAsync()
    {
        // Stops on a cancelled prompt or a width that is zero, negative or NaN. BarWidthChanged
        // fires only after the display holds the new width.
        if (await _dialogService.PromptAsync(_display.BarWidth) is not { } width || !(width > 0))
            return;
        _display.BarWidth = width;
        BarWidthChanged?.Invoke(this, width);
    }

    public void Dispose()
    {
        _events.Unsubscribe<XAxisModeChangedEvent>(this);
        _projectListSubscription.Dispose();
    }
}
