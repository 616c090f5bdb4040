/*
 * Fixed label texts for health readings of the machine and this process: disk space, process and
 * GC memory, CPU shares, GC activity, UI responsiveness and the thread pool. Each text starts with
 * a group and a letter, from "Memory (a)" to "Memory (w)" for example, so the texts sort by group
 * and then by letter; only SWUIResponsive has no such prefix. Units are written into the texts
 * (Gb, Mb, Ms, %, Mb/s). Because each string is const, it is copied into every assembly that uses
 * it at compile time, so a changed text needs those assemblies rebuilt.
 */
namespace MITEVEX.Models.DTO.System
{
    public static class PCHealthMonitorStatics
    {
        /// <summary>
        /// Storage (a) and (b) are free and total space in Gb on the same disk, so their ratio is
        /// the share still free: 50 of 200 Gb is 25%.
        /// </summary>
        public const string StorageAvailableCapacity = "Storage (a): Available capacity in Gb on disk running Ixnoren";
        public const string StorageTotalCapacity = "Storage (b): Total capacity in Gb on disk running Ixnoren";
        public const string SWTotalMemUsage = "Memory (a): Total usage in Mb (from WorkingSet64)";
        public const string SWPhysicalMemUsage = "Memory (b): Physical usage in Mb (from PrivateMemorySize64)";
        public const string SWPhysicalMemUsage2 = "Memory (c): Physical usage in Mb (from PagedMemorySize64)";
        /// <summary>
        /// The text defines this reading as a difference: a 500 Mb working set with 300 Mb of
        /// private memory gives 200 Mb.
        /// </summary>
        public const string SWPagedMemUsage = "Memory (d): Written to disk (WorkingSet64 - PrivateMemorySize64)";
        public const string GCHeapSize = "Memory (e): GC Heap Size in Mb";
        public const string GCTotalCommittedMemory = "Memory (f): GC Total Committed Memory in Mb";
        public const string GCTotalAvailableMemoryBytes = "Memory (g): GC Total Available Memory in Mb";
        public const string GCFragmentation = "Memory (h): GC Fragmented Bytes in Mb";
        public const string GCMemoryLoadBytes = "Memory (i): GC Memory Load in Mb";
        public const string GCHighMemoryLoadThresholdBytes = "Memory (j): GC High Memory Load Threshold in Mb";
        public const string GCGen0Size = "Memory (k): GC Gen 0 Size in Mb";
        public const string GCGen1Size = "Memory (l): GC Gen 1 Size in Mb";
        public const string GCGen2Size = "Memory (m): GC Gen 2 Size in Mb";
        public const string GCGeneration = "Memory (n): GC Collection Generation";
        public const string GCPromotedBytes = "Memory (o): GC Promoted Bytes";        
        public const string GCFinalizationPendingCount = "Memory (p): GC Finalization Pending Count";
        public const string GCConcurrent = "Memory (q): GC Concurrent";
        public const string GCCompacted = "Memory (r): GC Compacted";
        public const string GCGeneration0Count = "Memory (s): GC Generation 0 Count";
        public const string GCGeneration1Count = "Memory (t): GC Generation 1 Count";
        public const string GCGeneration2Count = "Memory (u): GC Generation 2 Count";
        /// <summary>
        /// Memory (v) is an average since the process started, while GC (a) covers one interval;
        /// likewise, Memory (s) to (u) are plain counts, unlike GC (d) to (f), which count
        /// collections in an interval.
        /// </summary>
        public const string GCPauseTimePercentage = "Memory (v): GC Pause Time Percentage (average since process start)";
        public const string GCLastPauseDuration = "Memory (w): GC Last Pause Duration in Ms";
        public const string MachineCPUUtilisation = "CPU (a): Machine % CPU Utilisation";
        public const string OtherProcessesCPUUtilisation = "CPU (b): Other processes % CPU Utilisation";
        public const string SWCPUUtilisation = "CPU (c) Ixnoren % CPU Utilisation";
        public const string SWCPUKernelShare = "CPU (d): Ixnoren % of its CPU time spent in kernel";
        public const string MachineCPUSteal = "CPU (e): Machine % CPU stolen by hypervisor";
        /// <summary>
        /// CPU (f) and (g) are measured against one core, not against the whole machine as CPU (a)
        /// is.
        /// </summary>
        public const string UIThreadCPU = "CPU (f): UI thread % of one core";
        public const string RenderThreadCPU = "CPU (g): Render thread % of one core";
        public const string GCPauseTimeInInterval = "GC (a): % of time paused for GC";
        public const string GCBackgroundThreadsCPU = "GC (b): Background GC threads % of one core";
        public const string GCAllocationRate = "GC (c): Allocation rate in Mb/s";
        public const string GCGen0CollectionsInInterval = "GC (d): Gen 0 collections in interval";
        public const string GCGen1CollectionsInInterval = "GC (e): Gen 1 collections in interval";
        public const string GCGen2CollectionsInInterval = "GC (f): Gen 2 collections in interval";
        public const string SWUIResponsive = "Ixnoren UI is responsive";
        public const string ThreadpoolThreadCount = "ThreadPool (a): ThreadCount (created)";
        public const string ThreadpoolActiveWorkerThreads = "ThreadPool (b): Active Worker Threads (in use)";
        public const string ThreadpoolActiveIOThreads = "ThreadPool (c): Active IO Threads (in use)";
        public const string ThreadpoolPendingWorkItemCount = "ThreadPool (d): Pending Work Item Count (queued)";
        public const string ThreadpoolPeriodicCompletedWorkItemCount = "ThreadPool (e): Completed Work Item Count (in interval)";
        public const string ThreadpoolLatency = "ThreadPool (f): Latency (ms)";
    }
}
