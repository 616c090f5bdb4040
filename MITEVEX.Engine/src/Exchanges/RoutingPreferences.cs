/*
 * Holds routing settings: latency-based routing starts enabled, and a concurrent map holds a
 * server override string for each exchange.
 */
using System.Collections.Concurrent;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    public class RoutingPreferences
    {
        public bool UseLatencyBasedRouting { get; set; } = true;
        public ConcurrentDictionary<ExchangeName, string> ExchangeServerOverrides { get; } = new();
    }
}
