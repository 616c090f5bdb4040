/*
 * Watches an inversion run's output directory for changes to its iteration log and error log. It
 * parses the whitespace-separated iteration table into progress snapshots and raises progress or
 * failure events. MonitorAsync resolves the paths and wires a FileSystemWatcher that queues
 * changed file names. A background task drains that queue in 500 ms waits until the token is
 * cancelled. Each successful parse replaces the run's snapshot and detection time in two
 * concurrent dictionaries, which the query and clear methods read or reset. A separate static path
 * parses a byte copy of the log with stricter header and numeric checks, keeping only the last row
 * per iteration.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.ValueObjects;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Infrastructure;
/// <summary>
/// Both dictionaries are keyed by inversion id, so one instance holds state for every run it has
/// monitored until ClearProgress or ClearAll removes it.
/// </summary>
public class InversionMonitor(
    IInversionPaths inversionPaths,
    IEventSystem eventSystem,
    ILogger<InversionMonitor> logger)
{
    /// <summary>
    /// Latest parsed snapshot per inversion id, written by the monitor loop and read by
    /// GetProgress.
    /// </summary>
    private readonly ConcurrentDictionary<long, InversionProgress> _iterationMetrics = new();
    /// <summary>
    /// UTC time of the latest snapshot per inversion id; the loop writes it right after the
    /// snapshot, as two separate writes.
    /// </summary>
    private readonly ConcurrentDictionary<long, DateTime> _lastIterationDetectedAtUtc = new();

    /// <summary>
    /// Path resolution and validation run synchronously, so their exceptions throw from this call
    /// rather than faulting the returned task. The task ends only when ct is cancelled.
    /// onFirstIterationAction receives the inversion id the first time the log yields a non-null
    /// snapshot.
    /// </summary>
    public Task MonitorAsync(InversionRun run, Action<long> onFirstIterationAction, CancellationToken ct)
    {
        var outputPath = inversionPaths.GetOutputPath(run.InversionName, run.StartTime);
        if (string.IsNullOrWhiteSpace(outputPath))
            throw new InvalidOperationException("Failed to determine output path");

        var iterationLog = inversionPaths.GetIterationLogPath(outputPath);
        // The watched directory is the iteration log's parent; the error log is matched only by
        // file name, so its changes are seen only if it lives in that same directory.
        var inversionDir = Path.GetDirectoryName(iterationLog);
        if (string.IsNullOrEmpty(inversionDir))
            throw new InvalidOperationException("Failed to determine inversion directory");
        var errorLog = inversionPaths.GetErrorLogPath(outputPath);

        logger.LogDebug("Monitoring inversion {InversionId} ({InversionName}) in {RunFolderPath}",run.InversionId, run.InversionName, inversionDir);


        // Create a file system watcher for the iterLog file instead of polling

        var watcher = new FileSystemWatcher(inversionDir)
        {
            NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite
        };
        // Watcher events arrive on other threads; the blocking collection hands their names to the
        // single loop below, so logs are parsed one change at a time in arrival order. A null name
        // is stored as an empty string.
        var changedNames = new BlockingCollection<string>();
        watcher.Changed += (_, e) => changedNames.Add(e.Name ?? string.Empty);

        return Task.Run(() =>
        {
            // Disposing the watcher inside the task ties its lifetime to the loop, which ends on
            // cancellation or an escaping exception.
            using (watcher)
            {
                // Raising starts only once the loop is about to run, so no names queue up before
                // anyone drains them.
                watcher.EnableRaisingEvents = true;
                var firstIteration = true;

                while (!ct.IsCancellationRequested)
                {
                    // The 500 ms timeout bounds how long a cancellation goes unnoticed when no
                    // file changes; TimedOut is true when nothing arrived in that window.
                    var waitRes = (TimedOut: !changedNames.TryTake(out var changedName, TimeSpan.FromMilliseconds(500)), Name: changedName);

                    // Checked again after the wait so a name taken just as cancellation happens is
                    // dropped instead of processed.
                    if (ct.IsCancellationRequested)
                        return;

                    if (!waitRes.TimedOut)
                    {
                        // Size and LastWrite notifications can both fire for one write; each
                        // triggers a full reread, which yields the same snapshot, just another
                        // event.
                        if (waitRes.Name != null && waitRes.Name.Equals(Path.GetFileName(iterationLog)))
                        {
                            logger.LogTrace("Iteration log changed: {IterationLogPath}", iterationLog);
                            // Null means the file was locked or held no data rows; the loop simply
                            // waits for the next change without raising an event.
                            var iterationMetrics = ReadIterationFile(iterationLog, run.MaximumIterations);
                            if (iterationMetrics == null)
                                continue;

                            // firstIteration is local to this call, so each MonitorAsync call
                            // fires the callback at most once.
                            if (firstIteration)
                            {
                                onFirstIterationAction(run.InversionId);
                                firstIteration = false;
                            }

                            // The same timestamp goes into the event and the stored dictionary, so
                            // GetLastIterationDetectedAt matches what listeners received.
                            var detectedAtUtc = DateTime.UtcNow;
                            eventSystem.Raise(new InversionProgressEvent(
                                run.InversionId,
                                ProcessState.Running,
                                ConvertToProgressInfo(iterationMetrics, detectedAtUtc)
                            ));

                            _iterationMetrics[run.InversionId] = iterationMetrics;
                            _lastIterationDetectedAtUtc[run.InversionId] = detectedAtUtc;
                        }

                        // Any change to the error log raises a Failed event even when its text
                        // cannot be read; the loop keeps running, so further changes raise further
                        // Failed events.
                        if (waitRes.Name != null && waitRes.Name.Equals(Path.GetFileName(errorLog)))
                        {
                            try
                            {
                                var errorText = File.ReadAllText(errorLog);
                                logger.LogWarning(
                                    "Inversion {InversionId} wrote an error log at {ErrorLogPath}: {Error}",
                                    run.InversionId,
                                    errorLog,
                                    errorText);
                            }
                            catch (IOException readEx)
                            {
                                logger.LogWarning(
                                    "Failed to read inversion error log {ErrorLogPath}: {ErrorMessage}",
                                    errorLog,
                                    readEx.Message);
                            }
                            catch (UnauthorizedAccessException readEx)
                            {
                                logger.LogWarning(
                                    "No access to inversion error log {ErrorLogPath}: {ErrorMessage}",
                                    errorLog,
                                    readEx.Message);
                            }

                            eventSystem.Raise(new InversionProgressEvent(
                                run.InversionId,
                                ProcessState.Failed,
                                error: "Inversion failed see log for more details"));
                        }
                    }
                }
            }
        }, ct);

    }

    /// <summary>
    /// Null when no snapshot was recorded for this id or it was cleared.
    /// </summary>
    public InversionProgress? GetProgress(long inversionId)
        => _iterationMetrics.GetValueOrDefault(inversionId);
    
    /// <summary>
    /// Removing a missing id is a no-op for both dictionaries.
    /// </summary>
    public void ClearProgress(long inversionId)
    {
        _iterationMetrics.TryRemove(inversionId, out _);
        _lastIterationDetectedAtUtc.TryRemove(inversionId, out _);
    }

    public void ClearAll()
    {
        _iterationMetrics.Clear();
        _lastIterationDetectedAtUtc.Clear();
    }

    public DateTime? GetLastIterationDetectedAt(long inversionId)
        => _lastIterationDetectedAtUtc.TryGetValue(inversionId, out var detectedAtUtc)
            ? detectedAtUtc
            : null;
    /// <summary>
    /// One-off read outside the watcher loop; null when the file is missing, locked or has no data
    /// rows. Stored snapshots are not touched.
    /// </summary>
    public InversionProgress? ReadProgressFromDisk(string outputPath, int maximumIterations)
    {
        var logPath = inversionPaths.GetIterationLogPath(outputPath);
        return File.Exists(logPath) ? ReadIterationFile(logPath, maximumIterations) : null;
    }

    /// <summary>
    /// Unlike the file path, this accepts a header only if its first column is exactly Iteration
    /// and its second starts with Data, and it rejects rows with any non-numeric token. Empty input
    /// returns null.
    /// </summary>
    public static InversionProgress? ParseIterationLogBytes(byte[] content, int maximumIterations)
    {
        if (content.Length == 0)
            return null;

        using var stream = new MemoryStream(content);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);

        List<IterationMetrics> iterationsMetrics = [];
        List<string> headers = [];

        while (reader.ReadLine() is { } line)
        {
            if (TryParseIterationLineStatic(line, ref headers) is { } metrics)
                iterationsMetrics.Add(metrics);
        }

        // Keep only the most recent parsed row per iteration.
        iterationsMetrics = iterationsMetrics
            .GroupBy(metrics => metrics.Iteration)
            .Select(group => group.Last())
            .OrderBy(metrics => metrics.Iteration)
            .ToList();

        // After the grouping above, rows with iterations 3, 1, 2, 1 become 1 (the second row with
        // 1), 2, 3, so the final element is the highest iteration.
        return ConvertToProgressStatic(iterationsMetrics, maximumIterations);
    }

    /// <summary>
    /// Percent is computed in double, so iteration 15 of 60 gives 15 / 60 * 100 = 25.0 instead of
    /// integer 0. The last row is taken in list order, which for the file path is the last line
    /// written.
    /// </summary>
    private InversionProgressEvent.ProgressInfo? ConvertToProgressInfo(InversionProgress progress, DateTime iterationDetectedAtUtc)
    {
        if (progress.IterationMetrics.Count == 0)
            return null;

        var lastIteration = progress.IterationMetrics.Last();

        return new InversionProgressEvent.ProgressInfo(
            lastIteration.Iteration,
            progress.MaximumIterations,
            (double)lastIteration.Iteration / progress.MaximumIterations * 100,
            lastIteration.DataMisfit,
            lastIteration.Prior,
            lastIteration.Vertical,
            lastIteration.Lateral,
            lastIteration.RelativeChange,
            lastIteration.TotalAbs,
            lastIteration.IterationTimeSeconds,
            iterationDetectedAtUtc
        );
    }

    /// <summary>
    /// FileShare.ReadWrite lets the log be read while the inversion process still has it open for
    /// writing. The headers list is fresh per read, so the file's first non-blank line is always
    /// treated as the header.
    /// </summary>
    private InversionProgress? ReadIterationFile(string logPath, int maximumIterations)
    {
        try
        {
            using var fileStream = new FileStream(
                logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            using var streamReader = new StreamReader(fileStream, System.Text.Encoding.UTF8);

            List<IterationMetrics> iterationsMetrics = [];
            List<string> headers = [];
            while (streamReader.ReadLine() is { } line)
            {
                if (TryParseIterationLine(line, ref headers) is { } iteration)
                    iterationsMetrics.Add(iteration);
            }

            return ConvertToProgress(iterationsMetrics, maximumIterations);
        }
        catch (IOException)
        {
            logger.LogTrace("Iteration log {IterationLogPath} is locked; retrying on the next change", logPath);
            return null; 
        }
       
    }

    /// <summary>
    /// Rows are mapped in file order with no deduplication, so a repeated iteration appears twice.
    /// </summary>
    private InversionProgress? ConvertToProgress(List<IterationMetrics> iterationsMetrics, int maximumIterations)
    {
        if (iterationsMetrics.Count == 0)
            return null;

        var iterationResults = iterationsMetrics.Select(i => new InversionProgress.IterationMetric(
            i.Iteration, 
            i.DataMisfit, 
            i.Prior, 
            i.Vertical, 
            i.Lateral, 
            i.RelativeChange, 
            i.TotalAbs, 
            i.IterationTimeSeconds)).ToList();
        
        return new InversionProgress(maximumIterations,iterationResults);
    }

   
    /// <summary>
    /// headers is passed by ref so the first non-blank line can replace the caller's empty list,
    /// and later lines are parsed against it. Any first line is accepted as header, whatever it
    /// contains.
    /// </summary>
    private IterationMetrics? TryParseIterationLine(string line, ref List<string> headers)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;


        if (headers.Count == 0)
        {
           headers = [.. line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)];
           logger.LogTrace("Iteration log headers: {Headers}", string.Join(", ", headers));
           return null;
        }

        // A null separator splits on any whitespace, and RemoveEmptyEntries collapses runs of
        // spaces or tabs, so column alignment does not matter.
        var values = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // A line with a different token count, such as a partly written final line, is skipped.
        if (values.Length != headers.Count)
        {
            logger.LogDebug(
                "Skipping iteration log line with {ValueCount} values for {HeaderCount} headers",
                values.Length,
                headers.Count);
            return null;
        }

        var metrics = new IterationMetrics();
        try
        {
            for (int i = 0; i < headers.Count; i++)
            {
                var key = headers[i];
                var value = values[i];

                // Headers are matched by case-insensitive prefix, first match wins, and unknown
                // headers are ignored. Iteration and Data use Parse, so a bad value throws and
                // discards the whole row. The other columns use TryParse and stay 0 when parsing
                // fails.
                if (key.StartsWith("Iteration", StringComparison.OrdinalIgnoreCase))
                    metrics.Iteration = int.Parse(value, CultureInfo.InvariantCulture);
                else if (key.StartsWith("Data", StringComparison.OrdinalIgnoreCase))
                    metrics.DataMisfit = double.Parse(value, CultureInfo.InvariantCulture);
                else if (key.StartsWith("Time", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var time))
                    metrics.IterationTimeSeconds = time;
                else if (key.StartsWith("Prior", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var prior))
                    metrics.Prior = prior;
                else if (key.StartsWith("Vertical", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var vertical))
                    metrics.Vertical = vertical;
                else if (key.StartsWith("Lateral", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var lateral))
                    metrics.Lateral = lateral;
                else if (key.StartsWith("RelChange", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var relChange))
                    metrics.RelativeChange = relChange;
                else if (key.StartsWith("TotalAbs", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var totalAbs))
                    metrics.TotalAbs = totalAbs;
            }
            return metrics;
        }
        catch (Exception e)
        {
            // The row is dropped and parsing continues with the next line.
            logger.LogWarning(e, "Could not parse iteration log line {Line}", line);
            return null;
        }
    }

    /// <summary>
    /// Lines before a valid header, such as a banner, are ignored; headers stay empty, so each
    /// following line is tried as the header until one matches.
    /// </summary>
    private static IterationMetrics? TryParseIterationLineStatic(string line, ref List<string> headers)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;

        if (headers.Count == 0)
        {
            var candidateHeaders = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (candidateHeaders.Length > 1 &&
                candidateHeaders[0].Equals("Iteration", StringComparison.OrdinalIgnoreCase) &&
                candidateHeaders[1].StartsWith("Data", StringComparison.OrdinalIgnoreCase))
            {
                headers = [.. candidateHeaders];
            }

            return null;
        }

        var values = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Every token must parse as an invariant-culture float; a row containing "n/a" is skipped.
        // "5.0" passes this check but then fails int.Parse for the Iteration column, and the catch
        // below drops it.
        if (values.Length != headers.Count || !values.All(value => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
            return null;

        var metrics = new IterationMetrics();
        try
        {
            for (int i = 0; i < headers.Count; i++)
            {
                var key = headers[i];
                var value = values[i];

                if (key.StartsWith("Iteration", StringComparison.OrdinalIgnoreCase))
                    metrics.Iteration = int.Parse(value, CultureInfo.InvariantCulture);
                else if (key.StartsWith("Data", StringComparison.OrdinalIgnoreCase))
                    metrics.DataMisfit = double.Parse(value, CultureInfo.InvariantCulture);
                else if (key.StartsWith("Time", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var time))
                    metrics.IterationTimeSeconds = time;
                else if (key.StartsWith("Prior", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var prior))
                    metrics.Prior = prior;
                else if (key.StartsWith("Vertical", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var vertical))
                    metrics.Vertical = vertical;
                else if (key.StartsWith("Lateral", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var lateral))
                    metrics.Lateral = lateral;
                else if (key.StartsWith("RelChange", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var relChange))
                    metrics.RelativeChange = relChange;
                else if (key.StartsWith("TotalAbs", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var totalAbs))
                    metrics.TotalAbs = totalAbs;
            }

            return metrics;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same mapping as ConvertToProgress, but fed rows already deduplicated and sorted by
    /// iteration.
    /// </summary>
    private static InversionProgress? ConvertToProgressStatic(List<IterationMetrics> iterationsMetrics, int maximumIterations)
    {
        if (iterationsMetrics.Count == 0)
            return null;

        var iterationResults = iterationsMetrics.Select(i => new InversionProgress.IterationMetric(
            i.Iteration,
            i.DataMisfit,
            i.Prior,
            i.Vertical,
            i.Lateral,
            i.RelativeChange,
            i.TotalAbs,
            i.IterationTimeSeconds)).ToList();

        return new InversionProgress(maximumIterations, iterationResults);
    }

    /// <summary>
    /// Mutable holder filled column by column; properties whose column is absent from the header
    /// stay 0.
    /// </summary>
    private sealed class IterationMetrics
    {
        public int Iteration { get; set; }
        public double DataMisfit { get; set; }
        public double Prior { get; set; }
        public double Vertical { get; set; }
        public double Lateral { get; set; }
        public double RelativeChange { get; set; }
        public double TotalAbs { get; set; }
        public double IterationTimeSeconds { get; set; }
    }

}
