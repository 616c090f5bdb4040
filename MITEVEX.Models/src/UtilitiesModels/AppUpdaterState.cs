using NuGet.Versioning;
using Velopack;
using SemanticVersion = NuGet.Versioning.SemanticVersion;

namespace MITEVEX.Models.UtilitiesModels;

/// <summary>
/// One published state of the app updater; each change publishes a new instance.
/// </summary>
public class AppUpdaterState
{
    public AppUpdaterStateEnum State { get; init; }
    public int? DownloadProgress { get; init; }
    public UpdateInfo? UpdateInfo { get; init; }
    public bool? MeetsMinimumVersion { get; init; }
    public SemanticVersion? CurrentVersion { get; init; }
}
