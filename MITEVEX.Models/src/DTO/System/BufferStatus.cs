/*
 * Holds one snapshot of a named buffer: its length, average runtime, last-minute throughput,
 * percent used, whether work is discarded, and the UTC time it was taken.
 */
namespace MITEVEX.Models.DTO.System
{
    public class BufferStatus
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Configuration { get; set; }
        public int Length { get; set; }
        public double AvgRuntime { get; set; }
        public int ThroughputInLastMinute { get; set; }
        public double PercentUsed { get; set; }
        public bool DiscardWork { get; set; }
        public DateTime UTCTimeWhenActionRan { get; set; }
    }
}
