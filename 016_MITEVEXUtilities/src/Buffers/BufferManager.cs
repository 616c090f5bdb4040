using ConcurrentCollections;
using log4net;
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
        SWSingleActionBuffer<T> CreateAllItemsBuffer<T>(Func<T, Task> asyncActionToRunOnAllItems, string name, Func<T, bool> filterOutBeforeEnqueue);
        SWSingleActionBuffer<T> CreateLastItemBuffer<T>(Func<T, Task> asyncActionToRunOnLastItem, int millisecondDelayAfterEachRunAction, string name, Func<T, bool> filterOutBeforeEnqueue);
        SWSingleActionBuffer<T> CreateStraightThroughBuffer<T>(Func<T, Task> asyncActionToRunOnAllItems, string name, Func<T, bool> filterOutBeforeEnqueue);
        /// <summary>
        /// This factory alone returns SWBuffer rather than SWSingleActionBuffer and takes a string
        /// key selector per item.
        /// </summary>
        SWBuffer<T> CreateChannelPerKeyBuffer<T>(Func<T, Task> asyncActionToRunOnLastItem, int millisecondDelayAfterEachRunAction, Func<T, string> getKey, string name, Func<T, bool> filterOutBeforeEnqueue);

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
