/*
 * Shares one pointer cursor position among subscribed plots and lets a single provider report
 * which plot section is active. All state is guarded by one lock, but subscriber callbacks and the
 * section provider are always invoked outside it. SetCursor drops duplicate or redundant intents,
 * stores the new state, and then notifies every subscriber except the one whose id matches the
 * intent's SourceId. A subscriber that re-enters SetCursor on the same thread during that
 * notification gets an exception.
 */
using System;
using System.Collections.Generic;
using TEMImage.Shared.Contracts.Plotting;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Services.CursorSync
{
    /// <summary>
    /// Provides a reusable in-memory transport for pointer-driven plot cursors. The class remains
    /// independent of Avalonia and the plotting library: subscribers translate the shared axis value or logical
    /// section selection into their own coordinate space.
    /// </summary>
    public sealed class CursorSyncGroup : ICursorSyncGroup
    {
        private readonly object _gate = new();
        private readonly List<Subscription> _subscriptions = [];
        private SharedCursorState? _current;
        /// <summary>
        /// Rebuilt on every subscribe and remove, so a publish can iterate the array without
        /// copying it and without holding the lock.
        /// </summary>
        private Subscription[] _subscriptionSnapshot = [];
        /// <summary>
        /// Only one provider is kept; a new registration replaces the previous one.
        /// </summary>
        private Func<PlotSection?>? _activeSectionProvider;
        private int _publishingThreadId;

        /// <inheritdoc />
        public SharedCursorState? GetCurrentCursor()
        {
            lock (_gate)
            {
                return _current;
            }
        }

        /// <inheritdoc />
        public PlotSection? ActiveSection
        {
            get
            {
                Func<PlotSection?>? provider;
                lock (_gate)
                {
                    provider = _activeSectionProvider;
                }
                // The provider is invoked after the lock is released, so it may call back into
                // this group without deadlocking.
                return provider?.Invoke();
            }
        }

        /// <inheritdoc />
        public void SetActiveSectionProvider(Func<PlotSection?> provider)
        {
            ArgumentNullException.ThrowIfNull(provider);
            lock (_gate)
            {
                _activeSectionProvider = provider;
            }
        }

        /// <inheritdoc />
        public void ClearActiveSectionProvider(Func<PlotSection?> provider)
        {
            ArgumentNullException.ThrowIfNull(provider);
            lock (_gate)
            {
                // A reference check ensures that a stale caller cannot remove a provider that was
                // registered after its own.
                if (ReferenceEquals(_activeSectionProvider, provider))
                    _activeSectionProvider = null;
            }
        }

        /// <inheritdoc />
        public IDisposable Subscribe(Guid subscriberId, Action<SharedCursorState> onCursor)
        {
            var subscription = new Subscription(this, subscriberId, onCursor);
            lock (_gate)
            {
                _subscriptions.Add(subscription);
                _subscriptionSnapshot = _subscriptions.ToArray();
            }
            return subscription;
        }

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">
        /// Thrown if called from a subscriber callback while a publish is already in progress. A subscriber
        /// must mirror an inbound cursor and never push a new one while handling it.
        /// </exception>
        public void SetCursor(CursorIntent intent)
        {
            SharedCursorState state;
            Subscription[] recipients;
            int callerThreadId = Environment.CurrentManagedThreadId;

            lock (_gate)
            {
                // The guard only catches re-entry on the publishing thread. It relies on managed
                // thread ids being nonzero, so zero means no publish is in progress.
                if (_publishingThreadId == callerThreadId)
                    throw new InvalidOperationException(
                        $"{nameof(CursorSyncGroup)}.{nameof(SetCursor)} was re-entered from a subscriber callback. "
                        + "A subscriber must mirror an inbound cursor, never push a new one while handling it.");

                // A direct clear must not remove a cursor that is currently being relayed.
                if (intent.XPosition == null && !intent.IsRelayed
                    && _current is { IsActive: true, IsRelayed: true }) return;
                // A positioned intent equal to the current state, by SameAs, is dropped. A clear
                // is dropped when no active cursor exists. Example: the current cursor is active
                // and relayed, and a direct clear arrives; the earlier check returns, so no
                // subscriber is called.
                if (intent.XPosition != null
                    ? _current?.SameAs(intent) == true
                    : _current is not { IsActive: true }) return;

                // A clear is stored as a state with a null position, which replaces the previous
                // cursor.
                state = new SharedCursorState(
                    intent.XPosition, intent.Section, intent.IsRelayed, intent.AxisMode);
                _current = state;
                // The snapshot taken under the lock is the recipient list for this publish. Later
                // subscribe or dispose calls do not change it.
                recipients = _subscriptionSnapshot;
                _publishingThreadId = callerThreadId;
            }

            try
            {
                // The source is skipped so that a plot never receives its own cursor back.
                foreach (Subscription subscription in recipients)
                    if (subscription.SubscriberId != intent.SourceId) subscription.Invoke(state);
            }
            finally
            {
                lock (_gate)
                {
                    // Resetting in finally re-enables publishing even if a subscriber callback
                    // throws.
                    _publishingThreadId = 0;
                }
            }
        }

        private void Remove(Subscription subscription)
        {
            lock (_gate)
            {
                _subscriptions.Remove(subscription);
                _subscriptionSnapshot = _subscriptions.ToArray();
            }
        }

        private sealed class Subscription : IDisposable
        {
            private CursorSyncGroup? _owner;
            private Action<SharedCursorState>? _onCursor;

            public Guid SubscriberId { get; }

            public Subscription(CursorSyncGroup owner, Guid subscriberId, Action<SharedCursorState> onCursor)
            {
                _owner = owner;
                SubscriberId = subscriberId;
                _onCursor = onCursor;
            }

            /// <summary>
            /// After Dispose, the callback is null, so a publish that already holds this
            /// subscription in its snapshot calls nothing.
            /// </summary>
            public void Invoke(SharedCursorState state) => _onCursor?.Invoke(state);

            public void Dispose()
            {
                // Dispose is repeatable: later calls find no owner and no callback.
                _owner?.Remove(this);
                _owner = null;
                _onCursor = null;
            }
        }
    }
}
