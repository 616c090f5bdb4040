/*
 * Counts bot interactions, dispatch outcomes and per-action success or failure in three concurrent
 * string-keyed tallies, and stamps the time of the latest interaction. The record methods may be
 * called from many threads at once. GetSnapshot copies each tally into a new dictionary, so
 * callers get a view that later increments do not change.
 */
using System.Collections.Concurrent;
using MITEVEX.Engine.Time;

namespace MITEVEX.Engine.TelegramBot.Telemetry;

public sealed record TelegramUsageTelemetrySnapshot(
    DateTime BotStartedAtUtc,
    DateTime? LastInteractionAtUtc,
    IReadOnlyDictionary<string, long> Interactions,
    IReadOnlyDictionary<string, long> DispatchOutcomes,
    IReadOnlyDictionary<string, long> ActionOutcomes);

public sealed class TelegramUsageTelemetry : ITelegramUsageTelemetry
{
    private readonly ConcurrentDictionary<string, long> _interactionCounts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _dispatchOutcomeCounts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _actionOutcomeCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Ticks of the last interaction, kept as a long so Interlocked can write and read it
    /// atomically; zero means no interaction has been recorded yet.
    /// </summary>
    private long _lastInteractionUtcTicks;

    public DateTime BotStartedAtUtc { get; } = SWDateTime.UTCNow;

    public void RecordInteraction(string action)
    {
        Increment(_interactionCounts, action);
        Interlocked.Exchange(ref _lastInteractionUtcTicks, SWDateTime.UTCNow.Ticks);
    }

    public void RecordDispatchOutcome(string outcome)
    {
        Increment(_dispatchOutcomeCounts, outcome);
    }

    public void RecordActionOutcome(string action, bool succeeded)
    {
        // Success and failure are tallied under separate keys; for example, action "buy" with
        // succeeded false counts under "buy.failure".
        Increment(_actionOutcomeCounts, action + (succeeded ? ".success" : ".failure"));
    }

    public TelegramUsageTelemetrySnapshot GetSnapshot()
    {
        // Interlocked.Read keeps the 64-bit read from tearing even on 32-bit platforms.
        long lastInteractionTicks = Interlocked.Read(ref _lastInteractionUtcTicks);

        return new TelegramUsageTelemetrySnapshot(
            BotStartedAtUtc,
            lastInteractionTicks == 0 ? null : new DateTime(lastInteractionTicks, DateTimeKind.Utc),
            _interactionCounts.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal),
            _dispatchOutcomeCounts.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal),
            _actionOutcomeCounts.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal));
    }

    private static void Increment(ConcurrentDictionary<string, long> counters, string key)
    {
        // Null, empty or whitespace keys are pooled under "unknown". A new key starts at 1 and an
        // existing one rises by one. Under contention the update delegate may run more than once,
        // but only a result built from the current stored value is kept.
        counters.AddOrUpdate(string.IsNullOrWhiteSpace(key) ? "unknown" : key, 1, (_, count) => count + 1);
    }
}
