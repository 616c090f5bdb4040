using TEMImage.Features.Updater.Domain.Entities;

namespace TEMImage.Features.Updater.Domain.Interfaces;

/// <summary>
/// Port for update operations.
/// </summary>
public interface IUpdateManager
{
    /// <summary>
    /// Gets the currently running application version.
    /// </summary>
    public string CurrentVersion { get; }

    /// <summary>
    /// Whether an update has been downloaded and is ready to be applied on next exit.
    /// </summary>
    public bool IsUpdateScheduled { get; }

    /// <summary>
    /// Version that failed to apply on the last exit (for failure cooldown), or null if none.
    /// </summary>
    public string? FailedUpdateVersion { get; }

    /// <summary>
    /// Checks for available updates.
    /// </summary>
    public Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default);

    /// <summary>
    /// Downloads the updates for the given update information.
    /// </summary>
    public Task DownloadUpdatesAsync(UpdateAppInfo updateInfo, Action<int> progress,
        CancellationToken ct = default);

    /// <summary>
    /// Applies the updates and restarts the application.
    /// </summary>
    public void ApplyUpdatesAndRestart(UpdateAppInfo updateInfo);

    /// <summary>
    /// Schedules the downloaded update to be applied when the application exits,
    /// and records the scheduled version so a subsequent failure can be tracked.
    /// </summary>
    public void ScheduleUpdateOnExit(UpdateAppInfo updateInfo);

    /// <summary>
    /// Installs the scheduled update and restarts the application.
    /// </summary>
    public void InstallScheduledUpdateOnExit();
}
