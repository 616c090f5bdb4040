/*
 * Builds the file and folder paths for LupusInversion runs and deletes old run files. Runs live
 * under one root: the LUPUS_IO_ROOT environment variable if set, otherwise
 * LocalApplicationData/TEMImage/Lupus. Each inversion name gets a cleaned-up subfolder. Each run's
 * files share the prefix "timestamp_name": the JSON input and output, plus .log, _ite.log, .err
 * and .failed files derived from the output path. Every method works the root out again on each
 * call, so the only state kept is the logger. Deletion is limited to files that IsRunArtifactFile
 * recognises by extension and timestamp prefix.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.Interface;

namespace TEMImage.Features.LupusInversion.Infrastructure;

public class InversionPaths(ILogger<InversionPaths> logger) : IInversionPaths
{
    private const string OutputSuffix = "_output";
    private const string InputSuffix = "_input";
    private const string FailedMarkerExtension = ".failed";
    /// <summary>
    /// Gives 17 characters, such as "24_03_05_14_22_10"; IsRunArtifactFile cuts a name's prefix at
    /// this length.
    /// </summary>
    private const string RunTimestampFormat = "yy_MM_dd_HH_mm_ss";
    /// <summary>
    /// Uses 12-hour hours and is only read when recognising artifacts; it has the same length, so
    /// the same 17-character slice serves both formats.
    /// </summary>
    private const string LegacyRunTimestampFormat = "yy_MM_dd_hh_mm_ss";

    public string GetInputPath(string inversionName, DateTime startedAtUtc)
    {
        var runFolder = GetRunFolder(inversionName);
        // The DateTime is formatted exactly as passed; no time-zone conversion happens here.
        var timestamp = startedAtUtc.ToString(RunTimestampFormat, CultureInfo.InvariantCulture);
        // The folder uses the trimmed, defaulted name from SanitizeFolderName, but the file name
        // uses the name with only invalid characters replaced.
        return Path.Combine(runFolder, $"{timestamp}_{ReplaceInvalidFileNameChars(inversionName)}{InputSuffix}.json");
    }

    public string GetOutputPath(string inversionName, DateTime startedAtUtc)
    {
        var runFolder = GetRunFolder(inversionName);
        var timestamp = startedAtUtc.ToString(RunTimestampFormat, CultureInfo.InvariantCulture);
        return Path.Combine(runFolder, $"{timestamp}_{ReplaceInvalidFileNameChars(inversionName)}{OutputSuffix}.json");
    }

    public void EnsureRunFolder(string inversionName)
    {
        // CreateDirectory also creates the root if it is missing, and does nothing if the folder
        // already exists.
        Directory.CreateDirectory(GetRunFolder(inversionName));
    }

    public string GetIterationLogPath(string outputPath)
    {
        var dir = Path.GetDirectoryName(outputPath);
        // A bare file name gives an empty directory and a root path gives null; both throw, and
        // DeleteRunFiles lets that exception escape.
        if (dir == null || string.IsNullOrWhiteSpace(dir))
        {
            throw new InvalidOperationException(
                "Failed to determine output log directory from output path: " + outputPath);
        }

        // "…_output.json" becomes "…_output_ite.log", in the same folder.
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(outputPath) + "_ite.log");
    }

    /// <summary>
    /// "…_output.json" becomes "…_output.log".
    /// </summary>
    public string GetLogPath(string outputPath) => Path.ChangeExtension(outputPath, ".log");

    public string GetErrorLogPath(string outputPath) => Path.ChangeExtension(outputPath, ".err");

    private static string ResolveInversionFolder()
    {
        var configuredRoot = Environment.GetEnvironmentVariable("LUPUS_IO_ROOT");
        if (!string.IsNullOrWhiteSpace(configuredRoot))
        {
            // A relative value is resolved against the current working directory.
            return Path.GetFullPath(configuredRoot);
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TEMImage",
            "Lupus");
    }

    public string GetRunFolderPath(string inversionName) => GetRunFolder(inversionName);

    /// <summary>
    /// Runs in three sweeps: whole expired folders, then single expired artifact files, then
    /// folders left empty. A failed delete is counted as skipped and the sweep carries on, so one
    /// failure never stops the rest.
    /// </summary>
    public void CleanupExpiredRunFolders(TimeSpan retention)
    {
        // A zero or negative retention turns cleanup off.
        if (retention <= TimeSpan.Zero)
        {
            return;
        }

        var ioRoot = ResolveInversionFolder();
        if (!Directory.Exists(ioRoot))
        {
            return;
        }
        // With a 7-day retention, anything written in the last 7 days is kept.
        var cutoffUtc = DateTime.UtcNow - retention;
        var deletedFolders = 0;
        var deletedFiles = 0;
        var skipped = 0;

        // Whole run folders go first when their own write time is past the cutoff and they hold only
        // old run artifacts; other folders are then swept file by file.
        foreach (var droppedFolder in Directory.EnumerateDirectories(ioRoot))
        {
            try
            {
                // A folder survives if its own write time is recent, or if any file anywhere below
                // it is not a run artifact or is recent. An old, empty folder passes this test and
                // is deleted.
                if (Directory.GetLastWriteTimeUtc(droppedFolder) >= cutoffUtc
                    || Directory.EnumerateFiles(droppedFolder, "*", SearchOption.AllDirectories)
                        .Any(file => !IsRunArtifactFile(file) || File.GetLastWriteTimeUtc(file) >= cutoffUtc))
                {
                    continue;
                }

                Directory.Delete(droppedFolder, recursive: true);
                deletedFolders++;
            }
            catch (IOException)
            {
                skipped++;
            }
            catch (UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        // The list is built before anything is deleted, so deleting never changes the enumeration
        // in progress. Files that are not run artifacts are never touched.
        foreach (var runArtifact in Directory.EnumerateFiles(ioRoot, "*", SearchOption.AllDirectories)
            .Where(IsRunArtifactFile)
            .ToList())
        {
            try
            {
                if (File.GetLastWriteTimeUtc(runArtifact) >= cutoffUtc)
                {
                    continue;
                }

                File.Delete(runArtifact);
                deletedFiles++;
            }
            catch (IOException)
            {
                skipped++;
            }
            catch (UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        // Also removes folders that were already empty; the root itself is never listed, so it
        // stays.
        DeleteEmptyRunFolders(ioRoot);

        // The skipped count covers folders and files together.
        if (deletedFolders > 0 || deletedFiles > 0 || skipped > 0)
        {
            logger.LogInformation(
                "Inversion run cleanup removed {FolderCount} folders and {FileCount} files older than {RetentionDays} days from {Folder}; {SkippedCount} could not be removed",
                deletedFolders, deletedFiles, retention.TotalDays, ioRoot, skipped);
        }
    }

    /// <summary>
    /// With keepLogs set, only the JSON output and input are deleted. Otherwise the logs, the .err
    /// file and the .failed marker are deleted too. Files that are missing are skipped, and failed
    /// deletes are logged rather than thrown.
    /// </summary>
    public void DeleteRunFiles(string outputPath, bool keepLogs)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return;
        }

        var paths = new List<string> { outputPath };
        // Null when the output name does not end in "_output"; then only the output itself is
        // covered.
        var inputPath = GetInputPathFromOutputPath(outputPath);
        if (inputPath != null)
        {
            paths.Add(inputPath);
        }

        if (!keepLogs)
        {
            paths.Add(GetLogPath(outputPath));
            // May throw InvalidOperationException before anything has been deleted.
            paths.Add(GetIterationLogPath(outputPath));
            paths.Add(GetErrorLogPath(outputPath));
            paths.Add(Path.ChangeExtension(outputPath, FailedMarkerExtension));
        }

        foreach (var path in paths)
        {
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning("Failed to delete inversion run file {FilePath}: {ErrorMessage}",
                    path, ex.Message);
            }
        }

        // A per-run folder can be fully removed when nothing else remains in it.
        var folder = Path.GetDirectoryName(outputPath);
        try
        {
            if (folder != null && Directory.Exists(folder)
                                 && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                // A non-recursive delete; if an entry appears after the check, the IOException is
                // logged.
                Directory.Delete(folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("Failed to delete empty inversion run folder {Folder}: {ErrorMessage}",
                folder, ex.Message);
        }
    }

    /// <summary>
    /// Marks this run as failed. It then keeps only the newest maxRetainedFailedRuns failed runs
    /// across every inversion folder under the root and deletes the files of the rest. For example,
    /// with a limit of 3 and five markers, the two oldest runs lose all their files. With a limit
    /// of 0 or less, every marker is deleted, including the one just written.
    /// </summary>
    public void RetainFailedRunFiles(string outputPath, int maxRetainedFailedRuns)
    {
        var folder = Path.GetDirectoryName(outputPath);
        // Returns without writing a marker if the output folder is gone.
        if (string.IsNullOrWhiteSpace(outputPath) || folder == null || !Directory.Exists(folder))
        {
            return;
        }

        // Overwrites an existing marker, which refreshes its write time. Write errors are not
        // caught.
        File.WriteAllText(Path.ChangeExtension(outputPath, FailedMarkerExtension), string.Empty);

        var failedRuns = Directory.EnumerateFiles(
                ResolveInversionFolder(), "*.failed", SearchOption.AllDirectories)
            .Select(marker => new FileInfo(marker))
            .OrderByDescending(marker => marker.LastWriteTimeUtc)
            .ThenByDescending(marker => marker.Name, StringComparer.Ordinal)
            .Skip(maxRetainedFailedRuns)
            .ToList();
        foreach (var failedRun in failedRuns)
        {
            // "x_output.failed" maps to "x_output.json", and DeleteRunFiles then finds the input,
            // the logs and the marker from that path.
            DeleteRunFiles(Path.ChangeExtension(failedRun.FullName, ".json"), keepLogs: false);
        }

        if (failedRuns.Count > 0)
        {
            logger.LogDebug(
                "Deleted the files of {Count} older failed inversion runs, keeping the newest {Kept}",
                failedRuns.Count, maxRetainedFailedRuns);
        }
    }

    /// <summary>
    /// ".../24_03_05_14_22_10_A_output.json" gives ".../24_03_05_14_22_10_A_input.json"; the suffix
    /// match is case-sensitive.
    /// </summary>
    private static string? GetInputPathFromOutputPath(string outputPath)
    {
        // The input file is the output path with its "_output" suffix swapped out.
        var name = Path.GetFileNameWithoutExtension(outputPath);
        if (!name.EndsWith(OutputSuffix, StringComparison.Ordinal))
        {
            return null;
        }

        var baseName = name[..^OutputSuffix.Length];
        return Path.Combine(Path.GetDirectoryName(outputPath) ?? string.Empty,
            baseName + InputSuffix + ".json");
    }

    /// <summary>
    /// A child path is always longer than its parent, so sorting by length puts every child before
    /// its parent. A parent emptied in the same pass is then removed too. The list is built before
    /// any deletion starts.
    /// </summary>
    private static void DeleteEmptyRunFolders(string ioRoot)
    {
        // Deepest first, so a parent is considered once its children have been removed.
        foreach (var directory in Directory
                     .EnumerateDirectories(ioRoot, "*", SearchOption.AllDirectories)
                     .OrderByDescending(path => path.Length)
                     .ToList())
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (IOException)
            {
                // Retried on the next sweep.
            }
            catch (UnauthorizedAccessException)
            {
                // Retried on the next sweep.
            }
        }
    }

    // Only run artifacts this store writes may be deleted.
    internal static bool IsRunArtifactFile(string path)
    {
        // Only .json, .log, .err and .failed files qualify; the extension check ignores case.
        var extension = Path.GetExtension(path);
        if (!extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".log", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".err", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(FailedMarkerExtension, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var stem = Path.GetFileNameWithoutExtension(path);
        // The stem must be longer than 17 characters and start with a timestamp in either format.
        // For example, "24_03_05_14_22_10_A_output" passes, while "notes" and a bare 17-character
        // timestamp fail.
        return stem.Length > RunTimestampFormat.Length
               && DateTime.TryParseExact(
                   stem[..RunTimestampFormat.Length],
                   [RunTimestampFormat, LegacyRunTimestampFormat],
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out _);
    }

    private static string GetRunFolder(string inversionName)
    {
        var ioRoot = ResolveInversionFolder();
        var folderName = SanitizeFolderName(inversionName);
        return Path.Combine(ioRoot, folderName);
    }

    /// <summary>
    /// Replaces characters the OS rejects in file names with '_' and keeps the rest of the name as
    /// it is, so a name without such characters keeps the file names of earlier runs.
    /// </summary>
    private static string ReplaceInvalidFileNameChars(string name)
    {
        // The list depends on the OS. On Unix only '/' and '\0' are replaced, so "A/B" becomes
        // "A_B".
        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(name.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
    }

    private static string SanitizeFolderName(string folderName)
    {
        if (string.IsNullOrWhiteSpace(folderName))
        {
            return "unnamed-inversion";
        }

        var sanitized = ReplaceInvalidFileNameChars(folderName).Trim();

        return string.IsNullOrWhiteSpace(sanitized) ? "unnamed-inversion" : sanitized;
    }
}
