/*
 * Backs the main window. It turns menu and toolbar commands into calls on dialog and workspace
 * contracts, and keeps the window title, the top-panel database text and the recent-workspace menu
 * in step with the current workspace path and the UI culture. The constructor stores its
 * dependencies, builds the commands and subscribes to path, culture and recent-list changes. Each
 * of those changes leads back to a small set of refresh methods. Every recent-list refresh
 * rebuilds the menu at once with all entries marked available. It then starts a background disk
 * check, which rebuilds the menu again only if it is still the newest check and at least one path
 * is missing. Launches of external processes (file manager, mail client, browser) catch and log
 * their failures instead of throwing.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Collections.Generic;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Lang;
using TEMImage.Shared.Contracts.BulkProcessing;
using TEMImage.Shared.Contracts.DataImport;
using TEMImage.Shared.Contracts.DigitalElevationModel;
using TEMImage.Shared.Contracts.Export;
using TEMImage.Shared.Contracts.License;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Contracts.SingleSounding;
using TEMImage.Shared.Contracts.Updater;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI.ContextMenu;
using TEMImage.Shared.UI.ViewModels;
using TEMImage.Shared.UI.Views.ProcessingSection;
using TEMImage.Shared.Utilities;

namespace TEMImage.Shared.UI.Pages.Main;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Localization key holding the user guide address; it is also written into the warning log so
    /// a bad entry can be traced to its resource.
    /// </summary>
    private const string UserGuideUrlKey = "Startup_UserGuideUrl";
    private readonly IImportDialogContract _dataImportDialog;
    private readonly IBasemapManagerDialogService _basemapDialog;
    private readonly IExportDialogContract _exportDialog;
    private readonly ILicenseServiceContract _licenseService;
    private readonly IAppSettings _applicationSettings;
    private readonly IWorkspacePathProviderContract _currentWorkspace;
    private readonly IWorkspaceActionsContract _workspaceActions;
    private readonly IEventSystem _events;
    private readonly ILogger<MainWindowViewModel> _logger;
    private readonly IDigitalElevationModelDialogContract _digitalElevationModelDialog;
    private readonly IBulkProcessingDialogContract _advancedProcessingDialog;
    private readonly ILocalizationService _l;
    private readonly IMessageDialog _messageDialog;
    private readonly IUpdateDialogContract _updateDialog;
    /// <summary>
    /// Concrete manager used only by OpenNewPlottingWindowCommand to open an extra plotting window.
    /// </summary>
    private readonly PlottingWindowManager _plottingWindowManager;
    private readonly ISingleSoundingDialogContract _singleSoundingDialog;

    /// <summary>
    /// Completes once the recent-workspace menu has been built and any
    /// unavailable workspaces have been marked.
    /// </summary>
    internal Task RecentWorkspacesChecked { get; private set; } = Task.CompletedTask;

    // Guards against a slow background existence check overwriting a newer menu build.
    private int _recentWorkspaceCheckVersion;

    public ProjectExplorerViewModel ProjectExplorerVM { get; }

    /// <summary>
    /// The ObservableProperty attribute generates a public IsPaneOpen property that raises change
    /// notification; the pane starts open.
    /// </summary>
    [ObservableProperty]
    private bool isPaneOpen = true;

    /// <summary>
    /// Window-typed commands receive the owner window as their parameter, though several of the
    /// lambdas below discard it.
    /// </summary>
    public IAsyncRelayCommand<Window> ImportFolderCommand { get; }
    public IRelayCommand<Window> ChangeWorkspaceCommand { get; }
    public IRelayCommand<Window> NewDatabaseCommand { get; }
    public IAsyncRelayCommand<Window> OpenDatabaseCommand { get; }
    public IRelayCommand<Window> OpenSettingsDialogCommand { get; }
    public IAsyncRelayCommand<Window> OpenBasemapManagerCommand { get; }
    public IAsyncRelayCommand<Window> ExportDataCommand { get; }
    public IAsyncRelayCommand<Window> ExportModelCommand { get; }
    public IAsyncRelayCommand<Window> ShowLicenseSettings { get; }
    public IAsyncRelayCommand<Window> ShowUpdateDialogCommand { get; }
    public IAsyncRelayCommand ApplyDEMCommand { get; }
    public IAsyncRelayCommand OpenBulkProcessingCommand { get; }
    public IRelayCommand OpenDatabaseInExplorerCommand { get; }
    public IRelayCommand OpenUserGuideCommand { get; }
    public IRelayCommand ContactSupportCommand { get; }
    public IRelayCommand OpenNewPlottingWindowCommand { get; }
    public IAsyncRelayCommand OpenSingleSoundingCommand { get; }
    /// <summary>
    /// Derived from the collection and not notified on its own; BuildRecentWorkspaceMenu raises it
    /// by hand after replacing the collection.
    /// </summary>
    public bool HasRecentWorkspaces => RecentWorkspaceMenuItems.Any();

    // "…" marks a menu item that opens a dialog.
    public string ProviderSettingsMenuHeader => MenuText.WithEllipsis(_l["ProjectExplorer_ProviderSettings"]);
    public string CheckForUpdatesMenuHeader => MenuText.WithEllipsis(_l["Updater_CheckForUpdateButton"]);
    public string ThirdPartyLicensesMenuHeader => MenuText.WithEllipsis(_l["Menu_ThirdPartyLicenses"]);

    /// <summary>
    /// Null, empty or whitespace paths fall back to the localized "no database" text. Both the
    /// path-change handler and the culture-change handler raise its notification.
    /// </summary>
    public string TopPanelDatabaseStatus
    {
        get
        {
            string? path = _currentWorkspace.CurrentPath;
            return string.IsNullOrWhiteSpace(path) ? _l["ProjectExplorer_NoDatabaseLoaded"] : path;
        }
    }

    /// <summary>
    /// Always replaced wholesale rather than edited in place, so the generated setter's
    /// notification is what refreshes the bound menu.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<RecentWorkspaceMenuItem> recentWorkspaceMenuItems = new();
    /// <summary>
    /// The resource default is overwritten in the constructor with the localized MainWindow_Title.
    /// </summary>
    [ObservableProperty]
    private string windowTitle = Resources.App_Title;
    /// <summary>
    /// Generates ShowAuxPlot with change notification; it starts hidden.
    /// </summary>
    [ObservableProperty]
    private bool showAuxPlot = false;

    public MainWindowViewModel(
        ProjectExplorerViewModel projectExplorer,
        IImportDialogContract dataImportDialog,
        IBasemapManagerDialogService basemapDialog,
        IAppSettings applicationSettings,
        ILicenseServiceContract licenseService,
        IExportDialogContract exportDialog,
        IWorkspacePathProviderContract currentWorkspace,
        IWorkspaceActionsContract workspaceActions,
        IEventSystem events,
        ILogger<MainWindowViewModel> logger,
        IDigitalElevationModelDialogContract digitalElevationModelDialog,
        ILocalizationService localization,
        IMessageDialog messageDialog,
        IUpdateDialogContract updateDialog,
        PlottingWindowManager plottingWindowManager,
        IBulkProcessingDialogContract advancedProcessingDialog,
        ISingleSoundingDialogContract singleSoundingDialog)
    {
        ProjectExplorerVM = projectExplorer;
        _dataImportDialog = dataImportDialog;
        _basemapDialog = basemapDialog;
        _applicationSettings = applicationSettings;
        _licenseService = licenseService;
        _exportDialog = exportDialog;
        _digitalElevationModelDialog = digitalElevationModelDialog;
        _advancedProcessingDialog = advancedProcessingDialog;
        _currentWorkspace = currentWorkspace;
        _workspaceActions = workspaceActions;
        _events = events;
        _logger = logger;
        _l = localization;
        _messageDialog = messageDialog;
        _updateDialog = updateDialog;
        _plottingWindowManager = plottingWindowManager;
        _singleSoundingDialog = singleSoundingDialog;
        // Replaces the static resource default with the culture-specific title before any
        // workspace is known.
        WindowTitle = _l["MainWindow_Title"];

        ImportFolderCommand = new AsyncRelayCommand<Window>(_ => _dataImportDialog.ShowAsync());

        NewDatabaseCommand = new AsyncRelayCommand<Window>(CreateNewDatabase);
        OpenDatabaseCommand = new AsyncRelayCommand<Window>(OpenExistingDatabase);
        // Same command instance as OpenDatabaseCommand, so both menu entries run
        // OpenExistingDatabase and share one running state.
        ChangeWorkspaceCommand = OpenDatabaseCommand;
        OpenSettingsDialogCommand = new AsyncRelayCommand<Window>(owner => _applicationSettings.ShowSettingsDialogAsync(owner));
        OpenBasemapManagerCommand = new AsyncRelayCommand<Window>(_ => _basemapDialog.ShowAsync());
        // The can-execute predicate is re-read only when NotifyCanExecuteChanged is called, which
        // happens on CurrentPath changes. OpenDatabaseInExplorer therefore checks the file again
        // itself.
        OpenDatabaseInExplorerCommand = new RelayCommand(OpenDatabaseInExplorer, CanOpenDatabaseInExplorer);
        ExportDataCommand = new AsyncRelayCommand<Window>(owner => _exportDialog.ShowDataExportAsync(owner));
        ExportModelCommand = new AsyncRelayCommand<Window>(owner => _exportDialog.ShowModelExportAsync(owner));
        ShowLicenseSettings = new AsyncRelayCommand<Window>(_ => _licenseService.ShowLicenseDialogAsync());
        ShowUpdateDialogCommand = new AsyncRelayCommand<Window>(owner => _updateDialog.ShowAsync(owner));
        ApplyDEMCommand = new AsyncRelayCommand(() => _digitalElevationModelDialog.ShowAsync());
        OpenBulkProcessingCommand = new AsyncRelayCommand(() => _advancedProcessingDialog.ShowAsync());
        // Only CurrentPath changes matter here: title, status text and the explorer command's
        // enabled state all depend on that path.
        _currentWorkspace.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IWorkspacePathProviderContract.CurrentPath))
            {
                UpdateWindowTitle();
                OnPropertyChanged(nameof(TopPanelDatabaseStatus));
                OpenDatabaseInExplorerCommand.NotifyCanExecuteChanged();
            }
        };

        // Titles and menu headers are read from the localization service when they are fetched, so
        // a culture switch only needs change notifications to re-read them.
        _l.CultureChanged += (_, __) =>
        {
            UpdateWindowTitle();
            OnPropertyChanged(nameof(TopPanelDatabaseStatus));
            OnPropertyChanged(nameof(ProviderSettingsMenuHeader));
            OnPropertyChanged(nameof(CheckForUpdatesMenuHeader));
            OnPropertyChanged(nameof(ThirdPartyLicensesMenuHeader));
        };

        // Any change to the stored recent paths triggers a full menu rebuild plus a new existence
        // check.
        _workspaceActions.RecentWorkspacePaths.CollectionChanged += (_, _) => RefreshRecentWorkspaces();
        OpenUserGuideCommand = new RelayCommand(OpenUserGuide);
        ContactSupportCommand = new RelayCommand(OpenContactSupport);
        OpenNewPlottingWindowCommand = new RelayCommand(
            () => _plottingWindowManager.OpenNew());
        OpenSingleSoundingCommand = new AsyncRelayCommand(OpenSingleSounding);

        // Builds the menu once at startup, so it is populated before any recent-list change
        // arrives.
        RefreshRecentWorkspaces();
    }
    private void UpdateWindowTitle()
    {
        // With a workspace loaded, the title is formatted from App_TitleWithWorkspace with the
        // full path inserted.
        WindowTitle = string.IsNullOrWhiteSpace(_currentWorkspace.CurrentPath)
            ? _l["MainWindow_Title"]
            : _l.GetString("App_TitleWithWorkspace", _currentWorkspace.CurrentPath!);
    }

    private Task OpenSingleSounding()
    {
        int projectId = ProjectExplorerVM.ActiveProjectId;
        // An id of zero or below means no project is active; the command then completes without
        // opening a dialog.
        if (projectId <= 0)
        {
            return Task.CompletedTask;
        }

        return _singleSoundingDialog.ShowForProjectAsync(projectId);
    }

    private void RefreshRecentWorkspaces()
    {
        // Only the first ten entries returned are shown in the menu.
        List<string> recent = _workspaceActions.GetRecentWorkspaces().Take(10).ToList();
        // Passing null marks every entry as existing, so the menu appears at once without waiting
        // for disk checks.
        BuildRecentWorkspaceMenu(recent, null);
        // The pre-incremented version tags this check. For example, refresh A takes version 1 and
        // refresh B takes version 2 before A's check finishes; A then sees 1 ≠ 2 and discards its
        // result. The exposed task is always the newest check.
        RecentWorkspacesChecked = MarkMissingRecentWorkspacesAsync(recent, version: ++_recentWorkspaceCheckVersion);
    }

    private async Task MarkMissingRecentWorkspacesAsync(List<string> recent, int version)
    {
        // The result is read by index, one flag per path in the same order as recent.
        bool[] exists = await FileAvailability.ExistAsync(recent);
        // Skip the rebuild when a newer refresh has started, or when every path exists, since the
        // first build already marked them all available.
        if (version != _recentWorkspaceCheckVersion ||
            !System.Linq.Enumerable.Contains(exists, false))
        {
            return;
        }

        // The second build flags missing entries and adds the "clear unavailable" action.
        BuildRecentWorkspaceMenu(recent, exists);
    }

    private void BuildRecentWorkspaceMenu(
        IReadOnlyList<string> recent,
        IReadOnlyList<bool>? exists)
    {
        // Layout: one item per path, then a "-" entry, then an optional "clear unavailable" item,
        // then "clear all". Example: three paths with the second missing give 3 + 1 + 1 + 1 = 6
        // items. An empty list gives an empty collection.
        ObservableCollection<RecentWorkspaceMenuItem> items = new();
        for (int i = 0; i < recent.Count; i++)
        {
            // Each entry gets its own command bound to OpenRecentWorkspace, with the path as its
            // parameter; Exists stays true when no flags are supplied.
            items.Add(new RecentWorkspaceMenuItem
            {
                Header = recent[i],
                Command = new AsyncRelayCommand<string>(OpenRecentWorkspace),
                CommandParameter = recent[i],
                Exists = exists is null || exists[i]
            });
        }

        if (items.Count > 0)
        {
            // The "-" entry has no command and no parameter and sits between the paths and the
            // clear actions.
            items.Add(new RecentWorkspaceMenuItem { Header = "-", Command = null, CommandParameter = null });

            // Offered only after a disk check has found at least one missing path.
            if (exists is not null && exists.Contains(false))
            {
                items.Add(new RecentWorkspaceMenuItem
                {
                    Header = _l["Menu_ClearUnavailableRecent"],
                    Command = new AsyncRelayCommand(ClearUnavailableWorkspacesAsync),
                    CommandParameter = null
                });
            }

            items.Add(new RecentWorkspaceMenuItem
            {
                Header = _l["Menu_ClearRecentFiles"],
                Command = new AsyncRelayCommand(ClearRecentWorkspacesAsync),
                CommandParameter = null
            });
        }

        // Assigning a new collection lets the generated setter notify the view, and
        // HasRecentWorkspaces must be raised by hand because it is derived.
        RecentWorkspaceMenuItems = items;
        OnPropertyChanged(nameof(HasRecentWorkspaces));
    }

    private async Task ClearUnavailableWorkspacesAsync()
    {
        // The list is re-read and checked again at click time, not taken from the menu flags. This
        // covers entries beyond the first ten and files restored since the menu was built.
        List<string> recent = _workspaceActions.GetRecentWorkspaces().ToList();
        bool[] exists = await FileAvailability.ExistAsync(recent);
        for (int i = 0; i < recent.Count; i++)
        {
            if (!exists[i])
            {
                _workspaceActions.RemoveRecentWorkspace(recent[i]);
            }
        }
    }

    private void RemoveRecentWorkspace(string? path)
    {
        // Blank or null paths are ignored instead of being passed to the workspace actions.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        _workspaceActions.RemoveRecentWorkspace(path);
    }

    private async Task OpenRecentWorkspace(string? path)
    {
        // A null or blank command parameter opens nothing.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        await _workspaceActions.OpenWorkspaceAsync(path);
    }

    private async Task ClearRecentWorkspacesAsync()
    {
        bool confirmed = await _messageDialog.ShowConfirmAsync(
                        _l["Menu_ClearRecentConfirmTitle"],
                        _l["Menu_ClearRecentConfirmMessage"],
                        _l["Menu_ClearRecentFiles"],
                        _l["Button_Cancel"]);

        // Cancelling the confirmation leaves the recent list untouched.
        if (!confirmed)
        {
            return;
        }

        _workspaceActions.ClearRecentWorkspaces();
    }

    private bool CanOpenDatabaseInExplorer()
    {
        string? path = _currentWorkspace.CurrentPath;
        // Enabled only when a path is set and the file is present on disk at the moment the
        // predicate is evaluated.
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }

    // Reveals the database file in the OS file manager with the file selected.
    private void OpenDatabaseInExplorer()
    {
        string? path = _currentWorkspace.CurrentPath;
        // Re-checked because the file may have been removed since CanExecute was last evaluated.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            _logger.LogWarning("Cannot open database location: file {FilePath} does not exist", path);
            return;
        }

        try
        {
            // The directory is used only on Linux, where xdg-open opens the folder without
            // selecting the file.
            string? directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
            {
                _logger.LogWarning("Cannot determine the directory of database {FilePath}", path);
                return;
            }

            // Windows selects the file through explorer's /select switch and macOS reveals it with
            // open -R. On any other platform nothing is launched and nothing is logged.
            if (OperatingSystem.IsWindows())
            {
                // explorer.exe ignores its exit code (0/1 are reused), so
                // start-failures are all that can be caught here.
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            }
            else if (OperatingSystem.IsMacOS())
            {
                // The argument-list overload passes the path as a single argument, so spaces in it
                // need no manual quoting.
                Process.Start("open", new[] { "-R", path });
            }
            else if (OperatingSystem.IsLinux())
            {
                Process.Start("xdg-open", new[] { directory });
            }
        }
        catch (Exception ex)
        {
            // Failures to start the process are logged and swallowed, so the menu action never
            // throws into the UI.
            _logger.LogError(ex, "Failed to open database location in file explorer");
        }
    }

    private async Task CreateNewDatabase(Window? owner)
    {
        // The owner window is not used; workspace creation and the follow-up import prompt are
        // handled by the workspace actions.
        await _workspaceActions.CreateWorkspaceAndPromptImportAsync();
    }

    private Task OpenExistingDatabase(Window? owner)
    {
        return _workspaceActions.OpenExistingWorkspaceAsync();
    }

    private void OpenContactSupport()
    {
        try
        {
            // The mail address comes from localization, and shell execution lets the OS default
            // handler open the mail URI.
            Process.Start(new ProcessStartInfo
            {
                FileName = _l["Menu_ContactSupportMailToUri"],
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open mail client for contact support");
        }
    }

    private void OpenUserGuide()
    {
        // The address comes from the localization dictionary, so it can differ per culture.
        string userGuideUrl = _l[UserGuideUrlKey];

        // Only http(s) is accepted: the URL comes from a runtime dictionary, so
        // never hand an arbitrary scheme (ftp:, file:, custom schemes) to the OS.
        if (!Uri.TryCreate(userGuideUrl, UriKind.Absolute, out Uri? userGuideUri)
            || (userGuideUri.Scheme != Uri.UriSchemeHttps && userGuideUri.Scheme != Uri.UriSchemeHttp))
        {
            // Addresses that are not absolute, or whose scheme is not http or https, are logged
            // and skipped without any launch.
            _logger.LogWarning("User guide URL {UserGuideUrl} from resource {ResourceKey} is not a valid HTTP(S) address", userGuideUrl, UserGuideUrlKey);
            return;
        }

        try
        {
            // AbsoluteUri hands the shell the parsed, normalized form of the address, not the raw
            // resource text.
            Process.Start(new ProcessStartInfo
            {
                FileName = userGuideUri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // A missing browser or shell handler is logged instead of being thrown.
            _logger.LogError(ex, "Failed to open User Guide at {UserGuideUrl}", userGuideUri);
        }
    }


}

/// <summary>
/// Plain bindable record for one recent-menu entry. Paths, the separator and the clear actions
/// share this shape; non-path entries carry a null parameter and keep Exists at true.
/// </summary>
public class RecentWorkspaceMenuItem
{
    public string? Header { get; set; }
    /// <summary>
    /// Null for the separator entry, so it has nothing to run.
    /// </summary>
    public ICommand? Command { get; set; }
    public object? CommandParameter { get; set; }
    // False when the workspace file no longer exists.
    public bool Exists { get; set; } = true;
}
