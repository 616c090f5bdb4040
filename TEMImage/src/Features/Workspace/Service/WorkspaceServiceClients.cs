using System.Collections.ObjectModel;
using System.ComponentModel;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Contracts.DataImport;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.Interfaces;

namespace TEMImage.Features.Workspace.Service;

/// <summary>
/// Workspace's file-selection port over the cross-feature IFilePickerService; workspaces are
/// .tiw files.
/// </summary>
public sealed class WorkspaceFileSelectionClient : IWorkspaceFileSelection
{
    private readonly IFilePickerService _filePicker;

    public WorkspaceFileSelectionClient(IFilePickerService filePicker) => _filePicker = filePicker;

    /// <summary>
    /// Besides .tiw, the picker also accepts .tei, .sqlite and .db files. Only the first picked
    /// file is used.
    /// </summary>
    public async Task<string?> PickWorkspaceFileAsync(string? defaultDirectory = null, CancellationToken ct = default)
    {
        var files = await _filePicker.PickFilesAsync(new FilePickOptions
        {
            Title = Resources.Workspace_PickOpenTitle,
            Patterns = ["*.tiw", "*.tei", "*.sqlite", "*.db"],
            DefaultDirectory = defaultDirectory
        });
        // A null result and an empty list both give null, so callers see one "nothing picked"
        // value.
        return files is { Count: > 0 } ? files[0].Path : null;
    }

    /// <summary>
    /// The save dialog does not ask about overwriting an existing file. ConfirmOverwriteAsync below
    /// is a separate prompt for that case.
    /// </summary>
    public Task<string?> SaveWorkspaceFileAsync(CancellationToken ct = default)
        => _filePicker.SaveFileAsync(new FileSaveOptions
        {
            Title = Resources.Workspace_CreateDialogTitle,
            DefaultExtension = ".tiw",
            OverwritePrompt = false,
            Patterns = ["*.tiw"]
        });
}

/// <summary>
/// Workspace's import-dialog port over the cross-feature IImportDialogContract.
/// </summary>
public sealed class WorkspaceImportDialogClient : IWorkspaceImportDialog
{
    private readonly IImportDialogContract _importDialog;

    public WorkspaceImportDialogClient(IImportDialogContract importDialog) => _importDialog = importDialog;

    /// <summary>
    /// This port always passes null as the contract's first argument.
    /// </summary>
    public Task ShowAsync(bool autoPickFolder = false, CancellationToken ct = default)
        => _importDialog.ShowAsync(null, autoPickFolder, ct);
}

/// <summary>
/// The workspace questions and failure messages, asked through the message dialog. Running
/// inversions are looked up and cancelled through the inversion job contract.
/// </summary>
public sealed class WorkspacePromptClient : IWorkspacePrompts
{
    private readonly IMessageDialog _dialog;
    private readonly IInversionJobManagerContract _inversions;

    public WorkspacePromptClient(IMessageDialog dialog, IInversionJobManagerContract inversions)
    {
        _dialog = dialog;
        _inversions = inversions;
    }

    public Task ShowCreateWorkspaceFailedAsync(string path, string errorMessage, CancellationToken ct = default)
        => _dialog.ShowAsync(Resources.Workspace_FailedToCreateTitle,
            $"{Resources.Workspace_FailedToCreateMessage}\n{path}\n{errorMessage}");

    public Task ShowOpenWorkspaceFailedAsync(string path, string errorMessage, CancellationToken ct = default)
        => _dialog.ShowAsync(Resources.Workspace_FailedToOpenTitle,
            $"{Resources.Workspace_FailedToOpenMessage}\n{path}\n{errorMessage}");

    public Task<bool> ConfirmOverwriteAsync(string path, CancellationToken ct = default)
        => _dialog.ShowConfirmAsync(Resources.Workspace_FileExistsTitle,
            string.Format(Resources.Workspace_FileExistsMessage, path), Resources.Overwrite, Resources.Button_Cancel);

    public Task<bool> ShouldImportAfterCreateAsync(CancellationToken ct = default)
        => _dialog.ShowConfirmAsync(Resources.Startup_ImportData, Resources.Startup_ImportDataDescription,
            Resources.Button_Yes, Resources.Button_No);

    /// <summary>
    /// The action sheet returns the text of the pressed button, so the result is mapped back by
    /// comparing it with the same resource strings used as labels.
    /// </summary>
    public async Task<MissingWorkspaceAction> ChooseMissingWorkspaceActionAsync(string missingPath, CancellationToken ct = default)
    {
        var choice = await _dialog.ShowActionSheetAsync(Resources.Startup_DatabaseNotFoundTitle,
            $"{Resources.Startup_DatabaseNotFoundMessage}\n{missingPath}", Resources.Button_Cancel, null,
            Resources.Startup_BrowseForFile, Resources.Startup_CreateNewDatabase, Resources.Startup_RemoveFromList);

        // The checks run in order. If two labels translate to the same text, the first match wins.
        // Any other result, including null, means Cancel.
        if (choice == Resources.Startup_BrowseForFile) return MissingWorkspaceAction.BrowseForFile;
        if (choice == Resources.Startup_CreateNewDatabase) return MissingWorkspaceAction.CreateNewWorkspace;
        if (choice == Resources.Startup_RemoveFromList) return MissingWorkspaceAction.RemoveFromList;
        return MissingWorkspaceAction.Cancel;
    }

    /// <summary>
    /// Only accepting the dialog continues in place. Any false result from the dialog means a new
    /// copy.
    /// </summary>
    public async Task<WorkspaceMigrationAction> ChooseMigrationActionAsync(CancellationToken ct = default)
        => await _dialog.ShowConfirmAsync(Resources.Workspace_MigrationNeededTitle, Resources.Workspace_MigrationNeededMessage,
            Resources.Workspace_MigrationContinue, Resources.Workspace_MigrationToNewFile)
            ? WorkspaceMigrationAction.ContinueInPlace
            : WorkspaceMigrationAction.CreateNewCopy;

    public Task<bool> ConfirmLegacyMigrationAsync(CancellationToken ct = default)
        => _dialog.ShowConfirmAsync(Resources.Workspace_LegacyImportTitle, Resources.Workspace_LegacyImportMessage,
            Resources.Workspace_LegacyImportConfirm, Resources.Button_Cancel);

    /// <summary>True at once when no inversion is running.</summary>
    public async Task<bool> ConfirmDiscardRunningInversionsAsync(CancellationToken ct = default)
        => !_inversions.AnyRunningInversions()
           || await _dialog.ShowConfirmAsync(Resources.Workspace_SwitchRunningInversionsTitle,
               Resources.Workspace_SwitchRunningInversionsMessage, Resources.Workspace_SwitchAndCancelInversions,
               Resources.Button_Cancel);

    public Task CancelRunningInversionsAsync(CancellationToken ct = default)
        => _inversions.CancelAllRunningInversionsAsync();
}

/// <summary>
/// Raises CurrentPathChanged whenever the current workspace path of the provider changes.
/// </summary>
public sealed class WorkspacePathChangesClient : IWorkspacePathChanges
{
    private readonly IWorkspacePathProviderContract _provider;

    /// <summary>
    /// The handler is attached at construction, so changes are reported only from then on.
    /// </summary>
    public WorkspacePathChangesClient(IWorkspacePathProviderContract provider)
    {
        _provider = provider;
        _provider.PropertyChanged += OnProviderPropertyChanged;
    }

    public event EventHandler? CurrentPathChanged;

    /// <summary>
    /// A null provider path reads as an empty string.
    /// </summary>
    public string CurrentPath => _provider.CurrentPath ?? string.Empty;

    private void OnProviderPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a CurrentPath notification raises the event. A null or empty property name does not
        // match, so it raises nothing.
        if (e.PropertyName == nameof(IWorkspacePathProviderContract.CurrentPath))
            CurrentPathChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// The projects of the open workspace, as the Projects feature lists them.
/// </summary>
public sealed class RestorableProjectsClient : IRestorableProjects
{
    private readonly IProjectListContract _projects;

    public RestorableProjectsClient(IProjectListContract projects) => _projects = projects;

    /// <summary>
    /// Id, Name and IsChecked are copied into a new list, in the order the contract returns the
    /// projects.
    /// </summary>
    public async Task<IReadOnlyList<RestorableProject>> GetAllAsync(CancellationToken ct = default)
        => (await _projects.GetAllProjectsAsync())
            .Select(project => new RestorableProject(project.Id, project.Name, project.IsChecked))
            .ToList();
}

/// <summary>
/// The workspace actions as other features reach them.
/// </summary>
public sealed class WorkspaceActionsProvider : IWorkspaceActionsContract
{
    private readonly IWorkspaceActions _actions;

    public WorkspaceActionsProvider(IWorkspaceActions actions) => _actions = actions;

    public ObservableCollection<string> RecentWorkspacePaths => _actions.RecentWorkspacePaths;
    public Task<bool> CreateNewWorkspaceAsync(CancellationToken ct = default) => _actions.CreateNewWorkspaceAsync(ct);
    public Task<bool> CreateWorkspaceAtPathAsync(string path, CancellationToken ct = default) => _actions.CreateWorkspaceAtPathAsync(path, ct);
    public Task OpenExistingWorkspaceAsync(CancellationToken ct = default) => _actions.OpenExistingWorkspaceAsync(ct);
    public Task OpenExistingWorkspaceAsync(string defaultDirectory, CancellationToken ct = default) => _actions.OpenExistingWorkspaceAsync(defaultDirectory, ct);
    public Task<bool> OpenWorkspaceAsync(string path, CancellationToken ct = default) => _actions.OpenWorkspaceAsync(path, ct);
    public Task<bool> CreateWorkspaceAndPromptImportAsync(CancellationToken ct = default) => _actions.CreateWorkspaceAndPromptImportAsync(ct);
    public Task HandleMissingWorkspaceAsync(string missingPath, CancellationToken ct = default) => _actions.HandleMissingWorkspaceAsync(missingPath, ct);
    public void ClearRecentWorkspaces() => _actions.ClearRecentWorkspaces();
    public void RemoveRecentWorkspace(string path) => _actions.RemoveRecentWorkspace(path);
    public IReadOnlyList<string> GetRecentWorkspaces() => _actions.GetRecentWorkspaces();
}

/// <summary>
/// The database's hook for a newly connected file: it becomes the workspace reopened at the next
/// start.
/// </summary>
public sealed class WorkspacePathUpdater : IWorkspacePathUpdater
{
    private readonly IWorkspaceHistory _history;

    public WorkspacePathUpdater(IWorkspaceHistory history) => _history = history;

    /// <summary>
    /// Each call overwrites the stored last path, so the most recently connected file wins.
    /// </summary>
    public void UpdateWorkspacePath(string path) => _history.SetLastWorkspacePath(path);
}
