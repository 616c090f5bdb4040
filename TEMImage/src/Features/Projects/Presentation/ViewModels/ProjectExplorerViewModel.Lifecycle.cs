/*
 * Manages the project explorer view model's lifetime. The constructor stores its services, builds
 * every command, subscribes to event-bus events and data-change callbacks, then starts a basemap
 * refresh and publishes the welcome overlay state. Database updates and workspace-path switches
 * all feed the same reload schedulers for projects, profiles and model nodes. The project
 * scheduler uses two interlocked flags so that a burst of requests ends in one or a few loads.
 * Dispose undoes the constructor's subscriptions and detaches per-item handlers, and the Attach
 * helpers do nothing once disposed, so items loaded late never re-register.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Mapsui.Nts;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Features.Projects.Presentation.Dialogs;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Events.Events.FileImport;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Events.ProfilePlot;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Settings;
using ProjNet.CoordinateSystems;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

public partial class ProjectExplorerViewModel : ObservableObject, IProjectExplorerHostViewModel, IDisposable
{
    private readonly HashSet<object> _seenInversionJobHandles = new();
    private readonly HashSet<GridSetNodeViewModel> _selectedGridSetNodes = new();
    private readonly HashSet<long> _pendingAutoCheckProfileIds = new();
    private readonly object _pendingAutoCheckProfileIdsLock = new();
    /// <summary>
    /// Per-workspace colour overrides keyed by profile id; cleared whenever the workspace path
    /// changes.
    /// </summary>
    private readonly Dictionary<long, int> _profileLineColorOverrides = new();
    /// <summary>
    /// Ordinal comparison makes basemap names that differ only in letter case separate keys; the
    /// two sets below use the same rule.
    /// </summary>
    private readonly Dictionary<string, BasemapOrderEntry> _persistedBasemapOrderByName = new(StringComparer.Ordinal);
    /// <summary>
    /// This set and the next are cleared when the workspace path changes, so dismissed hints and
    /// removed basemaps do not carry over to another database.
    /// </summary>
    private readonly HashSet<string> _dismissedUnavailableBasemapHints = new(StringComparer.Ordinal);
    private readonly HashSet<string> _removedBasemapNames = new(StringComparer.Ordinal);
    private readonly HashSet<string> _providerNamesToAddToProjectAfterApiKeyPrompt = new(StringComparer.Ordinal);

    public ObservableCollection<BasemapListItemViewModel> Basemaps { get; } = new();

    public ObservableCollection<ProjectItemViewModelBase> Projects { get; } = new();
    
    // Properties for model nodes and profiles
    // ReSharper disable once MemberCanBePrivate.Global
    public ObservableCollection<ModelNodeViewModel> ModelNodes { get; } = new();
    public ObservableCollection<ProfileNodeViewModel> ProfileNodes { get; } = new();
    private readonly System.Collections.Generic.HashSet<long> _modelNodesPendingDeletion = new();
    /// <summary>
    /// Starts as a completed task, so awaiting it before any order save has run returns at once.
    /// </summary>
    private Task _modelNodeOrderSave = Task.CompletedTask;
    
    [ObservableProperty] private string _databaseLoadingMessage = string.Empty;
    /// <summary>
    /// Starts at DateTime.MinValue, so the time elapsed since this value is huge until the field is
    /// first set.
    /// </summary>
    private DateTime _lastProgressUIUpdate = DateTime.MinValue;
    
    /// <summary>
    /// appearanceSettings is optional and may be stored as null; every other dependency is stored
    /// as given.
    /// </summary>
    public ProjectExplorerViewModel(
        IGetProjectsUseCase getProjects,
        IGetLineToolAvailabilityUseCase lineToolAvailability,
        IUpdateProjectCheckedStatusUseCase updateChecked,
        IDeleteProjectUseCase deleteProject,
        IDeleteProjectsUseCase deleteProjects,
        IDeleteModelNodesUseCase deleteModelNodes,
        IDeleteProfilesUseCase deleteProfiles,
        IUpdateProjectUseCase updateProjectUseCase,
        ISubscribeToProjectChangesUseCase subscribeToProjectChanges,
        IEventSystem events,
        IActiveProject selection,
        IDispatcher dispatcher,
        IMessageDialog dialogs,
        IFilePickerService filePicker,
        IFileImportDialogPort fileImportDialog,
        ISingleSoundingDialog singleSoundingDialog,
        IReprocessDialogPort reprocessDialog,
        IDigitalElevationModelDialogPort digitalElevationModelDialog,
        IOpenInversionDialogUseCase inversionDialog,
        IProjectModelNodeData modelNodeData,
        IInversionJobManagerPort inversionJobsPort,
        IBaseMapOptionsPort baseMapOptionsPort,
        IProjectMapCustomizationPort mapCustomizationPort,
        IMapPointsEditorDialog mapPointsEditorDialog,
        ICreateProfileDialogPort createProfileDialog,
        IResistivityGridSetPort gridSetPort,
        IMeanResistivityMapsProgressDialogPort meanResistivityMapsProgressDialogPort,
        IProjectProfileData profileData,
        IExportDialog exportDialog,
        IWorkspacePathPort workspacePath,
        IWorkspaceWelcomePort workspaceWelcome,
        IBasemapManagerDialogService basemapManagerDialog,
        IResistivityMapOpacityPort opacityService,
        IReorderListItemsUseCase reorderUseCase,
        ILocalizationService localization,
        ILogger<ProjectExplorerViewModel> logger,
        ILoggerFactory loggerFactory,
        IProjectsMapVisibility mapVisibility,
        ILineSearchRadiusDialogPort lineSearchRadiusDialog,
        ISettingReader<Shared.UI.Settings.LineToolsSettings> lineToolsSettings,
        ISettingReader<AppearanceSettings>? appearanceSettings = null
        )
    {
        _getProjects = getProjects;
        _lineToolAvailability = lineToolAvailability;
        _updateChecked = updateChecked;
        _deleteProject = deleteProject;
        _deleteProjects = deleteProjects;
        _deleteModelNodes = deleteModelNodes;
        _deleteProfiles = deleteProfiles;
        _updateProjectUseCase = updateProjectUseCase;
        _fileImportDialog = fileImportDialog;
        _singleSoundingDialog = singleSoundingDialog;
        _reprocessDialog = reprocessDialog;
        _digitalElevationModelDialog = digitalElevationModelDialog;
        _inversionDialog = inversionDialog;
        _modelNodeData = modelNodeData;
        _events = events;
        _selection = selection;
        _mapVisibility = mapVisibility;
        _lineSearchRadiusDialog = lineSearchRadiusDialog;
        _lineToolsSettings = lineToolsSettings;
        _appearanceSettings = appearanceSettings;
        _baseMapOptionsPort = baseMapOptionsPort;
        _mapCustomizationPort = mapCustomizationPort;
        _mapPointsEditorDialog = mapPointsEditorDialog;
        _createProfileDialog = createProfileDialog;
        _gridSetPort = gridSetPort;
        _meanResistivityMapsProgressDialogPort = meanResistivityMapsProgressDialogPort;
        _profileData = profileData;
        _l = localization;
        _dispatcher = dispatcher;
        _dialogs = dialogs;
        _filePicker = filePicker;
        _workspacePath = workspacePath;
        _workspaceWelcome = workspaceWelcome;
        _basemapManagerDialog = basemapManagerDialog;
        // Dispose removes this handler, which keeps the workspace service from holding this view
        // model alive.
        _workspacePath.PropertyChanged += OnWorkspacePathPropertyChanged;
        _logger = logger;
        _loggerFactory = loggerFactory;
        // One logger for project items is created here and reused for each item rather than per
        // item.
        _projectItemLogger = loggerFactory.CreateLogger<ProjectItemViewModel>();
        _exportDialog = exportDialog;
        _inversionJobManager = inversionJobsPort;
        _opacityService = opacityService;
        
        // The reload command goes through the debounced scheduler, so a manual reload joins any
        // reload already queued instead of running a parallel load.
        LoadProjectsCommand = new AsyncRelayCommand(ScheduleProjectsReloadAsync);
        UpdateCheckedCommand = new AsyncRelayCommand<ProjectItemViewModelBase?>(UpdateCheckedAsync);
        DeleteProjectCommand = new AsyncRelayCommand<ProjectItemViewModelBase?>(DeleteProjectAsync);
        RenameProjectCommand = new AsyncRelayCommand<(ProjectItemViewModelBase item, string newName)>(RenameProjectAsync);
        // The Window argument is ignored; this does the same as AddProjectCommand.
        ImportProject = new AsyncRelayCommand<Window?>(async _ => await _fileImportDialog.ShowAsync());
        AddProjectCommand = new AsyncRelayCommand(() => _fileImportDialog.ShowAsync());
        ImportProjectFromWelcomeCommand = new AsyncRelayCommand(ImportProjectFromWelcomeAsync);
        CreateDatabaseFromWelcomeCommand = new AsyncRelayCommand(CreateDatabaseFromWelcomeAsync);
        OpenRecentDatabaseFromWelcomeCommand = new AsyncRelayCommand<string>(OpenRecentDatabaseFromWelcomeAsync);
        DismissWelcomeOverlayCommand = new RelayCommand(DismissWelcomeOverlay);
        SelectLineCommand = new AsyncRelayCommand<int>(SelectLineAsync);
        CancelImportCommand = new RelayCommand(CancelImport, CanCancelImport);
        NewProfileCommand = new AsyncRelayCommand(StartNewProfileAsync);
        DeleteProfilesCommand = new AsyncRelayCommand(DeleteProfilesAsync);
        InitializeBulkDeleteCommand();
        // Offsets of -1 and +1 move the selection one place up or down; the CanExecute delegate
        // checks the same offset.
        MoveBasemapUpCommand = new RelayCommand(() => MoveSelectedBasemap(-1), () => CanMoveSelectedBasemap(-1));
        MoveBasemapDownCommand = new RelayCommand(() => MoveSelectedBasemap(1), () => CanMoveSelectedBasemap(1));
        RemoveBasemapFromProjectCommand = new RelayCommand(
            RemoveBasemapFromProject,
            () => SelectedBasemap is not null);
        AddBasemapToProjectCommand = new AsyncRelayCommand(AddBasemapToProjectAsync);
        ResolveUnavailableBasemapCommand = new AsyncRelayCommand<BasemapListItemViewModel?>(ResolveUnavailableBasemapAsync);
        RemoveUnavailableBasemapCommand = new AsyncRelayCommand<BasemapListItemViewModel?>(RemoveUnavailableBasemapAsync);
        AddApiKeyForBasemapCommand = new AsyncRelayCommand<BasemapListItemViewModel?>(AddApiKeyForBasemapAsync);
        AddNewProviderForBasemapCommand = new AsyncRelayCommand<BasemapListItemViewModel?>(AddNewProviderForBasemapAsync);
        DismissUnavailableBasemapHintCommand = new AsyncRelayCommand<BasemapListItemViewModel?>(DismissUnavailableBasemapHintAsync);
        OpenBasemapManagerCommand = new AsyncRelayCommand(() => _basemapManagerDialog.ShowAsync());

        InitializeReorderCommands(reorderUseCase);

        // Subscribe to events
        _events.Subscribe<ImportProgressEvent>(this, OnImportProgressEvent);
        _events.Subscribe<ImportStartedEvent>(this, OnImportStartedEvent);
        _events.Subscribe<BasemapProvidersChangedEvent>(this, OnBasemapProvidersChanged);
        _events.Subscribe<ProfileCreatedEvent>(this, OnProfileCreated);
        _events.Subscribe<ProfileDeleteRequestedEvent>(this, OnProfileDeleteRequested);
        _events.Subscribe<ProfileLineColorChangeRequestedEvent>(this, OnProfileLineColorChangeRequested);
        _events.Subscribe<CreateProfileDialogRequestedEvent>(this, OnCreateProfileDialogRequested);
        _events.Subscribe<ProfileDeletedEvent>(this, OnProfileDeleted);
        _events.Subscribe<InversionCompletedEvent>(this, OnInversionCompleted);
        _events.Subscribe<ProjectSelectionChangedEvent>(this, OnProjectSelectionChanged);
        _events.Subscribe<ProjectGpsZoomRequestedEvent>(this, OnProjectGpsZoomRequested);
        _mapVisibility.GpsLoadStateChanged += OnMapGpsLoadStateChanged;
        
        // Subscribe to model node and profile changes
        _modelNodeChangeSubscription = _modelNodeData.SubscribeToChanges(() =>
        {
            ScheduleModelNodesReloadAsync();
        });
        _profileChangeSubscription = _profileData.SubscribeToChanges(() =>
        {
            ScheduleProfileNodesReloadAsync();
        });
        _inversionJobManager.InversionListChanged += OnInversionJobsCollectionChanged;
        // Database changes arrive through OnDatabaseUpdated, which fans out to all three reload
        // schedulers.
        _projectChangeSubscription = subscribeToProjectChanges.Subscribe(OnDatabaseUpdated);
        // Not awaited: the constructor returns before the basemaps load.
        RefreshBasemapsFromCurrentWorkspaceAsync();
        UpdateWelcomeOverlayState();
    }
    
    /// <summary>
    /// ShowWelcomeOverlay is a computed property, so a change must be raised by hand after anything
    /// it depends on changes.
    /// </summary>
    private void UpdateWelcomeOverlayState()
    {
        OnPropertyChanged(nameof(ShowWelcomeOverlay));
    }

    /// <summary>
    /// The dismissed flag is reset before the await, and the overlay state is re-raised only after
    /// the new workspace call finishes.
    /// </summary>
    private async Task CreateDatabaseFromWelcomeAsync()
    {
        IsWelcomeOverlayDismissed = false;
        await _workspaceWelcome.CreateNewWorkspaceAsync();
        UpdateWelcomeOverlayState();
    }

    private async Task OpenRecentDatabaseFromWelcomeAsync(string? path)
    {
        // A null or blank path returns without touching the dismissed flag.
        if (string.IsNullOrWhiteSpace(path)) return;
        IsWelcomeOverlayDismissed = false;
        await _workspaceWelcome.OpenWorkspaceAsync(path);
        UpdateWelcomeOverlayState();
    }

    /// <summary>
    /// The flow is: pick a folder, suggest a database named after it, create the workspace at the
    /// chosen path, then open the import dialog on the folder. Cancelling either picker ends it
    /// with nothing changed.
    /// </summary>
    private async Task ImportProjectFromWelcomeAsync()
    {
        var projectFolder = await _filePicker.PickFolderAsync();
        if (string.IsNullOrWhiteSpace(projectFolder)) return;

        // Trailing separators are trimmed because GetFileName returns an empty name for a path
        // that ends in a separator. For example, "C:\data\survey1\" becomes "C:\data\survey1",
        // giving "survey1.tiw" suggested in "C:\data".
        var trimmedFolder = projectFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var defaultName = Path.GetFileName(trimmedFolder);
        // If the folder yields no usable name, the suggested file name falls back to
        // "database.tiw".
        if (string.IsNullOrWhiteSpace(defaultName)) defaultName = "database";
        var saveOptions = new FileSaveOptions
        {
            Title = _l["ProjectExplorer_CreateDatabaseForImport"],
            DefaultFileName = defaultName + ".tiw",
            DefaultExtension = ".tiw",
            DefaultDirectory = Path.GetDirectoryName(trimmedFolder),
            OverwritePrompt = true,
            Patterns = new[] { "*.tiw" }
        };
        var dbPath = await _filePicker.SaveFileAsync(saveOptions);
        if (string.IsNullOrWhiteSpace(dbPath)) return;

        IsWelcomeOverlayDismissed = false;
        var workspaceCreated = await _workspaceWelcome.CreateWorkspaceAtPathAsync(dbPath);
        // If workspace creation fails, the import dialog is not opened and the overlay state is
        // not re-raised.
        if (!workspaceCreated) return;
        UpdateWelcomeOverlayState();

        await _fileImportDialog.ShowAsync(projectFolder);
    }

    private void DismissWelcomeOverlay()
    {
        IsWelcomeOverlayDismissed = true;
        UpdateWelcomeOverlayState();
    }
    
    /// <summary>
    /// Debounces reloads. Every call sets the pending flag, and only the call that flips the
    /// scheduled flag from 0 to 1 runs the loop. Each pass clears pending, waits for the delay, and
    /// loads. A request that arrives during the wait or the load sets pending again, which forces
    /// one more pass. Example: three calls within one delay lead to a single load.
    /// </summary>
    private async Task ScheduleProjectsReloadAsync()
    {
        Interlocked.Exchange(ref _projectsReloadPending, 1);

        if (Interlocked.Exchange(ref _projectsReloadScheduled, 1) == 1) return;

        try
        {
            while (Interlocked.Exchange(ref _projectsReloadPending, 0) == 1)
            {
                await Task.Delay(ReloadDebounceDelayMs);
                await LoadProjectsAsync();
            }
        }
        finally
        {
            // Between the loop's last check and this reset, another call may have set pending and
            // then returned because it saw scheduled == 1. The re-check below starts a new run so
            // that request is not lost.
            Interlocked.Exchange(ref _projectsReloadScheduled, 0);

            if (Interlocked.Exchange(ref _projectsReloadPending, 0) == 1) _ = ScheduleProjectsReloadAsync();
        }
    }

    private void OnDatabaseUpdated()
    {
        _ = ScheduleProjectsReloadAsync();
        _ = ScheduleProfileNodesReloadAsync();
        _ = ScheduleModelNodesReloadAsync();

        // While this view model is persisting basemaps itself, the refresh is skipped so its own
        // write does not cause it to re-read the basemaps it just saved.
        if (!_basemapPersistInFlight)
            _ = RefreshBasemapsFromCurrentWorkspaceAsync();
        else
            _logger.LogDebug("Skipped basemap refresh for a database update caused by our own basemap persist");
    }

    private void OnWorkspacePathPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a CurrentPath change matters here; other workspace property changes are ignored.
        if (e.PropertyName != nameof(IWorkspacePathPort.CurrentPath)) return;
        _logger.LogDebug("Workspace path changed to {Path}", _workspacePath.CurrentPath);
        IsLoadingDatabase = true;
        DatabaseLoadingMessage = _l["ProjectExplorer_OpeningDatabase"];
        // Per-workspace state is cleared before the refresh and reloads are started, so they do
        // not apply hints, removals, API-key prompts or colours from the previous database.
        _dismissedUnavailableBasemapHints.Clear();
        _removedBasemapNames.Clear();
        // Resetting this flag lets the newly opened workspace prompt for API keys again.
        _hasPromptedForApiKeys = false;
        _profileLineColorOverrides.Clear();
        OnPropertyChanged(nameof(DatabasePath));
        OnPropertyChanged(nameof(DatabaseName));
        // Each newly opened workspace makes the welcome overlay eligible again, even if it was
        // dismissed before.
        IsWelcomeOverlayDismissed = false;
        _ = RefreshBasemapsFromCurrentWorkspaceAsync();
        UpdateWelcomeOverlayState();
        _ = ScheduleProjectsReloadAsync();
        _ = ScheduleModelNodesReloadAsync();
        _ = ScheduleProfileNodesReloadAsync();
    }

    /// <summary>
    /// Marshals to the dispatcher before raising <c>PropertyChanged</c> and scheduling
    /// a model node reload.
    /// </summary>
    private void OnInversionJobsCollectionChanged(object? sender, EventArgs e)
    {
        _dispatcher.Post(() =>
        {
            OnPropertyChanged(nameof(HasInversionJobs));
            _ = ScheduleModelNodesReloadAsync();
        });
    }
    
    /// <summary>
    /// Repeated calls return early because of _disposed. Event sources are disconnected first, so
    /// no handler runs against items that are being torn down.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _workspacePath.PropertyChanged -= OnWorkspacePathPropertyChanged;
        _events.Unsubscribe<ImportProgressEvent>(this);
        _events.Unsubscribe<ImportStartedEvent>(this);
        _events.Unsubscribe<BasemapProvidersChangedEvent>(this);
        _events.Unsubscribe<ProfileCreatedEvent>(this);
        _events.Unsubscribe<ProfileDeleteRequestedEvent>(this);
        _events.Unsubscribe<ProfileLineColorChangeRequestedEvent>(this);
        _events.Unsubscribe<CreateProfileDialogRequestedEvent>(this);
        _events.Unsubscribe<ProfileDeletedEvent>(this);
        _events.Unsubscribe<InversionCompletedEvent>(this);
        _events.Unsubscribe<ProjectSelectionChangedEvent>(this);
        _events.Unsubscribe<ProjectGpsZoomRequestedEvent>(this);
        _inversionJobManager.InversionListChanged -= OnInversionJobsCollectionChanged;
        
        _modelNodeChangeSubscription?.Dispose();
        _profileChangeSubscription?.Dispose();
        // Not null-conditional, unlike the two above, because the constructor always assigns this
        // subscription.
        _projectChangeSubscription.Dispose();

        DetachProjectItemHandlers(Projects);
        DetachProfileNodeHandlers(ProfileNodes);

        // Model nodes are both detached and disposed; project items and profile nodes are only
        // detached.
        foreach (var node in ModelNodes)
        {
            DetachModelNodeHandlers(node);
            node.Dispose();
        }
    }
    
    /// <summary>
    /// The _disposed guard stops items that finish loading after Dispose from hooking handlers that
    /// nothing would remove.
    /// </summary>
    private void AttachProjectItemHandlers(ProjectItemViewModel vm)
    {
        if (_disposed) return;
        vm.IsCheckedChanged += OnProjectIsCheckedChanged;
        vm.RemoveRequested += OnProjectRemoveRequested;
        vm.RenameRequested += OnProjectRenameRequested;
        // Compute line-tool availability once per project.
        if (vm.Id > 0) _ = UpdateLineToolAvailabilityAsync(vm.Id, vm);
    }

    /// <summary>
    /// The query runs off the UI thread, and its result is posted to the dispatcher before it is
    /// applied to the item. A failure is logged as a warning and not rethrown, because the caller
    /// discards the task.
    /// </summary>
    private async Task UpdateLineToolAvailabilityAsync(int projectId, ProjectItemViewModel vm)
    {
        try
        {
            var availability = await _lineToolAvailability.ExecuteAsync(projectId);
            _dispatcher.Post(() => vm.ApplyLineToolAvailability(availability));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to compute line-tool availability for project {ProjectId}", projectId);
        }
    }

    /// <summary>
    /// Detaches this view model's handlers from every given project item.
    /// Iterates over a snapshot of the items.
    /// </summary>
    private void DetachProjectItemHandlers(IEnumerable<ProjectItemViewModelBase> items)
    {
        foreach (var item in items.ToList())
            DetachProjectItemHandlers(item);
    }

    /// <summary>
    /// IsCheckedChanged is declared on the base type, while the remove and rename events exist only
    /// on ProjectItemViewModel. This mirrors what AttachProjectItemHandlers hooks, and removing a
    /// handler that was never added has no effect.
    /// </summary>
    private void DetachProjectItemHandlers(ProjectItemViewModelBase item)
    {
        item.IsCheckedChanged -= OnProjectIsCheckedChanged;
        if (item is ProjectItemViewModel itemViewModel)
        {
            itemViewModel.RemoveRequested -= OnProjectRemoveRequested;
            itemViewModel.RenameRequested -= OnProjectRenameRequested;
        }
    }


    /// <summary>
    /// Counterpart of AttachModelNodeHandlers; it is called for each node in Dispose before the
    /// node itself is disposed.
    /// </summary>
    private void DetachModelNodeHandlers(ModelNodeViewModel node) => node.RenameRequested -= OnModelNodeRenameRequested;

    /// <summary>
    /// Hooks only the rename request; the _disposed guard has the same purpose as for project
    /// items.
    /// </summary>
    private void AttachModelNodeHandlers(ModelNodeViewModel node)
    {
        if (_disposed) return;
        node.RenameRequested += OnModelNodeRenameRequested;
    }

    /// <summary>
    /// Detaches this view model's handlers from every given profile node.
    /// Iterates over a snapshot of the nodes.
    /// </summary>
    private void DetachProfileNodeHandlers(IEnumerable<ProfileNodeViewModel> nodes)
    {
        foreach (var node in nodes.ToList())
            DetachProfileNodeHandlers(node);
    }

    /// <summary>
    /// Counterpart of AttachProfileNodeHandlers; it removes the only handler that method adds.
    /// </summary>
    private void DetachProfileNodeHandlers(ProfileNodeViewModel node) => node.RenameRequested -= OnProfileRenameRequested;

    /// <summary>
    /// Like the other Attach helpers, this does nothing after Dispose, so a profile node loaded
    /// late stays unhooked.
    /// </summary>
    private void AttachProfileNodeHandlers(ProfileNodeViewModel node)
    {
        if (_disposed) return;
        node.RenameRequested += OnProfileRenameRequested;
    }
}
