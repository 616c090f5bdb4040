/*
 * Collects three independent diagnostics as text. The registry reader returns a record, while the
 * heap and runtime-counter readers append lines to a caller's StringBuilder. The counter listener
 * starts receiving events when it is constructed and keeps the last value of each counter.
 * RecordRuntimeEvents then waits RecordingTime and prints whatever has arrived by then. None of
 * the three shares state with the others.
 */
using System.Diagnostics.Tracing;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.PC;

/// <summary>
/// Whether, and when, Windows installs its updates on its own, from the Windows Update policy
/// and settings keys of the registry.
/// </summary>
public static class WindowsUpdateScheduleReader
{
    /// <summary>
    /// AutomaticUpdatesEnabled is null off Windows and false when the policy's NoAutoUpdate is 1.
    /// It is true otherwise, even when neither registry key exists.
    /// </summary>
    public record WindowsUpdateSchedule(bool? AutomaticUpdatesEnabled, string Status);

    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
    private const string SettingsKey = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";

    public static WindowsUpdateSchedule GetWindowsUpdateSchedule()
    {
        // This guard is what lets ReadFromRegistry, marked windows-only, be called from code that
        // runs on every platform.
        if (!OperatingSystem.IsWindows())
        {
            return new WindowsUpdateSchedule(null, "Windows Update: not a Windows computer.");
        }
        return ReadFromRegistry();
    }

    [SupportedOSPlatform("windows")]
    private static WindowsUpdateSchedule ReadFromRegistry()
    {
        // OpenSubKey returns null for a missing key. Through the ?. reads below, every value then
        // becomes null, and the status reads "Windows Update: automatic updates are on."
        using var policy = Registry.LocalMachine.OpenSubKey(PolicyKey);
        using var settings = Registry.LocalMachine.OpenSubKey(SettingsKey);
        // Only a DWORD of exactly 1 switches updates off. Registry DWORDs come back as int, so a
        // value stored under another type does not match.
        if (policy?.GetValue("NoAutoUpdate") is int noAutoUpdate && noAutoUpdate == 1)
        {
            return new WindowsUpdateSchedule(false, "Windows Update: automatic updates are switched off by policy.");
        }
        // The `as int?` casts give null for an absent value or one that is not a DWORD. A part of
        // the status is added only when both of its values are present.
        var day = policy?.GetValue("ScheduledInstallDay") as int?;
        var hour = policy?.GetValue("ScheduledInstallTime") as int?;
        var activeStart = settings?.GetValue("ActiveHoursStart") as int?;
        var activeEnd = settings?.GetValue("ActiveHoursEnd") as int?;
        var status = new StringBuilder("Windows Update: automatic updates are on");
        if (day.HasValue && hour.HasValue)
        {
            // Day 0 means every day. For example, day 3 with hour 2 appends ", installing on day 3
            // of the week at 2:00".
            status.Append(day == 0 ? $", installing every day at {hour}:00" : $", installing on day {day} of the week at {hour}:00");
        }
        if (activeStart.HasValue && activeEnd.HasValue)
        {
            // For example, ActiveHoursStart 8 and ActiveHoursEnd 17 append ", restarts kept out of
            // the active hours 8:00 to 17:00".
            status.Append($", restarts kept out of the active hours {activeStart}:00 to {activeEnd}:00");
        }
        return new WindowsUpdateSchedule(true, status.Append('.').ToString());
    }
}

/// <summary>
/// What the garbage collector reports of the program's managed heap.
/// </summary>
public static class HeapAnalyzer
{
    /// <summary>
    /// This runs synchronously and returns a completed task. The byte counts are divided as
    /// integers, so 1,572,864 bytes shows as 1 MB, truncated rather than rounded.
    /// </summary>
    public static Task AnalyzeHeap(StringBuilder sb)
    {
        var info = GC.GetGCMemoryInfo();
        sb.AppendLine($"Total managed memory: {GC.GetTotalMemory(false) / 1024 / 1024:N0} MB");
        sb.AppendLine($"Heap size at the last collection: {info.HeapSizeBytes / 1024 / 1024:N0} MB, fragmented: {info.FragmentedBytes / 1024 / 1024:N0} MB");
        sb.AppendLine($"Memory load: {info.MemoryLoadBytes / 1024 / 1024:N0} MB of {info.TotalAvailableMemoryBytes / 1024 / 1024:N0} MB available");
        // The collection count index is clamped because GenerationInfo can hold more entries than
        // GC.MaxGeneration + 1. Entries past the last generation are shown with that generation's
        // collection count.
        for (int generation = 0; generation < info.GenerationInfo.Length; generation++)
        {
            var gen = info.GenerationInfo[generation];
            sb.AppendLine($"Generation {generation}: {gen.SizeAfterBytes / 1024:N0} KB after the last collection, {GC.CollectionCount(Math.Min(generation, GC.MaxGeneration))} collections");
        }
        sb.AppendLine($"Pause time: {info.PauseTimePercentage:N2}% of the run time");
        return Task.CompletedTask;
    }
}

/// <summary>
/// Listens to the runtime's own counters (System.Runtime) for a few seconds and writes the last
/// value of each into the report.
/// </summary>
public sealed class SystemMetricsLogger : EventListener
{
    /// <summary>
    /// Each counter's latest formatted value is stored under its display name. The dictionary is
    /// locked because events arrive on the listener's thread while RecordRuntimeEvents reads it.
    /// </summary>
    private readonly ILogger _logger;
    private readonly Dictionary<string, string> _lastValues = new();

    public SystemMetricsLogger(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// With the one-second counter interval set below, the default of 3 seconds gives each counter
    /// about three reports.
    /// </summary>
    public TimeSpan RecordingTime { get; init; } = TimeSpan.FromSeconds(3);

    protected override void OnEventSourceCreated(EventSource eventSource)
    {
        if (eventSource.Name == "System.Runtime")
        {
            // Without EventCounterIntervalSec, the System.Runtime counters publish nothing, so no
            // EventCounters events would arrive.
            EnableEvents(eventSource, EventLevel.Informational, EventKeywords.All, new Dictionary<string, string?> { ["EventCounterIntervalSec"] = "1" });
        }
    }

    protected override void OnEventWritten(EventWrittenEventArgs eventData)
    {
        if (eventData.EventName != "EventCounters" || eventData.Payload is null)
        {
            return;
        }
        foreach (var payload in eventData.Payload.OfType<IDictionary<string, object>>())
        {
            // The display name is preferred over Name. Mean is read for polling counters and
            // Increment for incrementing ones; when neither is present, only the units are kept.
            // For example, a Mean of 12.5 with units "%" stores "12.5 %".
            var name = payload.TryGetValue("DisplayName", out var displayName) ? displayName?.ToString() : payload["Name"]?.ToString();
            var value = payload.TryGetValue("Mean", out var mean) ? mean : payload.TryGetValue("Increment", out var increment) ? increment : null;
            var units = payload.TryGetValue("DisplayUnits", out var displayUnits) ? displayUnits?.ToString() : "";
            if (name != null)
            {
                lock (_lastValues)
                {
                    // A later report overwrites an earlier one, so only the last value per counter
                    // survives. Values are never removed, so a second call also prints counters
                    // from before it.
                    _lastValues[name] = $"{value} {units}".Trim();
                }
            }
        }
    }

    public async Task RecordRuntimeEvents(StringBuilder sb)
    {
        // Counters have been collecting since construction, not only during this delay.
        await Task.Delay(RecordingTime);
        lock (_lastValues)
        {
            if (_lastValues.Count == 0)
            {
                sb.AppendLine("The runtime reported no counters while recording.");
            }
            foreach (var (name, value) in _lastValues.OrderBy(v => v.Key))
            {
                sb.AppendLine($"{name}: {value}");
            }
        }
        // The count is read after the lock is released.
        await _logger.Debug($"Recorded {_lastValues.Count} runtime counters.");
    }
}
