/*
 * Serves chart data with no market backend. It answers only for the symbol that the provider
 * returns, and it builds each bar from its own timestamp on a sine curve, so a given range always
 * yields the same bars. A realtime subscription returns a handle whose disposal does nothing, and
 * no bar is ever pushed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.TradingView;

namespace MITEVEX.ViewModels.ViewModels.DMA.Chart
{
    /// <summary>
    /// The replay feed the chart takes when IXNOREN_CHART_BENCHMARK_REPLAY is "1": the same symbol
    /// answers as the live feed, with bars computed from their own time, so every run of a range
    /// draws the same chart without a market-data backend. It sends no live bars.
    /// </summary>
    public sealed class DeterministicTradingViewDatafeed : ITradingViewDatafeed
    {
        private readonly Func<TradingViewSymbol?> _symbolProvider;

        public DeterministicTradingViewDatafeed(Func<TradingViewSymbol?> symbolProvider)
        {
            _symbolProvider = symbolProvider;
        }

        /// <summary>
        /// With no symbol selected, the chart is offered no resolutions.
        /// </summary>
        public ValueTask<TradingViewDatafeedConfiguration> GetConfigurationAsync(CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(new TradingViewDatafeedConfiguration(_symbolProvider()?.SupportedResolutions ?? Array.Empty<string>()));

        public ValueTask<TradingViewSymbol> ResolveSymbolAsync(string symbol, CancellationToken cancellationToken = default)
        {
            var selectedSymbol = _symbolProvider();
            // The match is ordinal and exact against either the plain or the qualified symbol. No
            // match, or no selected symbol, returns null despite the non-nullable type.
            return ValueTask.FromResult(
                selectedSymbol is not null
                && (string.Equals(symbol, selectedSymbol.Symbol, StringComparison.Ordinal)
                    || string.Equals(symbol, selectedSymbol.QualifiedSymbol, StringComparison.Ordinal))
                    ? selectedSymbol
                    : null!);
        }

        public ValueTask<TradingViewHistoryResult> GetBarsAsync(TradingViewHistoryRequest request, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            long step = (long)GetBarLength(request.Resolution).TotalMilliseconds;
            long from = request.From.ToUnixTimeMilliseconds();
            long to = request.To.ToUnixTimeMilliseconds();
            var bars = new List<TradingViewBar>();
            // Rounds from up to a multiple of step, so bars align to the Unix epoch, and to is
            // exclusive. For example, with a 60 000 ms step and from 90 000, (90 000 + 59 999) /
            // 60 000 * 60 000 = 120 000.
            for (long time = (from + step - 1) / step * step; time < to; time += step)
            {
                double open = PriceAt(time);
                // Close is the price at the next bar's start, so each bar opens where the previous
                // one closed.
                double close = PriceAt(time + step);
                // High and low sit 0.5 beyond the open and close, and volume cycles from 1000 to
                // 1499 with the bar's index since the epoch.
                bars.Add(new TradingViewBar(time, open, Math.Max(open, close) + 0.5, Math.Min(open, close) - 0.5, close, 1000 + time / step % 500));
            }

            // NoData is set when the range contains no bar boundary.
            return ValueTask.FromResult(new TradingViewHistoryResult(bars, NoData: bars.Count == 0));
        }

        public ValueTask<IAsyncDisposable> SubscribeBarsAsync(
            TradingViewRealtimeRequest request,
            Func<TradingViewBar, CancellationToken, ValueTask> onRealtimeBar,
            Func<CancellationToken, ValueTask> onResetCacheNeeded,
            CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<IAsyncDisposable>(new NoSubscription());

        /// <summary>
        /// The sine argument is in hours, so the price swings between 90 and 110 around 100 with a
        /// period of 2π hours, rounded to two decimals.
        /// </summary>
        private static double PriceAt(long unixTimeMilliseconds) =>
            Math.Round(100 + 10 * Math.Sin(unixTimeMilliseconds / 3_600_000d), 2);

        /// <summary>
        /// Any normalized resolution other than D, 3D, W or M is read as a count of minutes, so a
        /// non-numeric one makes int.Parse throw.
        /// </summary>
        private static TimeSpan GetBarLength(string resolution) =>
            TradingViewDatafeed.NormalizeResolution(resolution) switch
            {
                "D" => TimeSpan.FromDays(1),
                "3D" => TimeSpan.FromDays(3),
                "W" => TimeSpan.FromDays(7),
                "M" => TimeSpan.FromDays(30),
                var minutes => TimeSpan.FromMinutes(int.Parse(minutes)),
            };

        private sealed class NoSubscription : IAsyncDisposable
        {
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
