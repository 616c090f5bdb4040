/*
 * Adapts Velopack updating to the app's IUpdateManager and ties installs to the license. The
 * constructor turns the configured fetch location into a web or directory feed and builds one base
 * UpdateManager over it. CheckForUpdatesAsync reads that feed for the newest published version and
 * the release history. For an installed app with an active license, it also uses a second manager
 * over a license-filtered source to find the newest allowed version. Only updates found that way
 * carry the private AuthorizedUpdate source. Download, apply and schedule calls all go through
 * GetAuthorizedUpdate, which checks license state, package ID and the version ceiling before
 * anything is done.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Updater.Domain.Entities;
using TEMImage.Features.Updater.Domain.Interfaces;
using TEMImage.Features.Updater.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Services.Interfaces;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace TEMImage.Features.Updater.Infrastructure;

public class VelopackUpdateManagerAdapter : IUpdateManager
{
    private const string StablePackageId = "TEMimage";
    private const string PreviewPackageId = "TEMimage-pre";
    private const string PackageIdOverrideEnvironmentVariable = "TEMIMAGE_PACKAGE_ID_OVERRIDE";
    private const string LocalUpdateFeedPathEnvironmentVariable = "TEMIMAGE_LOCAL_UPDATE_FEED_PATH";
    private const string LocalUpdateChannelEnvironmentVariable = "TEMIMAGE_LOCAL_UPDATE_CHANNEL";
    private readonly ISettingReader<UpdaterSettings> _settings;
    private readonly ILogger<VelopackUpdateManagerAdapter> _logger;
    private readonly ILicensePort _licensePort;
    private readonly IUpdateSchedule _updateSchedule;
    private readonly IVelopackLocator _velopackLocator;
    /// <summary>
    /// The same options object goes to the base manager and to every authorized manager, so all of
    /// them resolve the same explicit channel.
    /// </summary>
    private readonly UpdateOptions _options;
    private readonly UpdateManager _updateManager;
    /// <summary>
    /// The feed as published, with no license filtering. It serves the published-version check and
    /// the release history, and every license-filtered source is built on top of it.
    /// </summary>
    private readonly IUpdateSource _unfilteredSource;
    private readonly SemanticVersion _currentVersion;

    public VelopackUpdateManagerAdapter(
        ILicensePort licensePort,
        ISettingReader<UpdaterSettings> settings,
        ILogger<VelopackUpdateManagerAdapter> logger,
        IApplicationVersionProvider applicationVersionProvider,
        IUpdateSchedule updateSchedule)
        : this(licensePort, settings, logger, applicationVersionProvider, updateSchedule, null)
    {
    }

    public VelopackUpdateManagerAdapter(
        ILicensePort licensePort,
        ISettingReader<UpdaterSettings> settings,
        ILogger<VelopackUpdateManagerAdapter> logger,
        IApplicationVersionProvider applicationVersionProvider,
        IUpdateSchedule updateSchedule,
        IVelopackLocator? velopackLocator = null)
    {
        _settings = settings;
        _logger = logger;
        _licensePort = licensePort;
        _updateSchedule = updateSchedule;

        var updateFetchDomain = GetUpdateFetchDomain();
        // With no locator given, the platform default is created, and it logs through this class's
        // logger via VelopackLoggerAdapter.
        velopackLocator ??= VelopackLocator.CreateDefaultForPlatform(logger: new VelopackLoggerAdapter(_logger));
        _velopackLocator = velopackLocator;
        _currentVersion = applicationVersionProvider.CurrentVersion;

        if (Uri.TryCreate(updateFetchDomain, UriKind.Absolute, out var updateFetchUri)
            && (updateFetchUri.Scheme == Uri.UriSchemeHttp || updateFetchUri.Scheme == Uri.UriSchemeHttps))
            _unfilteredSource = new SimpleWebSource(updateFetchUri);
        else
        {
            var feedDirectory = new DirectoryInfo(updateFetchDomain);
            _unfilteredSource = new SimpleFileSource(feedDirectory);
        }
        // A null or empty configured channel leaves ExplicitChannel unset, so Velopack falls back
        // to its own channel detection.
        var configuredChannel = GetConfiguredChannel();
        _options = new UpdateOptions
        {
            ExplicitChannel = string.IsNullOrEmpty(configuredChannel) ? null : configuredChannel
        };
        _updateManager = new UpdateManager(_unfilteredSource, _options, _velopackLocator);
    }

    public string CurrentVersion => _currentVersion.ToString();

    /// <summary>
    /// Reflects Velopack's own pending-restart state, not the on-exit schedule kept in
    /// _updateSchedule.
    /// </summary>
    public bool IsUpdateScheduled => _updateManager.UpdatePendingRestart is not null;

    public string? FailedUpdateVersion => FailedUpdateDetector.FailedUpdateVersion;

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        try
        {
            // Both unfiltered reads start before the license branch, so they run alongside the
            // authorized check and are awaited only after it.
            var latestPublishedUpdateTask = GetLatestPublishedUpdateAsync(ct);
            var releaseHistoryTask = GetReleaseHistoryAsync(ct);

            UpdateAppInfo? latestAllowedUpdate;
            // There are three outcomes. An inactive license gives no allowed update. An installed
            // app gets a wrapped AuthorizedUpdate that can later be downloaded. Otherwise the
            // allowed source is read directly, the result has no Source, and GetAuthorizedUpdate
            // rejects it if it is passed on.
            if (!_licensePort.IsLicenseActive)
                latestAllowedUpdate = null;
            else if (_updateManager.IsInstalled)
            {
                var supportExpiry = _licensePort.SupportExpiry;
                var maximumSupportedVersion = LicenseSupportVersion.CalculateMaximumSupportedVersion(supportExpiry, _currentVersion);
                var authorizedManager = CreateAuthorizedUpdateManager(supportExpiry);
                // The authorized manager sees only what the license-filtered source exposes, so
                // Velopack's newest choice is already capped by the support expiry.
                var latestAllowedUpdateInfo = await authorizedManager.CheckForUpdatesAsync();
                _logger.LogDebug(
                    "Authorized update check completed. Target version: {TargetVersion}. Target package ID: {TargetPackageId}. Maximum supported version: {MaximumSupportedVersion}",
                    latestAllowedUpdateInfo?.TargetFullRelease.Version,
                    latestAllowedUpdateInfo?.TargetFullRelease.PackageId,
                    maximumSupportedVersion);

                latestAllowedUpdate = latestAllowedUpdateInfo is null
                    ? null
                    : new UpdateAppInfo
                    {
                        Version = latestAllowedUpdateInfo.TargetFullRelease.Version.ToString(),
                        ReleaseNotes = LocalReleaseNotesProvider.GetOverride(
                            latestAllowedUpdateInfo.TargetFullRelease.NotesMarkdown ??
                            latestAllowedUpdateInfo.TargetFullRelease.NotesHTML,
                            _logger),
                        Source = new AuthorizedUpdate(
                            authorizedManager,
                            latestAllowedUpdateInfo,
                            GetExpectedAppId(),
                            maximumSupportedVersion)
                    };
            }
            else
                latestAllowedUpdate = await GetLatestUpdateFromFeedAsync(CreateAllowedSource(), ct);

            var latestPublishedUpdate = await latestPublishedUpdateTask;
            var releaseHistory = await releaseHistoryTask;
            // The history entries matching the allowed or published version take the notes already
            // resolved for those updates, so the list and the update details show the same text.
            releaseHistory = ApplyLatestReleaseNoteOverrides(releaseHistory, latestAllowedUpdate, latestPublishedUpdate);
            _logger.LogInformation(
                "Update check finished: current version {CurrentVersion}, latest allowed {LatestAllowedVersion}, latest published {LatestPublishedVersion}",
                _currentVersion,
                latestAllowedUpdate?.Version ?? "none",
                latestPublishedUpdate?.Version ?? "none");

            return new UpdateCheckResult
            {
                LatestAllowedUpdate = latestAllowedUpdate,
                LatestPublishedUpdate = latestPublishedUpdate,
                ReleaseHistory = releaseHistory
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogDebug("Update check was cancelled");
            return new UpdateCheckResult { IsSuccessful = false };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check for updates");
            return new UpdateCheckResult { IsSuccessful = false };
        }
    }

    private Task<UpdateAppInfo?> GetLatestPublishedUpdateAsync(CancellationToken ct)
    {
        return GetLatestUpdateFromFeedAsync(_unfilteredSource, ct);
    }

    /// <summary>
    /// Marks each published version as license-covered when the filtered feed lists the same
    /// version. For example, published 1.0, 1.1 and 1.2 with allowed 1.0 and 1.1 leaves 1.2
    /// uncovered. With an inactive license, the allowed set is empty and nothing is covered.
    /// </summary>
    private async Task<IReadOnlyList<ReleaseNoteInfo>> GetReleaseHistoryAsync(CancellationToken ct)
    {
        var publishedTask = GetReleaseHistoryCandidatesAsync(_unfilteredSource, ct);
        var allowedTask = _licensePort.IsLicenseActive
            ? GetReleaseHistoryCandidatesAsync(CreateAllowedSource(), ct)
            : Task.FromResult<IReadOnlyList<ReleaseHistoryCandidate>>(Array.Empty<ReleaseHistoryCandidate>());

        // Waiting on both means a failure in either feed read surfaces here, before any partial
        // result is used.
        await Task.WhenAll(publishedTask, allowedTask);
        var allowedReleases = await allowedTask;
        var allowedVersions = allowedReleases.Select(release => release.Version).ToHashSet();
        var publishedReleases = (await publishedTask)
            .Select(release => release with { IsLicenseCovered = allowedVersions.Contains(release.Version) });

        return ReleaseHistoryBuilder.Build(_currentVersion, publishedReleases, _licensePort.IsLicenseActive);
    }

    private async Task<IReadOnlyList<ReleaseHistoryCandidate>> GetReleaseHistoryCandidatesAsync(IUpdateSource source, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var appId = GetExpectedAppId();
        var filterByPackageId = !IsPackageIdValidationBypassed();

        // Assets are kept only if their package ID matches the app ID, ignoring case, unless
        // validation is bypassed. They are then grouped so each version yields exactly one
        // candidate.
        return (await source.GetReleaseFeed(
                new VelopackLoggerAdapter(_logger),
                appId,
                GetChannel()))
            .Assets
            .Where(asset => !filterByPackageId ||
                            string.Equals(asset.PackageId, appId, StringComparison.OrdinalIgnoreCase))
            .GroupBy(asset => asset.Version)
            .Select(group =>
            {
                // True sorts above false, so an asset with non-blank notes is picked over one
                // without. Equal assets keep feed order, because OrderByDescending is stable.
                var asset = group
                    .OrderByDescending(candidate => !string.IsNullOrWhiteSpace(candidate.NotesMarkdown ?? candidate.NotesHTML))
                    .First();
                return new ReleaseHistoryCandidate(
                    asset.Version,
                    asset.NotesMarkdown ?? asset.NotesHTML,
                    false);
            })
            .ToArray();
    }

    /// <summary>
    /// Builds a version-to-notes map from the two resolved updates and puts those notes onto
    /// matching history entries. Version strings are compared ordinally, and updates with null or
    /// blank notes are ignored.
    /// </summary>
    internal static IReadOnlyList<ReleaseNoteInfo> ApplyLatestReleaseNoteOverrides(
        IReadOnlyList<ReleaseNoteInfo> releaseHistory,
        UpdateAppInfo? latestAllowed,
        UpdateAppInfo? latestPublished)
    {
        // The allowed update comes first in the array, so when both updates share a version,
        // group.First() keeps its notes. For example, allowed 2.1 with notes A and published 2.1
        // with notes B gives A.
        var releaseNotesByVersion = new[] { latestAllowed, latestPublished }
            .Where(update => update is not null)
            .Select(update => update!)
            .Where(update => !string.IsNullOrWhiteSpace(update.ReleaseNotes))
            .GroupBy(update => update.Version, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().ReleaseNotes!, StringComparer.Ordinal);

        return releaseHistory
            .Select(release => releaseNotesByVersion.TryGetValue(release.Version, out var releaseNotes)
                ? release with { ReleaseNotes = releaseNotes }
                : release)
            .ToArray();
    }

    private UpdateManager CreateAuthorizedUpdateManager(DateTime supportExpiry)
    {
        return new UpdateManager(CreateAllowedSource(supportExpiry), _options, _velopackLocator);
    }

    private IUpdateSource CreateAllowedSource()
    {
        return CreateAllowedSource(_licensePort.SupportExpiry);
    }

    /// <summary>
    /// A web feed is rebuilt as a FilteredWebSource on the same base URI, and any other source is
    /// wrapped in LicenseFilteredUpdateSource. The last argument takes the same negated setting as
    /// filterByPackageId in the feed readers: it is true when the setting does not bypass
    /// validation.
    /// </summary>
    private IUpdateSource CreateAllowedSource(DateTime supportExpiry)
    {
        var bypassPackageIdValidation = !IsPackageIdValidationBypassed();
        return _unfilteredSource switch
        {
            SimpleWebSource webSource => new FilteredWebSource(
                webSource.BaseUri,
                supportExpiry,
                _currentVersion,
                null,
                30,
                bypassPackageIdValidation),
            _ => new LicenseFilteredUpdateSource(_unfilteredSource, supportExpiry, _currentVersion, bypassPackageIdValidation)
        };
    }

    /// <summary>
    /// The app ID comes from the base manager. A blank value throws, which CheckForUpdatesAsync
    /// turns into an unsuccessful result and the feed readers pass on to their callers.
    /// </summary>
    private string GetExpectedAppId()
    {
        var appId = _updateManager.AppId;
        if (!string.IsNullOrWhiteSpace(appId))
            return appId;

        throw new InvalidOperationException("The installed update package identity is unavailable.");
    }

    private string GetUpdateFetchDomain()
    {
        return _settings.Value.UpdateFetchDomain;
    }

    private string GetConfiguredChannel()
    {
        return _settings.Value.Channel;
    }

    /// <summary>
    /// Keeps only versions strictly above the current one and takes the highest. For example,
    /// current 1.4.0 with a feed of 1.3.0, 1.4.0, 1.5.0 and 2.0.0 gives 2.0.0, and an empty match
    /// gives null.
    /// </summary>
    private async Task<UpdateAppInfo?> GetLatestUpdateFromFeedAsync(IUpdateSource source, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var appId = GetExpectedAppId();
        var filterByPackageId = !IsPackageIdValidationBypassed();
        var channel = GetChannel();
        if (!filterByPackageId)
        {
            _logger.LogDebug(
                "Package ID filtering is bypassed while selecting updates from the configured feed. Resolved package ID: {PackageId}",
                appId);
        }

        var releaseFeed = await source.GetReleaseFeed(
            new VelopackLoggerAdapter(_logger),
            appId,
            channel);

        var allowedUpdates = releaseFeed.Assets
            .Where(asset => (!filterByPackageId ||
                              string.Equals(asset.PackageId, appId, StringComparison.OrdinalIgnoreCase))
                            && asset.Version.CompareTo(_currentVersion) > 0);
        var latestUpdate = allowedUpdates
            .OrderByDescending(asset => asset.Version)
            .FirstOrDefault();

        return latestUpdate is null
            ? null
            : new UpdateAppInfo
            {
                Version = latestUpdate.Version.ToString(),
                ReleaseNotes = LocalReleaseNotesProvider.GetOverride(
                    latestUpdate.NotesMarkdown ?? latestUpdate.NotesHTML,
                    _logger)
            };
    }

    /// <summary>
    /// A non-blank configured channel takes precedence, then the locator's channel. If neither is
    /// set, the method throws rather than reading the feed under an empty channel.
    /// </summary>
    private string GetChannel()
    {
        var configuredChannel = GetConfiguredChannel();
        if (!string.IsNullOrWhiteSpace(configuredChannel))
            return configuredChannel;

        var channel = _velopackLocator.Channel;
        if (!string.IsNullOrWhiteSpace(channel))
            return channel;

        throw new InvalidOperationException("The installed update package channel is unavailable.");
    }
    
    /// <summary>
    /// Authorization runs before timing starts, so a rejected update is neither timed nor
    /// downloaded. FailedUpdateDetector.Forget is reached only when the download completes without
    /// throwing.
    /// </summary>
    public async Task DownloadUpdatesAsync(UpdateAppInfo updateInfo, Action<int> progress, CancellationToken ct = default)
    {
        var authorized = GetAuthorizedUpdate(updateInfo);

        var downloadTiming = DownloadMetric.Start();
        await authorized.Manager.DownloadUpdatesAsync(authorized.UpdateInfo, progress, ct);
        downloadTiming.Log(_logger, authorized.UpdateInfo.TargetFullRelease.Version);
        FailedUpdateDetector.Forget();
    }

    public void ApplyUpdatesAndRestart(UpdateAppInfo updateInfo)
    {
        var authorized = GetAuthorizedUpdate(updateInfo);
        _logger.LogInformation("Installing update {TargetVersion} and restarting", authorized.UpdateInfo.TargetFullRelease.Version);
        authorized.Manager.ApplyUpdatesAndRestart(authorized.UpdateInfo);
    }

    /// <summary>
    /// GetAuthorizedUpdate throws before anything is stored, so an unauthorized update never
    /// reaches the schedule.
    /// </summary>
    public void ScheduleUpdateOnExit(UpdateAppInfo updateInfo)
    {
        var authorized = GetAuthorizedUpdate(updateInfo);
        _updateSchedule.Schedule(updateInfo);
        _logger.LogInformation(
            "Update {TargetVersion} is downloaded and will be installed when the application exits",
            authorized.UpdateInfo.TargetFullRelease.Version);
    }

    /// <summary>
    /// Take removes the stored entry, so this call acts on it at most once. Only the source type is
    /// checked here, because ScheduleUpdateOnExit ran the full checks when it stored the entry.
    /// </summary>
    public void InstallScheduledUpdateOnExit()
    {
        var updateInfo = _updateSchedule.Take();
        if (updateInfo is null)
            return;

        if (updateInfo.Source is not AuthorizedUpdate authorized)
        {
            _logger.LogWarning("The update scheduled for installation on exit is not an authorized update and is skipped");
            return;
        }

        // When another process with the same name exists, nothing is applied, and the entry
        // already taken is not put back.
        if (AnotherInstanceIsRunning())
        {
            _logger.LogInformation(
                "Update {TargetVersion} is not installed on exit because another TEMimage instance is running; it is installed at the next start",
                authorized.UpdateInfo.TargetFullRelease.Version);
            return;
        }

        _logger.LogInformation("Installing update {TargetVersion} now that the application is exiting", authorized.UpdateInfo.TargetFullRelease.Version);
        // Velopack waits for this process to exit, then applies the update with its UI shown and
        // without relaunching the app.
        authorized.Manager.WaitExitThenApplyUpdates(authorized.UpdateInfo, silent: false, restart: false, restartArgs: null);
    }

    /// <summary>
    /// Matches on the current process name and ignores this process's own Id. Every Process object
    /// returned is disposed in the finally block, even if Any throws.
    /// </summary>
    private static bool AnotherInstanceIsRunning()
    {
        using var current = Process.GetCurrentProcess();
        var processesWithSameName = Process.GetProcessesByName(current.ProcessName);
        try
        {
            return processesWithSameName.Any(process => process.Id != current.Id);
        }
        finally
        {
            foreach (var process in processesWithSameName)
                process.Dispose();
        }
    }

    /// <summary>
    /// Collects every failing condition before throwing so the warning lists them all at once.
    /// These are an inactive license, a package ID mismatch unless validation is bypassed, and a
    /// version above the stored ceiling.
    /// </summary>
    private AuthorizedUpdate GetAuthorizedUpdate(UpdateAppInfo updateInfo)
    {
        if (updateInfo.Source is not AuthorizedUpdate authorized)
        {
            _logger.LogWarning(
                "Rejected update authorization because the update was not created by the authorized update check. Source type: {SourceType}",
                updateInfo.Source?.GetType().FullName ?? "none");
            throw new InvalidOperationException("The selected update is not authorized by the active license.");
        }

        var target = authorized.UpdateInfo.TargetFullRelease;
        var expectedAppId = authorized.AppId;
        var validPackageId = string.Equals(target.PackageId, expectedAppId, StringComparison.OrdinalIgnoreCase);
        // A target equal to the ceiling passes. For example, a maximum of 3.2.0 allows 3.2.0 but
        // rejects 3.3.0.
        var isAuthorized = SemanticVersion.CompareByVersion(target.Version, authorized.MaximumSupportedVersion) <= 0;
        var packageIdValidationIsBypassed = IsPackageIdValidationBypassed();
        var failureReasons = new List<string>();
        if (!_licensePort.IsLicenseActive)
            failureReasons.Add("the license is inactive");
        if (!packageIdValidationIsBypassed && !validPackageId)
            failureReasons.Add("the target package ID does not match the authorized app ID");
        if (!isAuthorized)
            failureReasons.Add("the target version exceeds the authorized support limit");

        if (failureReasons.Count > 0)
        {
            _logger.LogWarning(
                "Rejected update authorization. Reasons: {FailureReasons}. Target version: {TargetVersion}. Maximum supported version: {MaximumSupportedVersion}. Target package ID: {TargetPackageId}. Authorized app ID: {AuthorizedAppId}. Package ID validation bypassed: {PackageIdValidationIsBypassed}",
                string.Join("; ", failureReasons),
                target.Version,
                authorized.MaximumSupportedVersion,
                target.PackageId,
                expectedAppId,
                packageIdValidationIsBypassed);

            throw new InvalidOperationException($"The selected update is not authorized by the active license.");
        }

        _logger.LogInformation(
            "Update {TargetVersion} authorized for installation (package ID {TargetPackageId}, package ID validation bypassed: {PackageIdValidationIsBypassed})",
            target.Version,
            target.PackageId,
            packageIdValidationIsBypassed);

        return authorized;
    }

    private bool IsPackageIdValidationBypassed()
    {
        return _settings.Value.BypassPackageIdValidation;
    }

    /// <summary>
    /// Shared by all instances; Start returns a timing that DownloadUpdatesAsync logs with the
    /// target version.
    /// </summary>
    private static readonly TimingMetric DownloadMetric = new("Updater", "update_download", "Downloaded update {TargetVersion}", LogLevel.Information);

    /// <summary>
    /// Private and nested, so only this class can create it. That makes the Source type check in
    /// GetAuthorizedUpdate and InstallScheduledUpdateOnExit a real gate against updates that did
    /// not come from the authorized check.
    /// </summary>
    private sealed record AuthorizedUpdate(UpdateManager Manager, UpdateInfo UpdateInfo, string AppId, SemanticVersion MaximumSupportedVersion);
}
