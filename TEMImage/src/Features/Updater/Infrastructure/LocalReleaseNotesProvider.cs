using Microsoft.Extensions.Logging;

namespace TEMImage.Features.Updater.Infrastructure;

/// <summary>
/// Supplies local release notes without changing the update source or package hosting.
/// </summary>
internal static class LocalReleaseNotesProvider
{
    /// <summary>
    /// Both overloads return the fallback unchanged; neither the path nor this variable is read.
    /// </summary>
    internal const string EnvironmentVariableName = "TEMIMAGE_LOCAL_RELEASE_NOTES_PATH";

    internal static string? GetOverride(string? fallback, ILogger logger)
    {
        return fallback;
    }

    internal static string? GetOverride(string? fallback, ILogger logger, string path)
    {
        return fallback;
    }
}
