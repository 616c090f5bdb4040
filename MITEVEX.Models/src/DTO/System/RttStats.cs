/*
 * Holds round-trip statistics for one exchange and requestor: P50, P99 and jitter figures in
 * milliseconds plus the sample count.
 */
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.System
{
    public class RttStats
    {
        public ExchangeName ExchangeName { get; set; }
        public string HttpRequestorId { get; set; }
        public double P50Ms { get; set; }   
        public double P99Ms { get; set; }   
        public double JitterMs  { get; set; }   
        public int SampleCount { get; set; }

        /// <summary>
        /// A zero SampleCount prints "No samples"; otherwise each figure gets one decimal, e.g.
        /// 12.34 shows as p50=12.3ms.
        /// </summary>
        public override string ToString() => SampleCount != 0
            ? $"p50={P50Ms:F1}ms  p99={P99Ms:F1}ms  jitter={JitterMs:F1}ms  (n={SampleCount})"
            : "No samples";
    }
}
