/*
 * Periodically traces the network route to a host and keeps the ten most recent results for
 * callers to read. The constructor starts a one-shot timer that fires at once. Each callback runs
 * TraceRoute, timestamps the Route, enqueues it and trims the queue, then re-arms the timer for 60
 * seconds later, so runs never overlap. TraceRoute first walks outward with growing TTL values,
 * then pings each reachable hop directly to fill in its round-trip time and loss metrics.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.Engine.Time;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MITEVEX.Engine.PC
{

    public class ConnectivityMonitor
    {
        /// <summary>
        /// Concurrent because the timer callback writes while GetRoutes may read from another
        /// thread; trimmed to at most ten entries.
        /// </summary>
        private readonly ConcurrentQueue<Route> _routes = new();
        private readonly ILogger _logger;
        private Timer? _timer;
        public string HostName = "www.google.com";
        private int _timeOut = 2000;
        private int _maxTTL = 30;
        private int _bufferSize = 32;
        public ConnectivityMonitor(ILogger logger)
        {
            _logger = logger;
            // Due time 0 with an infinite period fires once immediately; later runs are scheduled
            // only by the callback's finally block.
            _timer = new Timer(TimerCallback, null, 0, Timeout.Infinite);
        }
        public List<Route> GetRoutes()
        {
            // Returns a snapshot list, so callers can enumerate it while new routes are being
            // added.
            return _routes.ToList();
        }

        private async void TimerCallback(object? state)
        {
            try
            {
                var route = new Route
                {
                    StartDateTimeUTC = SWDateTime.UTCNow,
                    Hops = await TraceRoute(HostName)
                };

                route.EndDateTimeUTC = SWDateTime.UTCNow;
                _routes.Enqueue(route);

                // Oldest routes leave first; after an eleventh route is added, one dequeue brings
                // the count back to ten.
                while (_routes.Count > 10)
                {
                    _routes.TryDequeue(out var _);
                }
            }
            catch (Exception ex)
            {
                // Logging failures are swallowed so that an exception thrown inside this async
                // void method cannot escape to the thread pool.
                try
                {
                    await _logger.LogDebugMessageOnce(ex.Message);
                }
                catch (Exception) { return; }
            }
            finally
            {
                // Runs even after a failure, so one bad trace never stops monitoring.
                _timer?.Change(60000, Timeout.Infinite);
            }
        }

        private async Task<List<Hop>> TraceRoute(string hostName)
        {
            List<Hop> hops = new();
            var buffer = new byte[_bufferSize];
            using var pinger = new Ping();
            PingOptions? options = null;
            PingReply? reply = null;
            int ttl = 1;
            // Each TTL value asks the router that many hops away to answer, so hop numbers match
            // TTL values 1 through 30.
            while (ttl <= _maxTTL)
            {
                options = new PingOptions(ttl, true);
                // Random payload lets the second pass check that a reply really echoes the bytes
                // that were sent.
                Random.Shared.NextBytes(buffer);
                try
                {
                    reply = await pinger.SendPingAsync(hostName, _timeOut, buffer, options);
                }
                catch (PingException ex)
                {
                    // A DNS failure surfaces as a PingException wrapping a SocketException. It is
                    // recorded as a hop with IPAddress.Any, and the trace ends there.
                    if (ex.InnerException != null && ex.InnerException is SocketException se)
                    {
                        var errorHop = new Hop(ttl, IPAddress.Any, hostName, GetHopStatus(se.SocketErrorCode));
                        hops.Add(errorHop);
                    }
                    break;
                }
                var hop = new Hop(ttl, reply.Address, GetHostName(reply.Address), GetHopStatus(reply.Status));
                hops.Add(hop);
                // TtlExpired (Enroute) and timeouts both move on to the next TTL. Reaching the
                // destination, or any other status, ends the walk.
                if (hop.Status == HopStatus.Enroute || hop.Status == HopStatus.TimedOut)
                {
                    ttl++;
                }
                else if (hop.Status == HopStatus.Success)
                {
                    break;
                }
                else
                {
                    break;
                }
            }
            // Second pass: pings each hop with the full TTL and collects ten-ping metrics only
            // when the echoed payload matches what was sent. It stops at the first hop whose
            // status is neither Enroute nor TimedOut.
            foreach (var hop in hops)
            {
                if (IsValid(hop.IPAddress))
                {
                    options = new PingOptions(_maxTTL, true);
                    Random.Shared.NextBytes(buffer);
                    if (hop.IPAddress.Equals(IPAddress.Any) || hop.IPAddress.Equals(IPAddress.IPv6Any))
                    {
                        continue;
                    }
                    reply = await pinger.SendPingAsync(hop.IPAddress, _timeOut, buffer, options);
                    if (hop.Status == HopStatus.Enroute)
                    {
                        if (buffer.SequenceEqual(reply.Buffer))
                        {
                            hop.CalculateMetricsFromPings(await PingTenTimes(hop.IPAddress));
                        }
                    }
                    else if (hop.Status == HopStatus.TimedOut)
                    {
                        if (buffer.SequenceEqual(reply.Buffer))
                        {
                            hop.CalculateMetricsFromPings(await PingTenTimes(hop.IPAddress));
                        }
                    }
                    else if (hop.Status == HopStatus.Success)
                    {
                        if (buffer.SequenceEqual(reply.Buffer))
                        {
                            hop.CalculateMetricsFromPings(await PingTenTimes(hop.IPAddress));
                        }
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return hops;
        }
        /// <summary>
        /// Rejects the wildcard, loopback, broadcast and None addresses, which cannot be meaningful
        /// targets for a direct ping.
        /// </summary>
        private bool IsValid(IPAddress address)
        {
            if (address.Equals(IPAddress.Any)) return false;
            if (address.Equals(IPAddress.Loopback)) return false;
            if (address.Equals(IPAddress.Broadcast)) return false;
            if (address.Equals(IPAddress.None)) return false;
            return true;
        }
        /// <summary>
        /// Reverse DNS lookup. Any failure or null entry yields an empty string, so a hop always
        /// has a non-null host name.
        /// </summary>
        [DebuggerNonUserCode]
        private string GetHostName(IPAddress ipAddress)
        {
            try
            {
                var ipHostEntry = Dns.GetHostEntry(ipAddress);
                if (ipHostEntry != null) return ipHostEntry.HostName;
            }
            catch (Exception)
            {
            }
            return "";
        }
        /// <summary>
        /// Sends ten sequential pings, each with a fresh random payload, and returns every reply,
        /// including failures, so that loss can be counted.
        /// </summary>
        private async Task<List<PingReply>> PingTenTimes(IPAddress ipAddress)
        {
            var pingReplies = new List<PingReply>(10);
            var buffer = new byte[_bufferSize];
            using var pinger = new Ping();
            for (int i = 0; i < 10; i++)
            {
                new Random().NextBytes(buffer);
                var options = new PingOptions(_maxTTL, true);
                pingReplies.Add(await pinger.SendPingAsync(ipAddress, _timeOut, buffer, options));
            }
            return pingReplies;
        }
        private HopStatus GetHopStatus(IPStatus ipStatus)
        {
            switch (ipStatus)
            {
                case IPStatus.Success:
                    return HopStatus.Success;
                case IPStatus.TtlExpired:
                    // TtlExpired means an intermediate router answered, so the hop is on the way
                    // rather than the destination.
                    return HopStatus.Enroute;
                case IPStatus.TimedOut:
                    return HopStatus.TimedOut;
                default:
                    return HopStatus.Error;
            }
        }
        private HopStatus GetHopStatus(SocketError socketError)
        {
            if (socketError == SocketError.HostNotFound) return HopStatus.HostNotFound;
            return HopStatus.Error;
        }
    }

    public class Hop
    {
        public int Number { get; private set; }
        public IPAddress IPAddress { get; private set; }
        public HopStatus Status { get; private set; }
        public string HostName { get; private set; }
        public double? AvgRoundtripTime { get; private set; }
        public double? PacketLoss { get; private set; }
        public Hop(int number, IPAddress ipAddress, string hostName, HopStatus hopStatus)
        {
            Number = number;
            IPAddress = ipAddress;
            HostName = hostName;
            Status = hopStatus;
        }
        /// <summary>
        /// Example: for 10 replies with 7 successes, AvgRoundtripTime is the mean of those 7 RTTs
        /// in milliseconds and PacketLoss is 3/10 = 0.3. With no successes the average stays null
        /// and the loss becomes 1.0.
        /// </summary>
        internal void CalculateMetricsFromPings(List<PingReply> pings)
        {
            var successfulPings = pings.Where(x => x.Status == IPStatus.Success);
            if (successfulPings.Count() > 0)
            {
                AvgRoundtripTime = successfulPings.Select(x => x.RoundtripTime).Average();
            }
            if (pings.Count > 0)
            {
                this.PacketLoss = (double)(pings.Count - successfulPings.Count()) / pings.Count;
            }
        }
    }

    public class Route
    {
        public List<Hop> Hops { get; set; }
        public DateTime StartDateTimeUTC { get; set; }
        public DateTime EndDateTimeUTC { get; set; }
    }
}
