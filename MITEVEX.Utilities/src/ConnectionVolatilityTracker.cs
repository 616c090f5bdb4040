/*
 * Answers whether a connection is flapping by keeping a queue of offline-transition times, oldest
 * first. Callers enqueue each transition with RecordOfflineTransition. IsVolatile drops entries
 * older than the window, then compares the remaining count with the threshold.
 */
namespace MITEVEX.Utilities;

/// <summary>
/// Detects briefly flapping connections by counting offline transitions within a sliding time window.
/// </summary>
internal sealed class ConnectionVolatilityTracker
{
    private readonly int _goneOfflineThreshold;
    private readonly TimeSpan _evaluationWindow;
    private readonly Queue<DateTime> _goneOffline = new();

    public ConnectionVolatilityTracker(int goneOfflineThreshold, TimeSpan evaluationWindow)
    {
        _goneOfflineThreshold = goneOfflineThreshold;
        _evaluationWindow = evaluationWindow;
    }

    public void RecordOfflineTransition(DateTime utcNow) => _goneOffline.Enqueue(utcNow);

    public int RecentOfflineTransitionCount => _goneOffline.Count;

    public bool IsVolatile(DateTime utcNow)
    {
        // Stale times are pruned only here, so RecentOfflineTransitionCount may still include them
        // until IsVolatile runs. An entry exactly one window old is kept. With a 60 s window, a
        // time 61 s old is dequeued.
        while (_goneOffline.TryPeek(out DateTime oldest) && oldest.Add(_evaluationWindow) < utcNow)
            _goneOffline.Dequeue();

        return _goneOffline.Count >= _goneOfflineThreshold;
    }
}
