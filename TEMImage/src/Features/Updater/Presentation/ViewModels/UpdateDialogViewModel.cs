/*
 * Drives an update dialog. Construction reads the current version and the scheduled state from the
 * update manager, then either shows the scheduled-install status or starts a check without waiting
 * for it. A check result is sorted into one of four cases: failure, an installable update, a newer
 * published release that needs a license upgrade, or up to date. Each case sets flags and messages
 * that the status-icon properties combine. The two install paths download first and then either
 * apply the update at once or schedule it for exit; scheduling turns off further checks and
 * installs. The command states depend on these flags, so they are refreshed by hand after each
 * change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using global::TEMImage.Features.Updater.Domain.Entities;
using global::TEMImage.Features.Updater.Domain.Interfaces;
using global::TEMImage.Lang;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Features.Updater.Presentation.ViewModels;
/// <summary>
/// Simple logic to show current application version etc.
/// </summary>
public partial class UpdateDialogViewModel : ObservableObject
{
    private readonly IUpdateManager _updateManager;
    private readonly ILogger<UpdateDialogViewModel> _logger;
    /// <summary>
    /// Latest allowed update from the most recent check. Both download methods copy it into a local
    /// first, so a check that finishes mid-download cannot change which release is downloaded and
    /// applied.
    /// </summary>
    private UpdateAppInfo? _updateInfo;

    [ObservableProperty]
    private string _currentVersion;

    /// <summary>
    /// Set as soon as a result arrives and forced back to false on failure; IsUpdateAvailable is
    /// set only in the outcome branches and is the flag that gates the install commands.
    /// </summary>
    [ObservableProperty]
    private bool _hasAvailableUpdate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpToDateStatusIcon))]
    [NotifyPropertyChangedFor(nameof(ShowUpdateAvailableStatusIcon))]
    [NotifyPropertyChangedFor(nameof(ShowUnavailableUpdateStatusIcon))]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpToDateStatusIcon))]
    [NotifyPropertyChangedFor(nameof(ShowUpdateCheckFailedStatusIcon))]
    private bool _isChecking;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private bool _isUpdateScheduled;

    [ObservableProperty]
    private int _downloadProgress;

    /// <summary>
    /// Cleared at the start of each check so that the up-to-date, unavailable and failed icons stay
    /// hidden until a result is in.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpToDateStatusIcon))]
    [NotifyPropertyChangedFor(nameof(ShowUnavailableUpdateStatusIcon))]
    [NotifyPropertyChangedFor(nameof(ShowUpdateCheckFailedStatusIcon))]
    private bool _hasCheckedForUpdates;

    /// <summary>
    /// True when the latest published version string differs ordinally from the allowed one,
    /// including when there is no allowed update at all.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpToDateStatusIcon))]
    [NotifyPropertyChangedFor(nameof(ShowUpdateAvailableStatusIcon))]
    [NotifyPropertyChangedFor(nameof(ShowUnavailableUpdateStatusIcon))]
    private bool _hasUnavailableUpdate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpToDateStatusIcon))]
    [NotifyPropertyChangedFor(nameof(ShowUpdateCheckFailedStatusIcon))]
    private bool _updateCheckFailed;

    [ObservableProperty]
    private string _availableUpdateVersion = Resources.Updater_VersionFallbackText;

    [ObservableProperty]
    private string _latestPublishedVersion = Resources.Updater_VersionFallbackText;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _unavailableUpdateMessage = string.Empty;

    [ObservableProperty]
    private string _updateCheckFailedMessage = string.Empty;

    /// <summary>
    /// Filled in the constructor when the manager reports a discarded install, and cleared again by
    /// BeginDownload.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInstallFailure))]
    private string _installFailureMessage = string.Empty;

    [ObservableProperty]
    private string? _releaseNotes;

    [ObservableProperty]
    private IReadOnlyList<ReleaseNoteInfo> _releaseHistory = Array.Empty<ReleaseNoteInfo>();

    public bool HasReleaseNotes => ReleaseHistory.Any(release => release.HasReleaseNotes);
    public bool HasCurrentVersionReleaseNotes => HasReleaseNotesForVersion(CurrentVersion);
    /// <summary>
    /// For example, AvailableUpdateVersion "2.1.0" with a history entry "2.1.0" that has notes
    /// gives true, but only while HasAvailableUpdate is also true.
    /// </summary>
    public bool HasAvailableVersionReleaseNotes => HasAvailableUpdate && HasReleaseNotesForVersion(AvailableUpdateVersion);
    public bool HasLatestPublishedVersionReleaseNotes => HasUnavailableUpdate && HasReleaseNotesForVersion(LatestPublishedVersion);
    /// <summary>
    /// After a successful check with no allowed update and no newer published release,
    /// HasCheckedForUpdates is true and every other flag is false, so only this icon shows.
    /// </summary>
    public bool ShowUpToDateStatusIcon => HasCheckedForUpdates && !IsChecking && !IsUpdateAvailable && !HasUnavailableUpdate && !UpdateCheckFailed;
    /// <summary>
    /// When both an installable update and a newer license-blocked release exist, this is false and
    /// the unavailable icon shows instead.
    /// </summary>
    public bool ShowUpdateAvailableStatusIcon => IsUpdateAvailable && !HasUnavailableUpdate;
    public bool ShowUnavailableUpdateStatusIcon => HasCheckedForUpdates && !IsChecking && HasUnavailableUpdate;
    public bool ShowUpdateCheckFailedStatusIcon => HasCheckedForUpdates && !IsChecking && UpdateCheckFailed;
    public bool HasInstallFailure => !string.IsNullOrEmpty(InstallFailureMessage);
    /// <summary>
    /// Looked up by key on every read, so the text follows the current UI culture at the time of
    /// binding.
    /// </summary>
    public string LatestAvailableVersionLabel => Resources.ResourceManager.GetString("Updater_LatestAvailableVersionText");
    public string LatestPublishedVersionLabel => Resources.ResourceManager.GetString("Updater_LatestPublishedVersionText");

    public IAsyncRelayCommand CheckForUpdatesCommand { get; }
    public IAsyncRelayCommand DownloadAndInstallCommand { get; }
    public IAsyncRelayCommand InstallOnRestartCommand { get; }
    public IRelayCommand ShowAvailableUpdateCommand { get; }
    public IRelayCommand ShowUnavailableUpdateCommand { get; }
    public IRelayCommand ShowReleaseNotesCommand { get; }
    public IRelayCommand<string> ShowReleaseNotesForVersionCommand { get; }
    public IRelayCommand ContactSalesCommand { get; }
    public IRelayCommand CloseCommand { get; }

    public event Action? RequestClose;
    public event Action? AvailableUpdateRequested;
    public event Action? UnavailableUpdateRequested;
    public event Action? ReleaseNotesRequested;
    public event Action<string>? ReleaseNotesVersionRequested;

    public UpdateDialogViewModel(IUpdateManager updateManager, ILogger<UpdateDialogViewModel> logger)
    {
        _updateManager = updateManager;
        _logger = logger;
        // A null version from the manager falls back to the resource placeholder text.
        _currentVersion = _updateManager.CurrentVersion ?? Resources.Updater_VersionFallbackText;
        _isUpdateScheduled = _updateManager.IsUpdateScheduled;
        // A scheduled update takes precedence, so a failed-install notice is only built when
        // nothing is scheduled; a null version means there is nothing to report.
        if (!_isUpdateScheduled)
        {
            string failedVersion = _updateManager.FailedUpdateVersion;
            if (failedVersion != null)
            {
                _installFailureMessage = string.Format(Resources.Updater_InstallFailedMessage, failedVersion);
                _logger.LogWarning(
                    "The downloaded update {Version} could not be installed by the updater and was discarded; the Velopack updater log has the reason",
                    failedVersion);
            }
        }

        // These relay commands do not watch properties, so every flag change that affects a
        // predicate is followed by an explicit NotifyCanExecuteChanged somewhere below.
        CheckForUpdatesCommand = new AsyncRelayCommand(
            CheckForUpdatesAsync,
            () => !IsUpdateScheduled);
        DownloadAndInstallCommand = new AsyncRelayCommand(
            DownloadAndInstallAsync,
            () => IsUpdateAvailable && !IsDownloading && !IsUpdateScheduled);
        InstallOnRestartCommand = new AsyncRelayCommand(
            InstallOnExitAsync,
            () => IsUpdateAvailable && !IsDownloading && !IsUpdateScheduled);
        ShowAvailableUpdateCommand = new RelayCommand(
            () => AvailableUpdateRequested?.Invoke(),
            () => IsUpdateAvailable);
        ShowUnavailableUpdateCommand = new RelayCommand(
            () => UnavailableUpdateRequested?.Invoke(),
            () => HasUnavailableUpdate);
        ShowReleaseNotesCommand = new RelayCommand(
            () => ReleaseNotesRequested?.Invoke(),
            () => HasReleaseNotes);
        // The execute body repeats the blank check because Execute can be called without
        // CanExecute being consulted first.
        ShowReleaseNotesForVersionCommand = new RelayCommand<string>(
            version =>
            {
                if (!string.IsNullOrWhiteSpace(version))
                {
                    ReleaseNotesVersionRequested?.Invoke(version);
                }
            },
            CanShowReleaseNotesForVersion);
        ContactSalesCommand = new RelayCommand(ContactSales);
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());

        if (IsUpdateScheduled)
        {
            StatusMessage = Resources.Updater_AppliedOnRestartStatusText;
        }
        else
        {
            // The task is discarded, so the constructor returns while the check runs and the view
            // sees the results through property-change notifications.
            _ = CheckForUpdatesAsync();
        }
    }

    partial void OnIsUpdateScheduledChanged(bool value)
    {
        // Once an update is scheduled, all three predicates reject execution, so the buttons must
        // be re-queried here.
        CheckForUpdatesCommand.NotifyCanExecuteChanged();
        DownloadAndInstallCommand.NotifyCanExecuteChanged();
        InstallOnRestartCommand.NotifyCanExecuteChanged();
    }

    partial void OnReleaseNotesChanged(string? value)
    {
        // HasReleaseNotes is computed from ReleaseHistory, but it is re-raised here as well so the
        // notes command refreshes whenever the notes text is cleared or set during a check.
        OnPropertyChanged(nameof(HasReleaseNotes));
        ShowReleaseNotesCommand.NotifyCanExecuteChanged();
    }

    partial void OnReleaseHistoryChanged(IReadOnlyList<ReleaseNoteInfo> value)
    {
        // Every derived release-note flag reads ReleaseHistory, so each one and both notes
        // commands are refreshed when the list is replaced.
        OnPropertyChanged(nameof(HasReleaseNotes));
        OnPropertyChanged(nameof(HasCurrentVersionReleaseNotes));
        OnPropertyChanged(nameof(HasAvailableVersionReleaseNotes));
        OnPropertyChanged(nameof(HasLatestPublishedVersionReleaseNotes));
        ShowReleaseNotesCommand.NotifyCanExecuteChanged();
        ShowReleaseNotesForVersionCommand.NotifyCanExecuteChanged();
    }

    private async Task CheckForUpdatesAsync()
    {
        if (IsUpdateScheduled)
        {
            return;
        }

        // Reset before the await so the icons hide, and stale notes and history disappear, while
        // the check is in progress.
        HasCheckedForUpdates = false;
        IsChecking = true;
        UpdateCheckFailed = false;
        ReleaseNotes = null;
        ReleaseHistory = Array.Empty<ReleaseNoteInfo>();
        StatusMessage = Resources.Updater_CheckingStatusText;

        // CancellationToken.None means the dialog offers no way to abandon a check once it has
        // started.
        UpdateCheckResult result = await _updateManager.CheckForUpdatesAsync(CancellationToken.None);

        _updateInfo = result.LatestAllowedUpdate;
        UpdateAppInfo? latestPublishedUpdate = result.LatestPublishedUpdate;
        HasAvailableUpdate = _updateInfo != null;
        // Examples: allowed 2.1.0 and published 3.0.0 gives true; allowed null and published 2.1.0
        // gives true; both 2.1.0 gives false; published null gives false.
        HasUnavailableUpdate = latestPublishedUpdate != null && !string.Equals(latestPublishedUpdate.Version, _updateInfo?.Version, StringComparison.Ordinal);
        IsChecking = false;
        HasCheckedForUpdates = true;
        // When the matching release is absent, the displayed version falls back to the current
        // version rather than to empty text.
        AvailableUpdateVersion = _updateInfo?.Version ?? CurrentVersion;
        LatestPublishedVersion = latestPublishedUpdate?.Version ?? CurrentVersion;
        // Notes for the installable update are preferred over those of the newer published
        // release.
        ReleaseNotes = _updateInfo?.ReleaseNotes ?? latestPublishedUpdate?.ReleaseNotes;
        ReleaseHistory = result.ReleaseHistory ?? Array.Empty<ReleaseNoteInfo>();

        // Failure overrides everything assigned above by clearing availability, notes and history,
        // so that only the failed icon can show.
        if (!result.IsSuccessful)
        {
            IsUpdateAvailable = false;
            HasAvailableUpdate = false;
            HasUnavailableUpdate = false;
            ReleaseNotes = null;
            ReleaseHistory = Array.Empty<ReleaseNoteInfo>();
            UpdateCheckFailed = true;
            UnavailableUpdateMessage = string.Empty;
            UpdateCheckFailedMessage = Resources.Updater_UpdateCheckFailedMessage;
            StatusMessage = Resources.ResourceManager.GetString("Updater_UpdateCheckFailedStatusText");
        }
        else if (_updateInfo != null)
        {
            // Installable update. If a newer release also exists, the status uses the
            // license-upgrade title and the message names the published version, not the
            // installable one.
            IsUpdateAvailable = true;
            UpdateCheckFailedMessage = string.Empty;
            UnavailableUpdateMessage = HasUnavailableUpdate
                ? string.Format(Resources.ResourceManager.GetString("Updater_LicenseUpgradeRequiredMessage"), latestPublishedUpdate!.Version)
                : string.Empty;
            StatusMessage = HasUnavailableUpdate
                ? Resources.ResourceManager.GetString("Updater_LicenseUpgradeRequiredTitle")
                : Resources.Updater_UpdateAvailable;
        }
        else if (HasUnavailableUpdate)
        {
            // Reached only when HasUnavailableUpdate is true, which requires latestPublishedUpdate
            // to be non-null; the ! below relies on that.
            IsUpdateAvailable = false;
            UpdateCheckFailedMessage = string.Empty;
            UnavailableUpdateMessage = string.Format(
                Resources.ResourceManager.GetString("Updater_LicenseUpgradeRequiredMessage"),
                latestPublishedUpdate!.Version);
            StatusMessage = Resources.ResourceManager.GetString("Updater_LicenseUpgradeRequiredTitle");
        }
        else
        {
            IsUpdateAvailable = false;
            UpdateCheckFailedMessage = string.Empty;
            UnavailableUpdateMessage = string.Empty;
            StatusMessage = Resources.Updater_UpToDateStatusText;
        }

        // Refreshed once all flags are settled. ShowReleaseNotesForVersionCommand is already
        // refreshed through the ReleaseHistory change handler.
        DownloadAndInstallCommand.NotifyCanExecuteChanged();
        InstallOnRestartCommand.NotifyCanExecuteChanged();
        ShowAvailableUpdateCommand.NotifyCanExecuteChanged();
        ShowUnavailableUpdateCommand.NotifyCanExecuteChanged();
        ShowReleaseNotesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Matches exact version strings, so "v2.1.0" and "2.1.0" differ; the matching entry must also
    /// report that it has notes.
    /// </summary>
    public bool HasReleaseNotesForVersion(string version)
    {
        return ReleaseHistory.Any(release =>
            string.Equals(release.Version, version, StringComparison.Ordinal) && release.HasReleaseNotes);
    }

    private bool CanShowReleaseNotesForVersion(string? version)
    {
        return !string.IsNullOrWhiteSpace(version) && HasReleaseNotesForVersion(version);
    }

    /// <summary>
    /// Progress values from the manager are written straight into DownloadProgress. On success
    /// IsDownloading is not reset here, and any exception from either the download or the apply
    /// step goes to the shared error path.
    /// </summary>
    private async Task DownloadAndInstallAsync()
    {
        UpdateAppInfo? updateInfo = _updateInfo;
        if (updateInfo == null)
        {
            return;
        }

        BeginDownload();
        try
        {
            await _updateManager.DownloadUpdatesAsync(updateInfo, p => DownloadProgress = p, CancellationToken.None);
            StatusMessage = Resources.Updater_ApplyingStatusText;
            // Reached only after the download completes without throwing.
            _updateManager.ApplyUpdatesAndRestart(updateInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download or apply update {Version}", updateInfo.Version);
            EndDownloadWithError(ex);
        }
    }

    // Velopack's standard "update pending restart" flow: the update is staged
    // on disk, the dialog closes, and Velopack applies it the next time the
    // app exits.
    private async Task InstallOnExitAsync()
    {
        UpdateAppInfo? updateInfo = _updateInfo;
        if (updateInfo == null)
        {
            return;
        }

        BeginDownload();
        try
        {
            await _updateManager.DownloadUpdatesAsync(updateInfo, p => DownloadProgress = p, CancellationToken.None);
            // Scheduling runs before any flag changes, so if it throws, IsUpdateScheduled stays
            // false and the error path re-enables the commands.
            _updateManager.ScheduleUpdateOnExit(updateInfo);
            IsDownloading = false;
            // Setting this triggers OnIsUpdateScheduledChanged, which disables checks and both
            // install commands.
            IsUpdateScheduled = true;
            StatusMessage = Resources.Updater_AppliedOnRestartStatusText;
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download update {Version} for installation on exit", updateInfo.Version);
            EndDownloadWithError(ex);
        }
    }

    /// <summary>
    /// Setting IsDownloading and then notifying disables both install commands for the length of
    /// the download; any earlier install-failure notice is cleared.
    /// </summary>
    private void BeginDownload()
    {
        IsDownloading = true;
        InstallFailureMessage = string.Empty;
        StatusMessage = Resources.Updater_DownloadingStatusText;
        DownloadAndInstallCommand.NotifyCanExecuteChanged();
        InstallOnRestartCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Formats the exception message into the generic error text. Clearing IsDownloading re-enables
    /// the install commands as long as IsUpdateAvailable is still true.
    /// </summary>
    private void EndDownloadWithError(Exception ex)
    {
        StatusMessage = string.Format(Resources.Generic_ErrorMessage, ex.Message);
        IsDownloading = false;
        DownloadAndInstallCommand.NotifyCanExecuteChanged();
        InstallOnRestartCommand.NotifyCanExecuteChanged();
    }

    private void ContactSales()
    {
        // The mailto resource is opened through the shell. Failure to start it is only logged as a
        // warning and is not shown in the dialog.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = Resources.Menu_ContactSupportMailToUri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open the sales contact address");
        }
    }
}
