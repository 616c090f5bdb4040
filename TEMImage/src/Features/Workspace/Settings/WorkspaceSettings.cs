using System.Collections.Generic;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.Workspace.Settings;

/// <summary>
/// Values in this class persist as application settings, keyed per database path where noted.
/// </summary>
[AppSettingsFeature(FeatureName = "Workspace", Icon = "🗃️", DeveloperSetting = true)]
public class WorkspaceSettings
{
    /// <summary>
    /// Last used database path
    /// We use it to determine which database to connect to on startup
    /// </summary>
    [AppSettingValue]
    public string LastWorkspacePath { get; set; } = string.Empty;

    /// <summary>
    /// Holds database paths in the stored order.
    /// </summary>
    public List<string> RecentWorkspaces { get; set; } = new();

    /// <summary>
    /// Per-database last-selected project. Keyed by database path; value is the
    /// project ID the user most recently picked.
    /// </summary>
    public Dictionary<string, int> LastProjectIdByDatabase { get; set; } = new();

    /// <summary>
    /// Per-database Map viewport. Keyed by database path.
    /// </summary>
    public Dictionary<string, MapViewportRecord> LastViewportByDatabase { get; set; } = new();

    /// <summary>
    /// Per-database, per-project last-selected line. Outer key = database path,
    /// inner key = project ID, value = line ID.
    /// </summary>
    public Dictionary<string, Dictionary<int, int>> LastLineByDatabaseAndProject { get; set; } = new();
}

/// <summary>
/// Last map view for one database; HadData records whether the map had data when this view was
/// saved.
/// </summary>
public sealed class MapViewportRecord
{
    public double CenterLon { get; set; }

    public double CenterLat { get; set; }

    /// <summary>
    /// Stored as a plain double with no range check here.
    /// </summary>
    public double Resolution { get; set; }

    public bool HadData { get; set; }
}
