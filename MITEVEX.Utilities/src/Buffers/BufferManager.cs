/*
 * Keeps a registry of buffers keyed by their Id. Each factory method builds a buffer through that
 * buffer type's static creation method, handing it the logger and this manager, and Register
 * stores it before returning it. The registry feeds the status listings, which snapshot every
 * buffer's BufferStatus and sort by one field, and the timer callback, which calls each buffer's
 * DoHouseKeeping. CheckQueueLengthAndRunQuickDiagnosticIfNecessary does nothing until
 * InjectDiagnosticTool has supplied a tool. DisposeOfBuffer and Dispose take entries out of the
 * registry before disposing them.
 */
using ConcurrentCollections;
using System.Collections.Concurrent;
using MITEVEX.Models.DTO.System;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MITEVEX.Utilities.Buffers
{
    public enum BufferConfig
    {
        All,
        Last,
        Delay,
        Multi,
        Drop
    }
	public interface IBufferManager
	{
		void InjectDiagnosticTool(IDiagnosticTool diagnosticTool);

        /// <summary>
        /// Each factory takes an action returning Task, a buffer name and a filter delegate over
        /// the item.
        /// </summary>
        SWSingleActionBuffer<T> CreateAllItemsBuffer<T>(Func<T, Task> asyncActionToRunOnAllItems, string name, Func<T, bool>? filterOutBeforeEnqueue = null);
        SWSingleActionBuffer<T> CreateLastItemBuffer<T>(Func<T, Task> asyncActionToRunOnLastItem, int millisecondDelayAfterEachRunAction, string name, Func<T, bool>? filterOutBeforeEnqueue = null);
        SWSingleActionBuffer<T> CreateStraightThroughBuffer<T>(Func<T, Task> asyncActionToRunOnAllItems, string name, Func<T, bool>? filterOutBeforeEnqueue = null);
        /// <summary>
        /// An all-items buffer under a name derived from the action.
        /// </summary>
        SWSingleActionBuffer<T> CreateSingleActionBuffer<T>(Func<T, Task> asyncActionToRunOnAllItems);
        /// <summary>
        /// This factory alone returns SWBuffer rather than SWSingleActionBuffer and takes a string
        /// key selector per item.
        /// </summary>
        SWBuffer<T> CreateChannelPerKeyBuffer<T>(Func<T, Task> asyncActionToRunOnLastItem, int millisecondDelayAfterEachRunAction, Func<T, string> getKey, string name, Func<T, bool>? filterOutBeforeEnqueue = null);

        /// <summary>
        /// One status object per buffer; the methods below return display lines in the order their
        /// names give.
        /// </summary>
        List<BufferStatus> GetBufferStatuses();
        List<string> GetBuffersStateOrderedByName();
        List<string> GetBuffersStateOrderedBySize();
        List<string> GetBuffersStateOrderedByAvgRuntime();
        List<string> GetBuffersStateOrderedByThroughput();
        List<string> GetBuffersStateOrderedByPercentUsed();
        List<string> GetBuffersStateOrderedByDiscardWork();
        List<string> GetBuffersStateOrderedByUTCTimeWhenActionRan();
        /// <summary>
        /// numberOfEntries is the threshold an entry count is compared against.
        /// </summary>
        List<string> GetBuffersWithLotsOfEntries(int numberOfEntries);
        List<string> GetBufferSummaryForDiagnosticTest();
        /// <summary>
        /// In BufferManager this returns at once when queueLength is below QueueLengthForDiagnostic
        /// or no diagnostic tool is set.
        /// </summary>
        Task CheckQueueLengthAndRunQuickDiagnosticIfNecessary(int queueLength, string bufferName);
        Task SetBufferDiscardWork(string bufferName, bool discardWork);
        /// <summary>
        /// Returns a bool rather than throwing, so the caller learns whether the buffer was
        /// disposed.
        /// </summary>
        bool DisposeOfBuffer(SWBufferBase bufferToDispose);
        void Dispose();
    }
}

namespace MITEVEX.Utilities.Buffers
{
    /// <summary>
    /// Creates every SWBuffer of the program, keeps them for the status views and the buffers
    /// nanny, runs their housekeeping once a minute, and runs a quick diagnostic (at most every
    /// five minutes) when a queue grows past QueueLengthForDiagnostic.
    /// </summary>
    public class BufferManager : IBufferManager
    {
        /// <summary>
        /// The check returns only below this value, so a queue of exactly 1000 already qualifies.
        /// </summary>
        public const int QueueLengthForDiagnostic = 1000;
        private static readonly TimeSpan _minimumTimeBetweenDiagnostics = TimeSpan.FromMinutes(5);

        private readonly MITEVEX.Models.Interfaces.ILogger _logger;
        /// <summary>
        /// Keyed by each buffer's Id; a concurrent dictionary lets the timer thread enumerate while
        /// buffers are added or removed on other threads.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, SWBufferBase> _buffers = new();
        private readonly Timer _houseKeepingTimer;
        private IDiagnosticTool? _diagnosticTool;
        /// <summary>
        /// MinValue makes the first qualifying check clear the five-minute gap.
        /// </summary>
        private DateTime _lastDiagnosticUtc = DateTime.MinValue;
        /// <summary>
        /// Holds 0 or 1 and is flipped with Interlocked, so only one diagnostic runs at a time.
        /// </summary>
        private int _diagnosticRunning;

        public BufferManager(MITEVEX.Models.Interfaces.ILogger logger)
        {
            _logger = logger;
            // First runs one minute after construction, then every minute on a thread-pool thread,
            // so housekeeping can overlap with calls made on other threads.
            _houseKeepingTimer = new Timer(_ => DoHouseKeeping(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        public void InjectDiagnosticTool(IDiagnosticTool diagnosticTool) => _diagnosticTool = diagnosticTool;

        public SWSingleActionBuffer<T> CreateAllItemsBuffer<T>(Func<T, Task> asyncActionToRunOnAllItems, string name, Func<T, bool>? filterOutBeforeEnqueue = null) =>
            Register(SWAllItemsBuffer<T>.OnlyTheBufferManagerShouldUseThisMethodToCreateBuffers(_logger, this, asyncActionToRunOnAllItems, name, filterOutBeforeEnqueue));

        public SWSingleActionBuffer<T> CreateLastItemBuffer<T>(Func<T, Task> asyncActionToRunOnLastItem, int millisecondDelayAfterEachRunAction, string name, Func<T, bool>? filterOutBeforeEnqueue = null) =>
            Register(SWLastItemBuffer<T>.OnlyTheBufferManagerShouldUseThisMethodToCreateBuffers(_logger, this, asyncActionToRunOnLastItem, millisecondDelayAfterEachRunAction, name, filterOutBeforeEnqueue));

        public SWSingleActionBuffer<T> CreateStraightThroughBuffer<T>(Func<T, Task> asyncActionToRunOnAllItems, string name, Func<T, bool>? filterOutBeforeEnqueue = null) =>
            Register(SWStraightThroughBuffer<T>.OnlyTheBufferManagerShouldUseThisMethodToCreateBuffers(_logger, this, asyncActionToRunOnAllItems, name, filterOutBeforeEnqueue));

        /// <summary>
        /// The name joins the declaring type of the action's method and the item type with "|",
        /// e.g. an action declared in OrderHandler over Quote gives "OrderHandler|Quote". A null
        /// declaring type leaves the part before "|" empty. Different actions from one class over
        /// the same T share a name, which SetBufferDiscardWork treats as one group.
        /// </summary>
        public SWSingleActionBuffer<T> CreateSingleActionBuffer<T>(Func<T, Task> asyncActionToRunOnAllItems) =>
            CreateAllItemsBuffer(asyncActionToRunOnAllItems, $"{asyncActionToRunOnAllItems.Method.DeclaringType?.Name}|{typeof(T).Name}");

        public SWBuffer<T> CreateChannelPerKeyBuffer<T>(Func<T, Task> asyncActionToRunOnLastItem, int millisecondDelayAfterEachRunAction, Func<T, string> getKey, string name, Func<T, bool>? filterOutBeforeEnqueue = null) =>
            Register(SWChannelPerKeyBuffer<T>.OnlyTheBufferManagerShouldUseThisMethodToCreateBuffers(_logger, this, asyncActionToRunOnLastItem, millisecondDelayAfterEachRunAction, getKey, name, filterOutBeforeEnqueue));

        /// <summary>
        /// Each call builds fresh status objects from the buffers present at that moment; every
        /// sorted view below starts from it.
        /// </summary>
        public List<BufferStatus> GetBufferStatuses() => _buffers.Values.Select(b => b.GetBufferStatus()).ToList();

        /// <summary>
        /// Ordinal comparison is case-sensitive and ignores culture, so "Zeta" sorts before
        /// "alpha".
        /// </summary>
        public List<string> GetBuffersStateOrderedByName() =>
            GetBufferStatuses().OrderBy(s => s.Name, StringComparer.Ordinal).Select(s => s.DisplayNameFirst()).ToList();

        public List<string> GetBuffersStateOrderedBySize() =>
            GetBufferStatuses().OrderByDescending(s => s.Length).Select(s => s.DisplayLengthFirst()).ToList();

        public List<string> GetBuffersStateOrderedByAvgRuntime() =>
            GetBufferStatuses().OrderByDescending(s => s.AvgRuntime).Select(s => s.DisplayAvgRuntimeFirst()).ToList();

        public List<string> GetBuffersStateOrderedByThroughput() =>
            GetBufferStatuses().OrderByDescending(s => s.ThroughputInLastMinute).Select(s => s.DisplayThroughputFirst()).ToList();

        public List<string> GetBuffersStateOrderedByPercentUsed() =>
            GetBufferStatuses().OrderByDescending(s => s.PercentUsed).Select(s => s.DisplayPercentUsedFirst()).ToList();

        public List<string> GetBuffersStateOrderedByDiscardWork() =>
            GetBufferStatuses().OrderByDescending(s => s.DiscardWork).Select(s => s.DisplayDiscardWorkFirst()).ToList();

        public List<string> GetBuffersStateOrderedByUTCTimeWhenActionRan() =>
            GetBufferStatuses().OrderByDescending(s => s.UTCTimeWhenActionRan).Select(s => s.DisplayUTCTimeWhenActionRanFirst()).ToList();

        /// <summary>
        /// Buffers holding at least numberOfEntries items, longest first.
        /// </summary>
        public List<string> GetBuffersWithLotsOfEntries(int numberOfEntries) =>
            GetBufferStatuses().Where(s => s.Length >= numberOfEntries).OrderByDescending(s => s.Length).Select(s => s.DisplayLengthFirst()).ToList();

        /// <summary>
        /// The busiest buffers (by share of time used) and the longest queues.
        /// </summary>
        public List<string> GetBufferSummaryForDiagnosticTest()
        {
            // The count comes straight from the registry while each list takes its own snapshot,
            // so they can disagree if buffers change in between. Take(10) keeps at most ten lines
            // per list, and one buffer can appear in both.
            var result = new List<string> { $"Buffers: {_buffers.Count}", "Busiest:" };
            result.AddRange(GetBuffersStateOrderedByPercentUsed().Take(10));
            result.Add("Longest queues:");
            result.AddRange(GetBuffersStateOrderedBySize().Take(10));
            return result;
        }

        public async Task CheckQueueLengthAndRunQuickDiagnosticIfNecessary(int queueLength, string bufferName)
        {
            // The cheapest checks come first: a short queue or no tool ends the call before the
            // clock or the flag is read.
            if (queueLength < QueueLengthForDiagnostic || _diagnosticTool == null)
                return;
            // This read is not synchronised, so two callers can both pass it; the flag below stops
            // the second one.
            if (DateTime.UtcNow - _lastDiagnosticUtc < _minimumTimeBetweenDiagnostics)
                return;
            // Exchange sets the flag and returns its old value; an old value of 1 means another
            // call is mid-diagnostic, so this one leaves without touching the flag.
            if (Interlocked.Exchange(ref _diagnosticRunning, 1) == 1)
                return;
            try
            {
                // Stamped before the run, so the five-minute gap counts from the start, and a
                // failed run still holds off the next one.
                _lastDiagnosticUtc = DateTime.UtcNow;
                await _logger.Warn($"Buffer {bufferName} holds {queueLength} items; running a quick diagnostic.");
                await _diagnosticTool.RunQuickDiagnostic();
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the caller does not see the exception.
                await _logger.Error(ex);
            }
            finally
            {
                // Cleared in finally so a throw from the logger or the diagnostic cannot leave the
                // flag at 1 and block every later diagnostic.
                Interlocked.Exchange(ref _diagnosticRunning, 0);
            }
        }

        /// <summary>
        /// Sets DiscardWork on every buffer of that name; turning it on also drops what they hold.
        /// </summary>
        public Task SetBufferDiscardWork(string bufferName, bool discardWork)
        {
            // Names are matched with ordinal, case-sensitive equality, so this may touch several
            // buffers or none, and no match is not an error.
            foreach (var buffer in _buffers.Values.Where(b => b.Name == bufferName))
            {
                buffer.DiscardWork = discardWork;
                if (discardWork)
                    buffer.DiscardContentsOnce();
            }
            // All the work is synchronous; the completed Task only satisfies the interface.
            return Task.CompletedTask;
        }

        public bool DisposeOfBuffer(SWBufferBase bufferToDispose)
        {
            // Short-circuits on null, then returns false for a buffer not in the registry, whether
            // already removed or never registered, without disposing it.
            if (bufferToDispose == null || !_buffers.TryRemove(bufferToDispose.Id, out var buffer))
                return false;
            // Disposed only after removal, so listings and housekeeping no longer see it.
            buffer.Dispose();
            return true;
        }

        public void Dispose()
        {
            // The timer is stopped first so no new housekeeping is scheduled; a callback already
            // running may still be in progress.
            _houseKeepingTimer.Dispose();
            // TryRemove keeps a buffer that DisposeOfBuffer removes at the same time from being
            // disposed twice.
            foreach (var id in _buffers.Keys)
            {
                if (_buffers.TryRemove(id, out var buffer))
                    buffer.Dispose();
            }
        }

        private TBuffer Register<TBuffer>(TBuffer buffer) where TBuffer : SWBufferBase
        {
            // Indexer assignment replaces any entry with the same Id instead of throwing.
            _buffers[buffer.Id] = buffer;
            return buffer;
        }

        private void DoHouseKeeping()
        {
            // Enumeration sees a live view of the dictionary, so buffers added during the pass may
            // or may not be visited.
            foreach (var buffer in _buffers.Values)
                buffer.DoHouseKeeping();
        }
    }
}
