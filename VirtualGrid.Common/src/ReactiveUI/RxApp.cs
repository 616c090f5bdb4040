/*
 * Bridges System.Reactive schedulers and ReactiveUI sequencers so RxApp's properties can read and
 * write RxSchedulers. Getters wrap the stored sequencer as an IScheduler, and setters wrap the
 * given scheduler as an ISequencer. Each adapter type is unwrapped by the opposite conversion, so
 * passing a value back and forth never nests wrappers.
 */
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using ReactiveUI.Primitives.Concurrency;

namespace ReactiveUI
{
    /// <summary>
    /// Both properties forward to RxSchedulers, so setting them here changes the schedulers
    /// RxSchedulers returns everywhere.
    /// </summary>
    public static class RxApp
    {
        /// <summary>
        /// Unless the stored sequencer came from a setter here, each read builds a new
        /// SequencerScheduler, so two reads give different wrapper instances.
        /// </summary>
        public static IScheduler MainThreadScheduler
        {
            get => AsScheduler(global::ReactiveUI.RxSchedulers.MainThreadScheduler);
            set => global::ReactiveUI.RxSchedulers.MainThreadScheduler = AsSequencer(value);
        }

        public static IScheduler TaskpoolScheduler
        {
            get => AsScheduler(global::ReactiveUI.RxSchedulers.TaskpoolScheduler);
            set => global::ReactiveUI.RxSchedulers.TaskpoolScheduler = AsSequencer(value);
        }

        // ReactiveUI's RxSchedulers holds ReactiveUI sequencers; callers here use System.Reactive
        // schedulers. A scheduler set here comes back as the same instance.
        private static IScheduler AsScheduler(ISequencer sequencer) =>
            sequencer is SchedulerSequencer wrapped ? wrapped.Scheduler : new SequencerScheduler(sequencer);

        /// <summary>
        /// Unwrapping here means a scheduler read from a getter and assigned back stores the
        /// original sequencer, not an adapter around an adapter.
        /// </summary>
        private static ISequencer AsSequencer(IScheduler scheduler) =>
            scheduler is SequencerScheduler wrapped ? wrapped.Sequencer : new SchedulerSequencer(scheduler);

        private sealed class SequencerScheduler(ISequencer sequencer) : IScheduler
        {
            public ISequencer Sequencer { get; } = sequencer;

            public DateTimeOffset Now => Sequencer.Now;

            /// <summary>
            /// The lambda hands this adapter, not the sequencer, to the action, so any rescheduling
            /// inside the action goes back through IScheduler.
            /// </summary>
            public IDisposable Schedule<TState>(TState state, Func<IScheduler, TState, IDisposable> action) =>
                SequencerExtensions.Schedule(Sequencer, state, (_, s) => action(this, s));

            public IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action) =>
                SequencerExtensions.Schedule(Sequencer, state, dueTime, (_, s) => action(this, s));

            public IDisposable Schedule<TState>(TState state, DateTimeOffset dueTime, Func<IScheduler, TState, IDisposable> action) =>
                SequencerExtensions.Schedule(Sequencer, state, dueTime, (_, s) => action(this, s));
        }

        private sealed class SchedulerSequencer(IScheduler scheduler) : ISequencer
        {
            public IScheduler Scheduler { get; } = scheduler;

            public DateTimeOffset Now => Scheduler.Now;

            /// <summary>
            /// Stopwatch ticks match the due timestamps that the delayed Schedule turns into a
            /// relative delay with GetElapsedTime(now, due). For example, at 1,000,000 ticks per
            /// second, a due value 500,000 ticks ahead becomes a 0.5 s delay.
            /// </summary>
            public long Timestamp => Stopwatch.GetTimestamp();

            /// <summary>
            /// ISequencer.Schedule returns nothing, so the handle from Scheduler.Schedule is
            /// dropped.
            /// </summary>
            public void Schedule(IWorkItem item) =>
                Scheduler.Schedule(item, static (_, work) => Run(work));

            /// <summary>
            /// Due timestamps are in Stopwatch ticks.
            /// </summary>
            public void Schedule(IWorkItem item, long dueTimestamp) =>
                Scheduler.Schedule(item, Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), dueTimestamp), static (_, work) => Run(work));

            /// <summary>
            /// The item runs on whatever thread the scheduler chooses, and an exception from
            /// Execute reaches that scheduler.
            /// </summary>
            private static IDisposable Run(IWorkItem work)
            {
                work.Execute();
                return Disposable.Empty;
            }
        }
    }
}
