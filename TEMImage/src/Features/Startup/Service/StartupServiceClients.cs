/*
 * Adapters that implement Startup's own domain interfaces by forwarding to services and contracts
 * from other features, so the startup flow depends only on its domain interfaces. Most members
 * pass calls and results straight through. A few add logic: file picking reduces a list to its
 * first path or null, persistence reads and writes a first-run flag in JSON settings, update
 * status is converted to StartupUpdateStatus, and the settings and update dialogs look up their
 * owner window at call time through a delegate. The classes share no state; each holds only the
 * dependencies injected into its constructor.
 */
using Avalonia.Controls;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Presentation.Views;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.DataImport;
using TEMImage.Shared.Contracts.License;
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.Contracts.Updater;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Services.Interfaces;

namespace TEMImage.Features.Startup.Service;

/// <summary>
/// Startup's file-selection port over the cross-feature IFilePickerService.
/// </summary>
public sealed class StartupFileSelectionClient : IStartupFileSelection
{
  private readonly IFilePickerService _filePicker;
  private readonly ILocalizationService _l;

  public StartupFileSelectionClient(IFilePickerService filePicker, ILocalizationService localization)
  {
    _filePicker = filePicker;
    _l = localization;
  }

  /// <summary>
  /// Offers three database extensions and returns the path of the first selected file, or null when
  /// the picker returns null or an empty list, which callers can treat as a cancelled pick.
  /// </summary>
  public async Task<string> PickDatabaseFileAsync(string defaultDirectory = null, CancellationToken ct = default)
  {
    var files = await _filePicker.PickFilesAsync(new FilePickOptions
    {
      Title = _l["Startup_OpenDatabase"],
      Patterns = ["*.tiw", "*.sqlite", "*.db"],
      DefaultDirectory = defaultDirectory
    }, null);
    // The property pattern `{ Count: > 0 }` fails for both a null result and an empty list, so
    // `files[0]` is only read when at least one entry exists.
    return files is { Count: > 0 } ? files[0].Path : null;
  }

  public Task<string> PickImportFolderAsync(CancellationToken ct = default)
    => _filePicker.PickFolderAsync(null);

  /// <summary>
  /// The picker suggests the .tiw extension and the given name and directory, and the overwrite
  /// prompt asks the user before an existing file is replaced; the chosen path, or the picker's
  /// result on cancel, is returned unchanged.
  /// </summary>
  public Task<string> SaveDatabaseFileAsync(string suggestedName, string suggestedDirectory, CancellationToken ct = default)
    => _filePicker.SaveFileAsync(new FileSaveOptions
    {
      Title = _l["ProjectExplorer_CreateDatabaseForImport"],
      DefaultFileName = suggestedName,
      DefaultExtension = ".tiw",
      DefaultDirectory = suggestedDirectory,
      OverwritePrompt = true,
      Patterns = ["*.tiw"]
    }, null);
}

/// <summary>
/// Startup's import-dialog port over the cross-feature IImportDialogContract.
/// </summary>
public sealed class StartupImportDialogClient : IStartupImportDialog
{
  private readonly IImportDialogContract _importDialog;

  public StartupImportDialogClient(IImportDialogContract importDialog)
  {
    _importDialog = importDialog;
  }

  public Task ShowAsync(string initialFolder = null, bool autoPickFolder = false, CancellationToken ct = default)
    => _importDialog.ShowAsync(initialFolder, autoPickFolder, ct);
}

/// <summary>
/// Startup's license port over the cross-feature License contract.
/// </summary>
public sealed class StartupLicenseClient : IStartupLicenseInfo
{
  private readonly ILicenseServiceContract _licenseService;

  public StartupLicenseClient(ILicenseServiceContract licenseService)
  {
    _licenseService = licenseService;
  }

  /// <summary>
  /// Each property reads through to the license service on every access rather than caching, so
  /// values reflect that service's state after RefreshLicenseStateAsync completes.
  /// </summary>
  public bool IsCheckedOut => _licenseService.IsCheckedOut;
  public bool IsLicenseActive => _licenseService.IsLicenseActive;
  public bool IsSupportActive => _licenseService.IsSupportActive;
  public string CustomerName => _licenseService.CustomerName;
  public System.DateTime LicenseExpiry => _licenseService.LicenseExpiry;

  public Task RefreshLicenseStateAsync(CancellationToken ct = default)
    => _licenseService.RefreshLicenseStateAsync(ct);

  public Task ShowLicenseDialogAsync(CancellationToken ct = default)
    => _licenseService.ShowLicenseDialogAsync();
}

/// <summary>
/// Startup's persistence port over the cross-feature ApplicationSettings contract.
/// </summary>
public sealed class StartupPersistenceClient : IStartupPersistence
{
  private const string SettingsKey = "StartupWelcome";
  private const string HasOpenedBeforeKey = "HasOpenedBefore";

  private readonly IJsonSetting _jsonSettings;

  public StartupPersistenceClient(IJsonSetting jsonSettings)
  {
    _jsonSettings = jsonSettings;
  }

  /// <summary>
  /// Returns the flag as it was before marking, so first-run logic fires once. Example: with no
  /// StartupWelcome entry, ReadHasOpenedBefore gives false, MarkAsOpened writes and saves true, and
  /// the call returns false; the next call reads true, skips the write and returns true.
  /// </summary>
  public bool CheckAndMarkHasOpenedBefore()
  {
    bool hasOpened = ReadHasOpenedBefore();
    if (!hasOpened)
    {
      MarkAsOpened();
    }
    return hasOpened;
  }

  /// <summary>
  /// Every unreadable case counts as not opened before: a missing key, a root that is not a JSON
  /// object, a missing property, or a value that is not a boolean. Bad settings therefore lead to
  /// the first-run path instead of an exception.
  /// </summary>
  private bool ReadHasOpenedBefore()
  {
    if (!_jsonSettings.TryGetJsonNode(SettingsKey, out JsonNode root) || root is not JsonObject obj)
    {
      return false;
    }

    JsonNode node = obj[HasOpenedBeforeKey];
    if (node == null)
    {
      return false;
    }

    try
    {
      // The two catches turn a property holding a non-boolean, such as a string or nested object,
      // into false rather than letting the read throw.
      return node.GetValue<bool>();
    }
    catch (InvalidOperationException)
    {
      return false;
    }
    catch (FormatException)
    {
      return false;
    }
  }

  /// <summary>
  /// When a StartupWelcome object already exists, the flag is set on that node directly, which
  /// keeps its other properties. Otherwise the entry is replaced by a new object that holds only
  /// the flag. Save runs in both branches.
  /// </summary>
  private void MarkAsOpened()
  {
    if (_jsonSettings.TryGetJsonNode(SettingsKey, out JsonNode root) && root is JsonObject obj)
    {
      obj[HasOpenedBeforeKey] = true;
    }
    else
    {
      _jsonSettings.SetJsonNode(SettingsKey, new JsonObject
      {
        [HasOpenedBeforeKey] = true
      });
    }

    _jsonSettings.Save("StartupWelcome.HasOpenedBefore");
  }
}

/// <summary>
/// Startup's settings-dialog port over the cross-feature AppSettings contract.
/// </summary>
public sealed class StartupSettingsDialogClient : IStartupSettingsDialog
{
  private readonly IAppSettings _appSettings;
  /// <summary>
  /// Called on each ShowAsync rather than in the constructor, so the owner is whatever window the
  /// delegate returns when the dialog opens; this matters because the client is registered as a
  /// singleton.
  /// </summary>
  private readonly System.Func<Window> _windowLocator;

  public StartupSettingsDialogClient(IAppSettings appSettings, System.Func<Window> windowLocator)
  {
    _appSettings = appSettings;
    _windowLocator = windowLocator;
  }

  public Task ShowAsync(CancellationToken ct = default)
  {
    var owner = _windowLocator();
    return _appSettings.ShowSettingsDialogAsync(owner);
  }
}

/// <summary>
/// Startup's update-dialog port over the cross-feature UpdateDialog contract.
/// </summary>
public sealed class StartupUpdateDialogClient : IStartupUpdateDialog
{
  private readonly IUpdateDialogContract _updateDialog;
  private readonly System.Func<Window> _windowLocator;

  public StartupUpdateDialogClient(IUpdateDialogContract updateDialog, System.Func<Window> windowLocator)
  {
    _updateDialog = updateDialog;
    _windowLocator = windowLocator;
  }

  public Task ShowAsync(CancellationToken ct = default)
  {
    var owner = _windowLocator();
    return _updateDialog.ShowAsync(owner);
  }

  /// <summary>
  /// Awaits the shared update check and copies its allowed version, published version and success
  /// flag, in that order, into the Startup-side status type.
  /// </summary>
  public async Task<StartupUpdateStatus> GetStatusAsync(CancellationToken ct = default)
  {
    UpdateStatusInfo status = await _updateDialog.CheckForUpdatesAsync(ct);
    return new StartupUpdateStatus(status.LatestAllowedVersion, status.LatestPublishedVersion, status.IsSuccessful);
  }
}

/// <summary>
/// Startup's welcome-overlay port over the cross-feature ProjectWelcomeOverlay contract.
/// </summary>
public sealed class StartupWelcomeOverlayClient : IStartupWelcomeOverlay
{
  private readonly IProjectWelcomeOverlayContract _welcomeOverlay;

  public StartupWelcomeOverlayClient(IProjectWelcomeOverlayContract welcomeOverlay)
  {
    _welcomeOverlay = welcomeOverlay;
  }

  public void Dismiss() => _welcomeOverlay.Dismiss();
}

/// <summary>
/// Startup's workspace-actions port over the cross-feature Workspace contract.
/// </summary>
public sealed class StartupWorkspaceClient : IStartupWorkspace
{
  private readonly IWorkspaceActionsContract _workspaceActions;

  public StartupWorkspaceClient(IWorkspaceActionsContract workspaceActions)
  {
    _workspaceActions = workspaceActions;
  }

  /// <summary>
  /// Each workspace method forwards its path and token to the shared contract and returns its
  /// result unchanged, including the Task&lt;bool&gt; outcomes.
  /// </summary>
  public Task<bool> CreateNewWorkspaceAsync(CancellationToken ct = default)
    => _workspaceActions.CreateNewWorkspaceAsync(ct);

  public Task<bool> CreateWorkspaceAndPromptImportAsync(CancellationToken ct = default)
    => _workspaceActions.CreateWorkspaceAndPromptImportAsync(ct);

  public Task<bool> CreateWorkspaceAtPathAsync(string path, CancellationToken ct = default)
    => _workspaceActions.CreateWorkspaceAtPathAsync(path, ct);

  public Task<bool> OpenWorkspaceAsync(string path, CancellationToken ct = default)
    => _workspaceActions.OpenWorkspaceAsync(path, ct);

  public void RemoveRecentWorkspace(string path)
    => _workspaceActions.RemoveRecentWorkspace(path);

  public IReadOnlyList<string> GetRecentWorkspaces()
    => _workspaceActions.GetRecentWorkspaces();
}

/// <summary>
/// Startup's current-workspace-path port over the cross-feature Workspace contract.
/// </summary>
public sealed class StartupWorkspacePathClient : IStartupWorkspacePath
{
  private readonly IWorkspacePathProviderContract _workspacePath;

  public StartupWorkspacePathClient(IWorkspacePathProviderContract workspacePath)
  {
    _workspacePath = workspacePath;
  }

  public string CurrentPath => _workspacePath.CurrentPath;
}
