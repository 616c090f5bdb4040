/*
 * Keeps a client-to-server round-trip time and, for each exchange, a rolling window of
 * server-to-exchange samples; an exchange's total latency is the round trip plus that window's
 * average.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    public class ServerLatencyProfile
    {
        private readonly ConcurrentDictionary<ExchangeName, LatencyRecord> _exchangeLatencies = new();

        /// <summary>
        /// This starts at double.MaxValue, so until a round trip is set, total latency stays at
        /// MaxValue, because small averages are lost in rounding.
        /// </summary>
        private double _clientToServerRttMs = double.MaxValue;
        public double ClientToServerRttMs
        {
            get => Volatile.Read(ref _clientToServerRttMs);
            set => Volatile.Write(ref _clientToServerRttMs, value);
        }

        public void UpdateExchangeLatency(ExchangeName exchange, double serverToExchangeMs)
        {
            _exchangeLatencies.AddOrUpdate(exchange,
                new LatencyRecord(serverToExchangeMs),
                (_, existing) => existing.Update(serverToExchangeMs));
        }

        public double GetTotalLatency(ExchangeName exchange)
        {
            if (_exchangeLatencies.TryGetValue(exchange, out var record))
                return ClientToServerRttMs + record.AvgMs;
            // An exchange with no samples also gives double.MaxValue; for example, a 12 ms round
            // trip and a 30 ms average give 42.
            return double.MaxValue;
        }

        public bool HasLatencyData(ExchangeName exchange)
        {
            return _exchangeLatencies.ContainsKey(exchange);
        }
    }

    public class LatencyRecord
    {
        private const int MaxSamples = 20;
        private readonly Queue<double> _samples = new();

        public double AvgMs { get; private set; }
        public double MinMs { get; private set; }
        public double MaxMs { get; private set; }
        public DateTime LastUpdated { get; private set; }

        public LatencyRecord(double initialMs)
        {
            _samples.Enqueue(initialMs);
            AvgMs = initialMs;
            MinMs = initialMs;
            MaxMs = initialMs;
            LastUpdated = DateTime.UtcNow;
        }

        public LatencyRecord Update(double ms)
        {
            // ConcurrentDictionary can run the update delegate for one key on several threads at
            // once, and Queue is not thread-safe, so the lock is needed.
            lock (_samples)
            {
                _samples.Enqueue(ms);
                // Only the last 20 samples are kept: the 21st evicts the oldest one, which at that
                // point is the constructor's initial sample.
                while (_samples.Count > MaxSamples)
                    _samples.Dequeue();

                AvgMs = _samples.Average();
                MinMs = _samples.Min();
                MaxMs = _samples.Max();
                LastUpdated = DateTime.UtcNow;
                return this;
            }
        }
    }
}
