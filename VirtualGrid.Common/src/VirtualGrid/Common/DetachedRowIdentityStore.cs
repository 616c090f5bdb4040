using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace VirtualGrid.Common
{
    /// <summary>
    /// Holds rows whose VisibleSubscriptions entry is being released. The entry table must not own
    /// rows directly: it needs complete compensation before those same rows may rejoin a source.
    /// Weak targets prevent the detachment bridge from resurrecting an evicted row, while a pinned
    /// GridItemReact can still keep its row alive.
    /// </summary>
    internal sealed class DetachedRowIdentityStore<TKey, TRow>
        where TRow : class
    {
        /// <summary>
        /// Pruning runs at most once per 64 stores, and only once the table holds at least 128
        /// entries, so small stores never pay for the scan.
        /// </summary>
        private const int PruneInterval = 64;
        private const int MinimumSizeForPruning = 128;

        private readonly Dictionary<ProjectionKey<TKey>, WeakReference<TRow>> _rows = new();
        private int _storesSincePrune;

        public bool IsEmpty => _rows.Count == 0;

        internal int EntryCount => _rows.Count;

        public void Store(ProjectionKey<TKey> identity, TRow row)
        {
            // While the row for an identity is still alive, that first row is kept and later Store
            // calls for the identity are ignored. A dead reference is retargeted in place rather
            // than replaced.
            if (_rows.TryGetValue(identity, out WeakReference<TRow>? reference))
            {
                if (reference.TryGetTarget(out TRow? current))
                    return;

                reference.SetTarget(row);
            }
            else
            {
                _rows.Add(identity, new WeakReference<TRow>(row));
            }

            // The counter keeps growing below the size threshold, so the first store after
            // reaching 128 entries prunes at once. Only pruning and Clear reset it.
            if (++_storesSincePrune >= PruneInterval && _rows.Count >= MinimumSizeForPruning)
                PruneDeadEntries();
        }

        public bool TryTake(ProjectionKey<TKey> identity, [NotNullWhen(true)] out TRow? row)
        {
            // Remove runs before the target check, so a take that finds a collected row still
            // drops the entry.
            if (_rows.Remove(identity, out WeakReference<TRow>? reference)
                && reference.TryGetTarget(out row))
            {
                return true;
            }

            row = null;
            return false;
        }

        public bool TryGet(ProjectionKey<TKey> identity, [NotNullWhen(true)] out TRow? row)
        {
            if (_rows.TryGetValue(identity, out WeakReference<TRow>? reference)
                && reference.TryGetTarget(out row))
            {
                return true;
            }

            // Never let an abandoned identity accumulate.
            _rows.Remove(identity);
            row = null;
            return false;
        }

        /// <summary>
        /// Forgetting an identity that is not stored does nothing.
        /// </summary>
        public void Forget(ProjectionKey<TKey> identity) => _rows.Remove(identity);

        public void Clear()
        {
            _rows.Clear();
            _storesSincePrune = 0;
        }

        private void PruneDeadEntries()
        {
            _storesSincePrune = 0;

            // Iterates a snapshot so entries can be removed inside the loop.
            foreach (KeyValuePair<ProjectionKey<TKey>, WeakReference<TRow>> entry in _rows.ToArray())
            {
                if (!entry.Value.TryGetTarget(out _))
                    _rows.Remove(entry.Key);
            }
        }
    }
}
