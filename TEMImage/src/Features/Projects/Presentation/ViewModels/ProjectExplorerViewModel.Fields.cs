/*
 * Holds the explorer's fields and two helpers that run after a project reload.
 * ApplyProjectsSnapshot swaps in the new rows, moves the item handlers from the old rows to the
 * new ones and reselects the active project by Id. TryApplyPendingPostImportSelection then selects
 * a newly imported project by name once it appears. Project, model node and profile reloads each
 * have their own scheduled and pending counters, so each kind is debounced on its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Features.Projects.Presentation.Dialogs;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

/// <summary>
/// The explorer's services, as the constructor receives them, and its state: the selections,
/// the loading flags, and the counters that gather bursts of change notifications into one reload.
/// </summary>
public partial class ProjectExplorerViewModel
{
    /// <summary>How long a reload waits for further change notifications before it runs.</summary>
    private const int ReloadDebounceDelayMs = 250;

    private readonly IGetProjectsUseCase _getProjects;
    private readonly IGetLineToolAvailabilityUseCase _lineToolAvailability;
    private readonly IUpdateProjectCheckedStatusUseCase _updateChecked;
    private readonly IDeleteProjectUseCase _deleteProject;
    private readonly IDeleteProjectsUseCase _deleteProjects;
    private readonly IDeleteModelNodesUseCase _deleteModelNodes;
    private readonly IDeleteProfilesUseCase _deleteProfiles;
    private readonly IUpdateProjectUseCase _updateProjectUseCase;
    private readonly IFileImportDialogPort _fileImportDialog;
    /// <summary>
    /// Nullable, unlike most services here, so code that uses it must allow for its absence.
    /// </summary>
    private readonly IFileImportService? _fileImportService;
    private readonly ISingleSoundingDialog _singleSoundingDialog;
    private readonly IReprocessDialogPort _reprocessDialog;
    private readonly IDigitalElevationModelDialogPort _digitalElevationModelDialog;
    private readonly IOpenInversionDialogUseCase _inversionDialog;
    private readonly IProjectModelNodeData _modelNodeData;
    private readonly IEventSystem _events;
    private readonly IActiveProject _selection;
    private readonly IProjectsMapVisibility _mapVisibility;
    private readonly ILineSearchRadiusDialogPort _lineSearchRadiusDialog;
    private readonly ISettingReader<LineToolsSettings> _lineToolsSettings;
    private readonly ISettingReader<AppearanceSettings>? _appearanceSettings;
    private readonly IBaseMapOptionsPort _baseMapOptionsPort;
    private readonly IProjectMapCustomizationPort _mapCustomizationPort;
    private readonly IMapPointsEditorDialog _mapPointsEditorDialog;
    private readonly ICreateProfileDialogPort _createProfileDialog;
    private readonly IResistivityGridSetPort _gridSetPort;
    private readonly IMeanResistivityMapsProgressDialogPort _meanResistivityMapsProgressDialogPort;
    private readonly IProjectProfileData _profileData;
    private readonly ILocalizationService _l;
    private readonly IDispatcher _dispatcher;
    private readonly IMessageDialog _dialogs;
    private readonly IFilePickerService _filePicker;
    private readonly IWorkspacePathPort _workspacePath;
    private readonly IWorkspaceWelcomePort _workspaceWelcome;
    private readonly IBasemapManagerDialogService _basemapManagerDialog;
    private readonly ILogger<ProjectExplorerViewModel> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ProjectItemViewModel> _projectItemLogger;
    private readonly IExportDialog _exportDialog;
    private readonly IInversionJobManagerPort _inversionJobManager;
    private readonly IResistivityMapOpacityPort _opacityService;
    /// <summary>
    /// Declared with null! and not readonly, so it must be assigned before first use.
    /// </summary>
    private IReorderListItemsUseCase _reorderUseCase = null!;

    private IDisposable? _modelNodeChangeSubscription;
    private IDisposable? _profileChangeSubscription;
    /// <summary>
    /// Also null! until assigned.
    /// </summary>
    private IDisposable _projectChangeSubscription = null!;

    /// <summary>
    /// CommunityToolkit generates a public notifying property from each of these fields, for
    /// example IsLoadingDatabase.
    /// </summary>
    [ObservableProperty] private bool _isLoadingDatabase;
    [ObservableProperty] private bool _isLoadingProjects;
    [ObservableProperty] private bool _isWelcomeOverlayDismissed;
    [ObservableProperty] private int _selectedTabIndex;

    private int _activeProjectId;
    private int? _activeImportProjectId;
    private bool _canBulkDelete;
    private BasemapListItemViewModel? _selectedBasemap;
    private ProjectItemViewModelBase? _selectedProject;
    private ModelNodeViewModel? _selectedModelNode;
    private ProfileNodeViewModel? _selectedProfile;
    private string? _lastLoadedWorkspacePath;
    /// <summary>The project an import just finished for; selected once the reload lists it.</summary>
    private string? _pendingPostImportProjectName;
    private bool _disposed;

    private bool _suppressBasemapEvents;
    private bool _basemapPersistInFlight;
    private bool _isPromptingForApiKeys;
    private bool _hasPromptedForApiKeys;
    private bool _addAllProvidersToProjectAfterApiKeyPrompt;

    /// <summary>Set to 1 while a reload is scheduled or wanted again; swapped atomically.</summary>
    private int _projectsReloadScheduled;
    /// <summary>
    /// Each reload kind has its own scheduled and pending pair, so a burst of one kind does not
    /// delay the others.
    /// </summary>
    private int _projectsReloadPending;
    private int _modelNodesReloadScheduled;
    private int _modelNodesReloadPending;
    private int _profileNodesReloadScheduled;
    private int _profileNodesReloadPending;

    /// <summary>
    /// Replaces the listed projects with a freshly loaded list, hands the new rows this view
    /// model's handlers and keeps the active project selected.
    /// </summary>
    private void ApplyProjectsSnapshot(IReadOnlyList<ProjectItemViewModel> projects)
    {
        // Handlers are detached before the old rows are cleared, so discarded rows stop calling
        // into this view model; each new row is wired before it is added.
        DetachProjectItemHandlers(Projects);
        Projects.Clear();
        foreach (var project in projects)
        {
            AttachProjectItemHandlers(project);
            Projects.Add(project);
        }
        // Matched by Id because the rows are new instances; this becomes null when the active
        // project is not in the list.
        SelectedProject = Projects.FirstOrDefault(project => project.Id == ActiveProjectId);
    }

    /// <summary>Selects the project an import just finished for, once the list holds it.</summary>
    private void TryApplyPendingPostImportSelection()
    {
        if (_pendingPostImportProjectName is null)
            return;

        // Only rows with a positive Id count. If names repeat, the first matching row wins, and
        // when there is no match the name stays pending for the next reload.
        var imported = Projects.FirstOrDefault(project => project.Id > 0 && project.Name == _pendingPostImportProjectName);
        if (imported is null)
            return;

        // Cleared before SetActiveProject, so a reload that runs during selection cannot select
        // the same import again.
        _pendingPostImportProjectName = null;
        SetActiveProject(imported.Id);
    }
}
