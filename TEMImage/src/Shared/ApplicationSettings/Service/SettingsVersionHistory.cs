using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Settings;
using TEMImage.Shared.Services.Interfaces;
using Velopack;

namespace TEMImage.Shared.ApplicationSettings.Service;

/// <summary>
/// Remembers the newest program version that has run with these settings, so settings upgrades
/// can tell whether this run updated past a given version.
/// </summary>
public sealed class SettingsVersionHistory(ISetting<VersionHistorySettings> history, IApplicationVersionProvider versions)
{
    /// <summary>
    /// True when an older version up to <paramref name="version"/> ran before and this run is newer
    /// than it; false on a fresh install.
    /// </summary>
    public bool IsUpgradePast(SemanticVersion version)
    {
        if (!SemanticVersion.TryParse(history.Value.NewestVersion, out var previous))
        {
            return false;
        }

        return previous <= version && versions.CurrentVersion > version;
    }

    /// <summary>Stores the running version unless a newer one has already run.</summary>
    public void RecordCurrentVersion()
    {
        var current = versions.CurrentVersion;
        if (SemanticVersion.TryParse(history.Value.NewestVersion, out var previous) && previous >= current)
        {
            return;
        }

        history.Modify(settings =>
        {
            settings.NewestVersion = current.ToNormalizedString();
            return settings;
        });
    }
}
