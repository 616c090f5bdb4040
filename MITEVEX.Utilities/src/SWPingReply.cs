/*
 * Snapshot of one ping result, tagged with the endpoint it was sent to.
 */
using System.Net.NetworkInformation;

namespace MITEVEX.Utilities
{
    public class SWPingReply
    {
        public SWPingReply(string endPoint, PingReply pr)
        {
            EndPoint = endPoint;
            Status = pr?.Status ?? IPStatus.Unknown;
            // With a null reply, the status is Unknown and the time becomes 0 rather than null.
            RoundTripTime = Convert.ToDecimal(pr?.RoundtripTime);
        }
        public string EndPoint { get; set; }
        public IPStatus Status { get; }
        public decimal? RoundTripTime { get; }
    }
}
