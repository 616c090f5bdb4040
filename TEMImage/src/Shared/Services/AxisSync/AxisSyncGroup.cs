using System;
using System.Collections.Generic;
using System.Linq;
using TEMImage.Shared.Contracts.Plotting;
using TEMImage.Shared.Events.Events.Plotting;

namespace TEMImage.Shared.Services.AxisSync
{
    /// <summary>
    /// Provides a reusable in-memory transport for shared axis views. The class owns no controls,
    /// windows or plotting-library references and can therefore be reused by every Avalonia plot adapter.
    /// </summary>
    public sealed class AxisSyncGroup : IAxisSyncGroup
    {
        private readonly object _gate = new();
        /// <summary>
        /// One current view per axis mode; views in different modes never suppress each other.
        /// </summary>
        private readonly Dictionary<XSharedAxisMode, SharedAxisView> _byMode = new();
        private readonly List<Subscription> _subscriptions = [];
        private int _publishingThreadId;

        /// <inheritdoc />
        public SharedAxisView? GetCurrentView(XSharedAxisMode mode)
        {
            lock (_gate)
            {
                return _byMode.TryGetValue(mode, out SharedAxisView view) ? view : null;
            }
        }

        /// <inheritdoc />
        public IDisposable Subscribe(Guid subscriberId, Action<SharedAxisView> onView)
        {
            var subscription = new Subscription(this, subscriberId, onView);
            // No snapshot is kept here; SetView copies the list under the lock on each publish.
            lock (_gate) _subscriptions.Add(subscription);
            return subscription;
        }

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">
        /// Thrown if called from a subscriber callback while a publish is already in progress. A subscriber
        /// must mirror an inbound view and never publish a new one while handling it.
        /// </exception>
        public void SetView(AxisViewIntent intent)
        {
            SharedAxisView view;
            Subscription[] recipients;
            int callerThreadId = Environment.CurrentManagedThreadId;

            lock (_gate)
            {
                // Same per-thread re-entry guard as the cursor group: a callback may mirror a view
                // but not publish one.
                if (_publishingThreadId == callerThreadId)
                    throw new InvalidOperationException(
                        $"{nameof(AxisSyncGroup)}.{nameof(SetView)} was re-entered from a subscriber callback. "
                        + "A subscriber must mirror an inbound view, never publish a new one while handling it.");

                if (_byMode.TryGetValue(intent.Mode, out SharedAxisView current))
                {
                    // Collection loads may reset a plot's internal identity while keeping the axis policy.
                    // Use the explicit identity to collapse that one-shot return-path mirror, while treating
                    // every new gesture, even one returning to a previous value, as independent user intent.
                    if (!intent.IsGesture && current.LoadIdentity == intent.LoadIdentity) return;
                    // A value-equal view is dropped even for a gesture, so only a real change is
                    // stored and sent.
                    if (current.SameAs(in intent)) return;
                }

                view = SharedAxisView.FromIntent(in intent);

                // The view is stored before callbacks run, so a subscriber that reads
                // GetCurrentView during the callback sees the new value.
                _byMode[intent.Mode] = view;

                // Copy the recipients so a callback may dispose a subscription without mutating the
                // list while it is being iterated.
                recipients = _subscriptions.Where(s => s.SubscriberId != intent.SourceId).ToArray();
                _publishingThreadId = callerThreadId;
            }

            try
            {
                foreach (Subscription subscription in recipients) subscription.Invoke(view);
            }
            finally
            {
                // Cleared in finally so an exception from a subscriber does not leave the group
                // permanently rejecting SetView on this thread.
                lock (_gate)
                {
                    _publishingThreadId = 0;
                }
            }
        }

        private void Remove(Subscription subscription)
        {
            lock (_gate) _subscriptions.Remove(subscription);
        }

        private sealed class Subscription : IDisposable
        {
            private AxisSyncGroup? _owner;
            private Action<SharedAxisView>? _onView;

            public Guid SubscriberId { get; }

            public Subscription(AxisSyncGroup owner, Guid subscriberId, Action<SharedAxisView> onView)
            {
                _owner = owner;
                SubscriberId = subscriberId;
                _onView = onView;
            }

            public void Invoke(SharedAxisView view) => _onView?.Invoke(view);

            public void Dispose()
            {
                _owner?.Remove(this);
                _owner = null;
                _onView = null;
            }
        }
    }
}
