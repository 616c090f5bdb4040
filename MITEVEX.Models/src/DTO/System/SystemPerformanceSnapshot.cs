/*
 * Bundles one timestamped set of performance metrics with per-metric unstable thresholds and
 * status levels, held in three separate string-keyed dictionaries exposed as public mutable
 * fields.
 */
using System.Collections.Concurrent;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.UtilitiesModels;

namespace MITEVEX.Models.DTO.System
{
    public class SystemPerformanceSnapshot
    {
        public DateTime SnapshotTime;
        public SWConcDictionary<String, decimal?> Metrics = new SWConcDictionary<string, decimal?>();
        public SWConcDictionary<String, decimal?> UnstableThresholds = new SWConcDictionary<string, decimal?>();
        public SWConcDictionary<String, NannyStatusLevel> Statuses = new SWConcDictionary<string, NannyStatusLevel>();
    }
}
