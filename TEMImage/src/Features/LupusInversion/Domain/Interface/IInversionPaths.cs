/*
 * Builds inversion run paths from a name and start time, derives log paths from an output path,
 * and manages run folders and their cleanup.
 */
namespace TEMImage.Features.LupusInversion.Domain.Interface;

public interface IInversionPaths
{
    /// <summary>
    /// Two-digit year, then month, day, hour, minute and second, joined by underscores.
    /// </summary>
    public const string RunTimestampFormat = "yy_MM_dd_HH_mm_ss";

    string GetInputPath(string inversionName, DateTime startedAtUtc);
    string GetOutputPath(string inversionName, DateTime startedAtUtc);
    string GetIterationLogPath(string outputPath);
    string GetLogPath(string outputPath);
    string GetErrorLogPath(string outputPath);
    void EnsureRunFolder(string inversionName);
    string GetRunFolderPath(string inversionName);
    void CleanupExpiredRunFolders(TimeSpan retention);
    void DeleteRunFiles(string outputPath, bool keepLogs);
    void RetainFailedRunFiles(string outputPath, int maxRetainedFailedRuns);
}
