/*
 * Drives a startup welcome screen. Its commands hand work to injected use cases for creating,
 * opening or importing a workspace, or opening a recent one. When a use case returns true, the
 * command reloads the recent list and raises CloseRequested with true. License, version and update
 * status are held in generated observable properties, and the OnXChanged hooks at the bottom
 * re-raise notifications for the computed properties built from them. Update status and
 * recent-file existence are fetched asynchronously, and each uses a counter so that only the
 * newest request may change state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI.MessageDialogs;
using TEMImage.Shared.UI.MessageDialogs.ViewModels;
using TEMImage.Shared.Utilities;

namespace TEMImage.Features.Startup.Presentation.ViewModels;

public partial class StartupWelcomeViewModel : ObservableObject
{
    /// <summary>
    /// Use-case and service dependencies, each supplied once through the constructor and never
    /// reassigned.
    /// </summary>
    private readonly ICreateDatabaseUseCase _createDatabase;
    private readonly IOpenDatabaseUseCase _openDatabase;
    private readonly IImportProjectUseCase _importProject;
    private readonly IContinueWithoutDatabaseUseCase _continueWithoutDatabase;
    private readonly IOpenSettingsUseCase _openSettings;
    private readonly IOpenLicenseUseCase _openLicense;
    private readonly ICheckForUpdatesUseCase _checkForUpdates;
    private readonly IOpenRecentDatabaseUseCase _openRecentDatabase;
    private readonly IGetRecentDatabasesUseCase _getRecentDatabases;
    private readonly IInitializeStartupUseCase _initializeStartup;
    private readonly IStartupLicenseInfo _licenseInfo;
    private readonly IStartupWorkspacePath _workspacePath;
    private readonly IApplicationVersionProvider _applicationVersionProvider;
    private readonly ILocalizationService _l;
    private readonly ILogger<StartupWelcomeViewModel> _logger;

    /// <summary>
    /// Cancellation source of the update-status request in flight, if any. RefreshUpdateStatus
    /// cancels and replaces it, and the newest request clears it when it finishes.
    /// </summary>
    private CancellationTokenSource? _updateStatusRefreshCancellation;
    /// <summary>
    /// Incremented once per RefreshUpdateStatus call. A request applies its result only while its
    /// own number still equals this value.
    /// </summary>
    private int _updateStatusRefreshGeneration;
    /// <summary>
    /// Resource keys read through _l, either directly or as format strings passed to GetString.
    /// </summary>
    private const string LicensedToLabelKey = "Startup_LicensedToLabel";
    private const string LicensedToFormatKey = "Startup_LicensedToFormat";
    private const string UnknownCustomerKey = "Startup_UnknownCustomer";
    private const string VersionLabelKey = "Startup_VersionLabel";
    private const string VersionFormatKey = "Startup_VersionFormat";
    private const string VersionLineFormatKey = "Startup_VersionLineFormat";
    private const string LicenseInactiveKey = "Startup_LicenseInactive";
    private const string LicenseActiveKey = "Startup_LicenseActive";
    private const string AllSystemsOperationalKey = "Startup_AllSystemsOperational";
    private const string ValidUntilLabelKey = "Startup_ValidUntilLabel";
    private const string ValidUntilFormatKey = "Startup_ValidUntilFormat";
    private const string UnknownKey = "Startup_Unknown";
    private const string UserGuideUrlKey = "Startup_UserGuideUrl";

    /// <summary>
    /// Source fields for generated observable properties. The partial OnXChanged methods at the
    /// bottom react when these values change.
    /// </summary>
    [ObservableProperty] private bool isLicenseActive;
    [ObservableProperty] private bool isVersionAvailable;
    [ObservableProperty] private bool isReturningUser;
    [ObservableProperty] private bool updateStatusCheckFailed;
    [ObservableProperty] private bool hasAllowedUpdate;
    [ObservableProperty] private bool hasUnsupportedUpdate;

    /// <summary>
    /// The bool argument is true to continue to the main window and false to exit.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    public IAsyncRelayCommand<Window?> CreateDatabaseCommand { get; }
    public IAsyncRelayCommand<Window?> OpenDatabaseCommand { get; }
    public IAsyncRelayCommand<Window?> ImportProjectCommand { get; }
    public IAsyncRelayCommand<RecentDatabaseEntry?> OpenRecentDatabaseCommand { get; }
    public IRelayCommand<RecentDatabaseEntry?> RemoveRecentDatabaseCommand { get; }
    public IAsyncRelayCommand BrowseForDatabaseCommand { get; }
    public IRelayCommand ViewAllRecentCommand { get; }
    public IRelayCommand ContinueWithoutDatabaseCommand { get; }
    public IRelayCommand ExitCommand { get; }
    public IRelayCommand OpenUserGuideCommand { get; }
    public IRelayCommand ContactSupportCommand { get; }
    public IAsyncRelayCommand<Window?> OpenSettingsCommand { get; }
    public IAsyncRelayCommand<Window?> OpenLicenseCommand { get; }
    public IAsyncRelayCommand<Window?> CheckForUpdatesCommand { get; }
    public IAsyncRelayCommand<Window?> ShowAllowedUpdateCommand { get; }
    public IAsyncRelayCommand<Window?> ShowUnsupportedUpdateCommand { get; }
    public bool IsLicenseInactive => !IsLicenseActive;
    public bool IsVersionUnavailable => !IsVersionAvailable;
    /// <summary>
    /// All three are false while a refresh runs or after a failed check. IsUpToDate does not look
    /// at HasUnsupportedUpdate, so with HasAllowedUpdate false and HasUnsupportedUpdate true, both
    /// IsUpToDate and IsLicenseUpgradeRequired are true.
    /// </summary>
    public bool IsUpToDate => !IsRefreshingUpdateStatus && !UpdateStatusCheckFailed && !HasAllowedUpdate;
    public bool IsUpdateAvailable => !IsRefreshingUpdateStatus && !UpdateStatusCheckFailed && HasAllowedUpdate;
    public bool IsLicenseUpgradeRequired => !IsRefreshingUpdateStatus && !UpdateStatusCheckFailed && HasUnsupportedUpdate;
    public string UpToDateStatusText => _l["Updater_UpToDateStatusText"];
    public string AvailableUpdateStatusText => _l["Updater_UpdateAvailable"];
    public string UnavailableUpdateStatusText => _l["Startup_LicenseUpgradeRequiredStatusText"];
    /// <summary>
    /// Checked in this order: refreshing, failed, license upgrade required, update available, up to
    /// date. For example, if both HasAllowedUpdate and HasUnsupportedUpdate are true, the
    /// license-upgrade title is shown.
    /// </summary>
    public string UpdateStatusText => IsRefreshingUpdateStatus
        ? _l["Updater_CheckingStatusText"]
        : UpdateStatusCheckFailed
            ? _l["Updater_UpdateCheckFailedStatusText"]
            : IsLicenseUpgradeRequired
                ? _l["Updater_LicenseUpgradeRequiredTitle"]
                : IsUpdateAvailable
                    ? _l["Updater_UpdateAvailable"]
                    : _l["Updater_UpToDateStatusText"];
    /// <summary>
    /// Operational only when both flags are set. The message reports the version line first and the
    /// license status second, and falls back to the all-operational text only when neither problem
    /// applies.
    /// </summary>
    public bool IsSystemOperational => IsVersionAvailable && IsLicenseActive;
    public bool IsSystemStatusWarning => !IsSystemOperational;
    public string SystemStatusMessageText => !IsVersionAvailable
        ? VersionLineText
        : !IsLicenseActive
            ? LicenseStatusText
            : _l[AllSystemsOperationalKey];

    /// <summary>
    /// Cleared and refilled in place by RefreshRecentDatabases. Entries may later be swapped for
    /// copies marked as missing.
    /// </summary>
    public ObservableCollection<RecentDatabaseEntry> RecentDatabases { get; } = [];

    [ObservableProperty] private string licensedToLabelText = string.Empty;
    [ObservableProperty] private string licensedToValueText = string.Empty;
    [ObservableProperty] private string licensedToText = string.Empty;
    [ObservableProperty] private string versionLabelText = string.Empty;
    [ObservableProperty] private string versionValueText = string.Empty;
    [ObservableProperty] private string versionText = string.Empty;
    [ObservableProperty] private string versionLineText = string.Empty;
    [ObservableProperty] private string licenseFooterStatusLabelText = string.Empty;
    [ObservableProperty] private string licenseFooterStatusValueText = string.Empty;
    [ObservableProperty] private string licenseFooterStatusText = string.Empty;
    [ObservableProperty] private string licenseStatusText = string.Empty;
    /// <summary>
    /// Starts as true, so the status reads as checking until a RefreshUpdateStatus request
    /// finishes. The constructor does not start one.
    /// </summary>
    [ObservableProperty] private bool isRefreshingUpdateStatus = true;
    [ObservableProperty] private string allowedUpdateMessage = string.Empty;
    [ObservableProperty] private string unsupportedUpdateMessage = string.Empty;
    /// <summary>
    /// The toolkit drops the leading underscore, so the generated property is ViewAllButtonText.
    /// ToggleViewAllRecent switches it between the view-all and show-less labels.
    /// </summary>
    [ObservableProperty] private string _viewAllButtonText = TEMImage.Lang.Resources.Startup_ViewAll;
    /// <summary>
    /// When false, the recent list is capped at the first five visible paths.
    /// </summary>
    private bool _showAllRecent;
    /// <summary>
    /// Incremented on each RefreshRecentDatabases. An existence check whose number no longer
    /// matches drops its result.
    /// </summary>
    private int _recentCheckVersion;
    /// <summary>
    /// Task of the most recent existence check, which callers can await before reading the Exists
    /// flags.
    /// </summary>
    internal Task RecentDatabasesChecked { get; private set; } = Task.CompletedTask;

    public StartupWelcomeViewModel(
        ICreateDatabaseUseCase createDatabase,
        IOpenDatabaseUseCase openDatabase,
        IImportProjectUseCase importProject,
        IContinueWithoutDatabaseUseCase continueWithoutDatabase,
        IOpenSettingsUseCase openSettings,
        IOpenLicenseUseCase openLicense,
        ICheckForUpdatesUseCase checkForUpdates,
        IOpenRecentDatabaseUseCase openRecentDatabase,
        IGetRecentDatabasesUseCase getRecentDatabases,
        IInitializeStartupUseCase initializeStartup,
        IStartupLicenseInfo licenseInfo,
        IStartupWorkspacePath workspacePath,
        IApplicationVersionProvider applicationVersionProvider,
        ILocalizationService localization,
        ILogger<StartupWelcomeViewModel> logger)
    {
        _createDatabase = createDatabase;
        _openDatabase = openDatabase;
        _importProject = importProject;
        _continueWithoutDatabase = continueWithoutDatabase;
        _openSettings = openSettings;
        _openLicense = openLicense;
        _checkForUpdates = checkForUpdates;
        _openRecentDatabase = openRecentDatabase;
        _getRecentDatabases = getRecentDatabases;
        _initializeStartup = initializeStartup;
        _licenseInfo = licenseInfo;
        _workspacePath = workspacePath;
        _applicationVersionProvider = applicationVersionProvider;
        _l = localization;
        _logger = logger;

        CreateDatabaseCommand = new AsyncRelayCommand<Window?>(CreateDatabaseAsync);
        OpenDatabaseCommand = new AsyncRelayCommand<Window?>(OpenDatabaseAsync);
        ImportProjectCommand = new AsyncRelayCommand<Window?>(ImportProjectAsync);
        OpenRecentDatabaseCommand = new AsyncRelayCommand<RecentDatabaseEntry?>(OpenRecentAsync);
        RemoveRecentDatabaseCommand = new RelayCommand<RecentDatabaseEntry?>(RemoveRecentDatabase);
        BrowseForDatabaseCommand = new AsyncRelayCommand(BrowseForDatabaseAsync);
        ViewAllRecentCommand = new RelayCommand(ToggleViewAllRecent);
        ContinueWithoutDatabaseCommand = new RelayCommand(ContinueWithoutDatabase);
        ExitCommand = new RelayCommand(() =>
        {
            RequestClose(false);
        });
        OpenUserGuideCommand = new RelayCommand(OpenUserGuide);
        ContactSupportCommand = new RelayCommand(ContactSupport);
        OpenSettingsCommand = new AsyncRelayCommand<Window?>(OpenSettingsAsync);
        OpenLicenseCommand = new AsyncRelayCommand<Window?>(OpenLicenseAsync);
        // Can run only while the license is active. OnIsLicenseActiveChanged re-evaluates this
        // when the flag changes.
        CheckForUpdatesCommand = new AsyncRelayCommand<Window?>(CheckForUpdatesAsync, _ => IsLicenseActive);
        // The can-execute state of both update commands is refreshed explicitly once a status
        // result is applied.
        ShowAllowedUpdateCommand = new AsyncRelayCommand<Window?>(
            ShowAllowedUpdateAsync,
            _ => HasAllowedUpdate);
        ShowUnsupportedUpdateCommand = new AsyncRelayCommand<Window?>(
            ShowUnsupportedUpdateAsync,
            _ => HasUnsupportedUpdate);

        // The startup use case runs once here. Recent entries and license and version text are
        // then loaded synchronously.
        IsReturningUser = _initializeStartup.Execute();
        RefreshRecentDatabases();
        RefreshLicenseInfo();
    }

    /// <summary>
    /// The window argument is ignored. Nothing changes unless the use case returns true.
    /// </summary>
    private async Task CreateDatabaseAsync(Window? _)
    {
        if (!await _createDatabase.ExecuteAsync())
        {
            return;
        }

        RefreshRecentDatabases();
        TryCloseAfterWorkspaceAction();
    }

    private async Task OpenDatabaseAsync(Window? _)
    {
        if (await _openDatabase.ExecuteAsync())
        {
            RefreshRecentDatabases();
            TryCloseAfterWorkspaceAction();
        }
    }

    private async Task ImportProjectAsync(Window? _)
    {
        if (await _importProject.ExecuteAsync())
        {
            RefreshRecentDatabases();
            TryCloseAfterWorkspaceAction();
        }
    }

    /// <summary>
    /// The recent list is reloaded whether or not opening returned true. On success, the close
    /// request is raised first.
    /// </summary>
    private async Task OpenRecentAsync(RecentDatabaseEntry? recent)
    {
        if (recent is null)
        {
            return;
        }

        if (await _openRecentDatabase.ExecuteAsync(recent.FullPath))
        {
            TryCloseAfterWorkspaceAction();
        }
        RefreshRecentDatabases();
    }

    private void RemoveRecentDatabase(RecentDatabaseEntry? recent)
    {
        if (recent is null)
        {
            return;
        }

        // Removes the entry from the stored list, then rebuilds the visible list from it.
        _openRecentDatabase.RemoveRecent(recent.FullPath);
        RefreshRecentDatabases();
    }

    /// <summary>
    /// Uses the same open use case as OpenDatabaseAsync but is bound as a parameterless command.
    /// </summary>
    private async Task BrowseForDatabaseAsync()
    {
        if (await _openDatabase.ExecuteAsync())
        {
            RefreshRecentDatabases();
            TryCloseAfterWorkspaceAction();
        }
    }

    /// <summary>
    /// Closes with true, continuing to the main window, without any workspace being opened.
    /// </summary>
    private void ContinueWithoutDatabase()
    {
        _continueWithoutDatabase.Execute();
        RequestClose(true);
    }

    /// <summary>
    /// The address comes from a localized resource and is accepted only as an absolute http or
    /// https URI. Anything else logs a warning and returns without launching.
    /// </summary>
    private void OpenUserGuide()
    {
        if (!Uri.TryCreate(_l[UserGuideUrlKey], UriKind.Absolute, out var userGuideUri) ||
            (userGuideUri.Scheme != Uri.UriSchemeHttps && userGuideUri.Scheme != Uri.UriSchemeHttp))
        {
            _logger.LogWarning("User Guide URL is not configured with a valid HTTP(S) address. Set {ResourceKey} in Resources.resx.", UserGuideUrlKey);
            return;
        }

        try
        {
            // UseShellExecute hands the URI to the operating system's default handler. A failure
            // to launch is logged, not rethrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = userGuideUri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open User Guide at {UserGuideUrl}", userGuideUri);
        }
    }

    private void ContactSupport()
    {
        try
        {
            // The mailto URI is taken from localization and passed on without validation. It is
            // also reached from the unsupported-update dialog.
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

    private async Task OpenSettingsAsync(Window? _)
    {
        // After the dialog closes, license text is re-read first, then a new update-status request
        // is awaited.
        await _openSettings.ExecuteAsync();
        RefreshLicenseInfo();
        await RefreshUpdateStatus();
    }

    private async Task OpenLicenseAsync(Window? _)
    {
        await _openLicense.ExecuteAsync();
        RefreshLicenseInfo();
        await RefreshUpdateStatus();
    }

    private async Task CheckForUpdatesAsync(Window? _)
    {
        // Repeats the can-execute test, because the method can still be invoked while that state
        // is stale.
        if (!IsLicenseActive)
        {
            return;
        }

        await _checkForUpdates.ExecuteAsync();
    }

    /// <summary>
    /// Cancels and disposes the previous request's source before starting a new one. For example,
    /// call A gets generation 1; call B then cancels A's token and takes generation 2, so whatever
    /// A receives later is discarded because 1 no longer equals 2.
    /// </summary>
    public Task RefreshUpdateStatus()
    {
        _updateStatusRefreshCancellation?.Cancel();
        _updateStatusRefreshCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _updateStatusRefreshCancellation = cancellation;
        var generation = ++_updateStatusRefreshGeneration;

        return RefreshUpdateStatusAsync(generation, cancellation.Token);
    }

    private async Task RefreshUpdateStatusAsync(int generation, CancellationToken cancellationToken)
    {
        // Reset before awaiting so the computed status reads as checking, not as a previous
        // failure.
        IsRefreshingUpdateStatus = true;
        UpdateStatusCheckFailed = false;

        try
        {
            var status = await _checkForUpdates.GetStatusAsync(cancellationToken);
            // Covers a status call that returns normally even though its token was cancelled
            // meanwhile.
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentUpdateStatusRefresh(generation))
            {
                return;
            }

            // A null or unsuccessful status marks the check as failed and keeps the previous
            // update flags and messages.
            if (status is null || !status.IsSuccessful)
            {
                UpdateStatusCheckFailed = true;
                return;
            }

            HasAllowedUpdate = status.HasAllowedUpdate;
            HasUnsupportedUpdate = status.HasUnsupportedUpdate;
            // Each message is formatted with its version only when its flag is set, and is emptied
            // otherwise.
            AllowedUpdateMessage = status.HasAllowedUpdate
                ? _l.GetString("Startup_AllowedUpdateMessage", status.LatestAllowedVersion)
                : string.Empty;
            UnsupportedUpdateMessage = status.HasUnsupportedUpdate
                ? _l.GetString("Startup_UnsupportedUpdateMessage", status.LatestPublishedVersion)
                : string.Empty;
            // The can-execute predicates read the flags just set, so bound buttons are told to
            // re-check them.
            ShowAllowedUpdateCommand.NotifyCanExecuteChanged();
            ShowUnsupportedUpdateCommand.NotifyCanExecuteChanged();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A newer explicit refresh replaced this request.
        }
        catch (Exception ex)
        {
            // A superseded request neither flags failure nor logs, leaving the current state to
            // its replacement.
            if (IsCurrentUpdateStatusRefresh(generation))
            {
                UpdateStatusCheckFailed = true;
                _logger.LogWarning(ex, "Unable to retrieve update status for the welcome screen");
            }
        }
        finally
        {
            // Only the current request ends the refreshing state and releases the source. A
            // superseded one leaves both to the request that replaced it. Setting the field to
            // null keeps the next RefreshUpdateStatus from cancelling an already disposed source.
            if (IsCurrentUpdateStatusRefresh(generation))
            {
                IsRefreshingUpdateStatus = false;
                _updateStatusRefreshCancellation?.Dispose();
                _updateStatusRefreshCancellation = null;
            }
        }
    }

    private bool IsCurrentUpdateStatusRefresh(int generation)
    {
        return generation == _updateStatusRefreshGeneration;
    }

    /// <summary>
    /// Re-checks the flag because the command can be executed directly. It then runs the same use
    /// case as CheckForUpdatesAsync.
    /// </summary>
    private async Task ShowAllowedUpdateAsync(Window? _)
    {
        if (HasAllowedUpdate)
        {
            await _checkForUpdates.ExecuteAsync();
        }
    }

    /// <summary>
    /// Shows a dialog owned by the given window with contact-sales (Yes) and close (Cancel)
    /// buttons. Only Yes leads on to ContactSupport.
    /// </summary>
    private async Task ShowUnsupportedUpdateAsync(Window? owner)
    {
        if (!HasUnsupportedUpdate)
        {
            return;
        }

        var response = await MessageDialog.Show(
            owner,
            title: _l["Startup_UnsupportedUpdateTitle"],
            message: UnsupportedUpdateMessage,
            buttons:
            [
                new MessageDialogButtonViewModel(_l["Startup_ContactSales"], DialogButtonEnum.Yes),
                new MessageDialogButtonViewModel(Resources.Button_Close, DialogButtonEnum.Cancel)
            ]);

        if (response == DialogButtonEnum.Yes)
        {
            ContactSupport();
        }
    }

    /// <summary>
    /// Rebuilds every license and version text from the current license info and application
    /// version. The inactive branch returns early, leaving no expiry date in the footer.
    /// </summary>
    public void RefreshLicenseInfo()
    {
        var isLicenseActive = _licenseInfo.IsLicenseActive;
        IsLicenseActive = isLicenseActive;

        var version = _applicationVersionProvider.CurrentVersion.ToString();
        // Set to true unconditionally here, so the version part of the system status only warns if
        // something else clears this flag.
        IsVersionAvailable = true;
        VersionLabelText = _l[VersionLabelKey];
        VersionValueText = version;
        VersionText = _l.GetString(VersionFormatKey, version);
        VersionLineText = _l.GetString(VersionLineFormatKey, version);

        LicensedToLabelText = _l[LicensedToLabelKey];

        if (!isLicenseActive)
        {
            LicensedToValueText = _l[UnknownCustomerKey];
            // Formatted from LicensedToValueText, which is why that value is assigned on the line
            // before.
            LicensedToText = _l.GetString(LicensedToFormatKey, LicensedToValueText);
            LicenseFooterStatusLabelText = _l[LicenseInactiveKey];
            LicenseFooterStatusValueText = string.Empty;
            LicenseFooterStatusText = _l[LicenseInactiveKey];
            LicenseStatusText = _l[LicenseInactiveKey];
            return;
        }

        // A null, empty or whitespace-only customer name is shown as the unknown-customer text.
        var licensedTo = string.IsNullOrWhiteSpace(_licenseInfo.CustomerName) ? _l[UnknownCustomerKey] : _licenseInfo.CustomerName;
        LicensedToText = _l.GetString(LicensedToFormatKey, licensedTo);
        LicensedToValueText = licensedTo;

        var expiryText = FormatDate(_licenseInfo.LicenseExpiry);
        LicenseFooterStatusLabelText = _l[ValidUntilLabelKey];
        LicenseFooterStatusValueText = expiryText;
        LicenseFooterStatusText = _l.GetString(ValidUntilFormatKey, expiryText);
        LicenseStatusText = _l[LicenseActiveKey];
    }

    /// <summary>
    /// The system-status computed properties depend on these flags, and they have no generated
    /// notifications of their own.
    /// </summary>
    private void NotifySystemStatusChanged()
    {
        OnPropertyChanged(nameof(IsSystemOperational));
        OnPropertyChanged(nameof(IsSystemStatusWarning));
        OnPropertyChanged(nameof(SystemStatusMessageText));
    }

    /// <summary>
    /// Raised by each of the four update inputs, since every computed update property reads several
    /// of them.
    /// </summary>
    private void NotifyUpdateStatusChanged()
    {
        OnPropertyChanged(nameof(IsUpToDate));
        OnPropertyChanged(nameof(IsUpdateAvailable));
        OnPropertyChanged(nameof(IsLicenseUpgradeRequired));
        OnPropertyChanged(nameof(UpdateStatusText));
    }

    /// <summary>
    /// Every workspace action that completes continues to the main window.
    /// </summary>
    private void TryCloseAfterWorkspaceAction()
    {
        RequestClose(continueToMainWindow: true);
    }

    private void RequestClose(bool continueToMainWindow)
    {
        CloseRequested?.Invoke(this, continueToMainWindow);
    }

    private void ToggleViewAllRecent()
    {
        _showAllRecent = !_showAllRecent;
        ViewAllButtonText = _showAllRecent ? TEMImage.Lang.Resources.Startup_ShowLess : TEMImage.Lang.Resources.Startup_ViewAll;
        RefreshRecentDatabases();
    }

    /// <summary>
    /// Drops blank paths and the currently open workspace path, compared case-insensitively. At
    /// most five are kept unless view-all is on. For example, with stored paths [a, current, b, c,
    /// d, e, f] and a collapsed list, a, b, c, d and e are shown. Entries start with Exists set to
    /// true and are corrected later by the asynchronous check.
    /// </summary>
    private void RefreshRecentDatabases()
    {
        var recent = _getRecentDatabases.Execute();
        var currentPath = _workspacePath.CurrentPath;
        var visibleRecent = recent
            .Where(path => !string.IsNullOrWhiteSpace(path) &&
                           !string.Equals(path, currentPath, StringComparison.OrdinalIgnoreCase));

        RecentDatabases.Clear();
        foreach (var path in _showAllRecent ? visibleRecent : visibleRecent.Take(5))
        {
            RecentDatabases.Add(new RecentDatabaseEntry(
                path,
                FormatRecentDatabasePath(path),
                GetRecentDatabaseName(path),
                true));
        }

        // Raises a change for the collection property itself, on top of the collection's own
        // change events.
        OnPropertyChanged(nameof(RecentDatabases));

        // A snapshot is checked, so the result can still be matched to entries after the
        // collection changes.
        var listed = RecentDatabases.ToList();
        RecentDatabasesChecked = MarkMissingRecentDatabasesAsync(listed, ++_recentCheckVersion);
    }

    /// <summary>
    /// The existence results are read by position, matching the order of the snapshot. Results are
    /// dropped when a newer refresh has started since this one.
    /// </summary>
    private async Task MarkMissingRecentDatabasesAsync(List<RecentDatabaseEntry> listed, int version)
    {
        var existing = await FileAvailability.ExistAsync(listed.Select(entry => entry.FullPath));
        if (version != _recentCheckVersion)
        {
            return;
        }

        for (var index = 0; index < listed.Count; index++)
        {
            // Records compare by value, so IndexOf finds the entry if an equal one is still
            // listed. A result of -1 means the entry is gone and is skipped.
            var visibleIndex = RecentDatabases.IndexOf(listed[index]);
            if (!existing[index] && visibleIndex >= 0)
            {
                // Entries are immutable records, so a copy with Exists set to false replaces the
                // original in place.
                RecentDatabases[visibleIndex] = listed[index] with { Exists = false };
            }
        }
    }

    private static string GetRecentDatabaseName(string fullPath)
    {
        // Path.GetFileName returns an empty string for a path ending in a separator. In that case
        // the full path is shown.
        var fileName = Path.GetFileName(fullPath);
        return string.IsNullOrWhiteSpace(fileName) ? fullPath : fileName;
    }

    private static string FormatRecentDatabasePath(string fullPath)
    {
        // Recent paths are shortened to fit 60 characters for display.
        return FormatRecentDatabasePath(fullPath, 60);
    }

    private static string FormatRecentDatabasePath(string fullPath, int maxDisplayLength)
    {
        // Changes separators to the platform's own and trims any trailing ones. A path within the
        // limit is returned as is.
        var normalized = fullPath
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (normalized.Length <= maxDisplayLength)
        {
            return normalized;
        }

        // Empty segments are removed, so a leading root separator does not form a segment.
        var parts = normalized.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        var shortenedParts = new List<string>();
        string? longestFitting = null;

        // Segments are added from the file name backwards, and the longest candidate that fits is
        // returned. When index reaches 0 every segment is present, so no ".." prefix is added.
        for (var index = parts.Length - 1; index >= 0; index--)
        {
            // Segments are taken from the file name backwards. For example, with a limit of 20 and
            // a path of /home/user/projects/data/sample.db (34 characters): ../sample.db has 12
            // characters, ../data/sample.db has 17, and ../projects/data/sample.db has 26, which
            // stops the loop. The result is ../data/sample.db.
            shortenedParts.Insert(0, parts[index]);
            var candidate = string.Join(Path.DirectorySeparatorChar, shortenedParts);
            var displayedCandidate = index > 0
                ? $"..{Path.DirectorySeparatorChar}{candidate}"
                : candidate;
            if (displayedCandidate.Length > maxDisplayLength)
            {
                break;
            }

            longestFitting = displayedCandidate;
        }

        if (longestFitting is not null)
        {
            return longestFitting;
        }

        // Reached only when even .. plus the file name is too long. The last three segments, or
        // fewer, are joined after .., and this result can exceed the limit.
        var fallback = string.Join(Path.DirectorySeparatorChar, parts.Skip(Math.Max(0, parts.Length - 3)));
        return $"..{Path.DirectorySeparatorChar}{fallback}";
    }

    /// <summary>
    /// DateTime.MinValue stands for no date. Any other date is converted to local time, where an
    /// Unspecified kind is treated as UTC, and printed in the short date pattern of the
    /// localization culture.
    /// </summary>
    private string FormatDate(DateTime date)
    {
        return date == DateTime.MinValue
            ? _l[UnknownKey]
            : date.ToLocalTime().ToString("d", _l.CurrentCulture);
    }

    /// <summary>
    /// Updates the inverse flag and the system status, and lets the update-check command
    /// re-evaluate its license guard.
    /// </summary>
    partial void OnIsLicenseActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLicenseInactive));
        NotifySystemStatusChanged();
        CheckForUpdatesCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsVersionAvailableChanged(bool value)
    {
        OnPropertyChanged(nameof(IsVersionUnavailable));
        NotifySystemStatusChanged();
    }

    /// <summary>
    /// Both VersionLineText and LicenseStatusText can appear in SystemStatusMessageText, so a
    /// change to either must refresh it.
    /// </summary>
    partial void OnVersionLineTextChanged(string value)
    {
        OnPropertyChanged(nameof(SystemStatusMessageText));
    }

    partial void OnLicenseStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(SystemStatusMessageText));
    }

    /// <summary>
    /// Each of the four update inputs re-raises the same set of computed update properties.
    /// </summary>
    partial void OnIsRefreshingUpdateStatusChanged(bool value)
    {
        NotifyUpdateStatusChanged();
    }

    partial void OnUpdateStatusCheckFailedChanged(bool value)
    {
        NotifyUpdateStatusChanged();
    }

    partial void OnHasAllowedUpdateChanged(bool value)
    {
        NotifyUpdateStatusChanged();
    }

    partial void OnHasUnsupportedUpdateChanged(bool value)
    {
        NotifyUpdateStatusChanged();
    }

    /// <summary>
    /// Value equality lets MarkMissingRecentDatabasesAsync find entries with IndexOf. Exists is
    /// only ever set to false by that check.
    /// </summary>
    public sealed record RecentDatabaseEntry(string FullPath, string DisplayPath, string DatabaseName, bool Exists);
}
