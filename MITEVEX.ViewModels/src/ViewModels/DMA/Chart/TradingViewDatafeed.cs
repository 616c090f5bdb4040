/*
 * Adapts a market-data backend to the TradingView datafeed contract for whichever single symbol is
 * currently selected. Configuration and symbol resolution read only the symbol provider. History
 * and realtime calls read the backend provider on each call and throw InvalidOperationException
 * when it yields null. Both of those paths turn TradingView resolution strings into Interval
 * values through NormalizeResolution and MapResolutionToInterval, and convert candles into bars
 * with millisecond UTC timestamps. A realtime subscription returns a registration whose disposal
 * sends the matching unsubscribe with the same subscription and callback instances.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.TradingView;

namespace MITEVEX.ViewModels.ViewModels.DMA.Chart
{
    public sealed class TradingViewDatafeed : ITradingViewDatafeed
    {
        /// <summary>
        /// Both providers are invoked on every call rather than captured once, so a change of
        /// backend or selected symbol takes effect on the next request.
        /// </summary>
        private readonly Func<IBob?> _bobProvider;
        private readonly Func<TradingViewSymbol?> _symbolProvider;

        public TradingViewDatafeed(Func<IBob?> bobProvider, Func<TradingViewSymbol?> symbolProvider)
        {
            _bobProvider = bobProvider;
            _symbolProvider = symbolProvider;
        }

        public ValueTask<TradingViewDatafeedConfiguration> GetConfigurationAsync(
            CancellationToken cancellationToken = default)
        {
            // With no selected symbol the chart is offered an empty resolution list; marks,
            // timescale marks, search and group requests are always reported unsupported.
            var symbol = _symbolProvider();
            return ValueTask.FromResult(
                new TradingViewDatafeedConfiguration(
                    SupportedResolutions: symbol?.SupportedResolutions ?? Array.Empty<string>(),
                    SupportsMarks: false,
                    SupportsTimescaleMarks: false,
                    SupportsSearch: false,
                    SupportsGroupRequest: false));
        }

        public ValueTask<TradingViewSymbol?> ResolveSymbolAsync(
            string symbol,
            CancellationToken cancellationToken = default)
        {
            // Only the currently selected symbol resolves: the requested name must equal its
            // Symbol or QualifiedSymbol exactly, case included, otherwise the result is null.
            var selectedSymbol = _symbolProvider();
            return ValueTask.FromResult(
                selectedSymbol is not null
                && (string.Equals(symbol, selectedSymbol.Symbol, StringComparison.Ordinal)
                    || string.Equals(symbol, selectedSymbol.QualifiedSymbol, StringComparison.Ordinal))
                    ? selectedSymbol
                    : null);
        }

        public async ValueTask<TradingViewHistoryResult> GetBarsAsync(
            TradingViewHistoryRequest request,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bob = _bobProvider()
                ?? throw new InvalidOperationException("No market-data backend is available.");

            // The resolution is mapped before the backend is called, so an unsupported resolution
            // throws ArgumentOutOfRangeException without any request; the range bounds are passed
            // as UTC DateTime values.
            var candles = await bob.GetMarketCandleHistory(
                request.Symbol,
                MapResolutionToInterval(request.Resolution),
                request.From.UtcDateTime,
                request.To.UtcDateTime);

            // The backend call takes no token, so cancellation is checked again after it returns
            // and the fetched candles are discarded if it fired.
            cancellationToken.ThrowIfCancellationRequested();

            // Each candle becomes one bar in the order the backend returned them; nothing here
            // sorts, filters or removes duplicates.
            var bars = candles
                .Select(candle => new TradingViewBar(
                    ToUnixTimeMillisecondsUtc(candle.StartDateTimeUTC),
                    (double)candle.Open,
                    (double)candle.High,
                    (double)candle.Low,
                    (double)candle.Close,
                    (double)candle.Volume))
                .ToArray();

            return new TradingViewHistoryResult(bars, NoData: bars.Length == 0);
        }

        public async ValueTask<IAsyncDisposable> SubscribeBarsAsync(
            TradingViewRealtimeRequest request,
            Func<TradingViewBar, CancellationToken, ValueTask> onRealtimeBar,
            Func<CancellationToken, ValueTask> onResetCacheNeeded,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bob = _bobProvider()
                ?? throw new InvalidOperationException("No market-data backend is available.");

            var subscription = new SWCandleSubscription
            {
                SymbolSW = request.Symbol,
                Interval = MapResolutionToInterval(request.Resolution),
            };

            // Candles whose symbol or interval differ from this subscription are dropped, so
            // onRealtimeBar only sees matching bars; it receives CancellationToken.None because
            // the caller's token covers only the subscribe call itself.
            Func<MarketCandleDTO, Task> callback = async candle =>
            {
                if (candle.SymbolSW != subscription.SymbolSW || candle.Interval != subscription.Interval)
                    return;

                await onRealtimeBar(
                    new TradingViewBar(
                        ToUnixTimeMillisecondsUtc(candle.StartDateTimeUTC),
                        (double)candle.Open,
                        (double)candle.High,
                        (double)candle.Low,
                        (double)candle.Close,
                        (double)candle.Volume),
                    CancellationToken.None);
            };

            await bob.SubscribeToSWMarketCandles(
                SWSubscribeType.Subscribe,
                subscription,
                callback);

            // The exact subscription and callback instances are kept so that disposal unsubscribes
            // with the same objects that were subscribed.
            return new SubscriptionRegistration(bob, subscription, callback);
        }

        /// <summary>
        /// Trims and upper-cases first, then folds 1D, 1W and 1M into D, W and M; for example " 1d
        /// " becomes "D", and "1m" also becomes "M" because case is folded before matching. Null or
        /// blank input yields an empty string.
        /// </summary>
        internal static string NormalizeResolution(string resolution)
        {
            if (string.IsNullOrWhiteSpace(resolution))
                return string.Empty;

            var normalized = resolution.Trim().ToUpperInvariant();
            return normalized switch
            {
                "1D" => "D",
                "1W" => "W",
                "1M" => "M",
                _ => normalized,
            };
        }

        internal static Interval MapResolutionToInterval(string resolution)
        {
            // Minute resolutions are bare numbers; any other value, including the empty string
            // produced from blank input, throws ArgumentOutOfRangeException carrying the caller's
            // unnormalized string.
            return NormalizeResolution(resolution) switch
            {
                "1" => Interval.Minute_1,
                "3" => Interval.Minute_3,
                "5" => Interval.Minute_5,
                "10" => Interval.Minute_10,
                "15" => Interval.Minute_15,
                "30" => Interval.Minute_30,
                "60" => Interval.Minute_60,
                "120" => Interval.Minute_120,
                "240" => Interval.Minute_240,
                "480" => Interval.Minute_480,
                "720" => Interval.Minute_720,
                "D" => Interval.Day_1,
                "3D" => Interval.Day_3,
                "W" => Interval.Week_1,
                "M" => Interval.Mon_1,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(resolution),
                    resolution,
                    "The TradingView resolution is not supported by Ixnoren."),
            };
        }

        private static long ToUnixTimeMillisecondsUtc(DateTime dateTime)
        {
            // Unspecified values are labelled UTC rather than converted, so only Local values
            // shift; an Unspecified 12:00 yields the epoch milliseconds of 12:00 UTC.
            var utc = dateTime.Kind switch
            {
                DateTimeKind.Utc => dateTime,
                DateTimeKind.Local => dateTime.ToUniversalTime(),
                _ => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc),
            };
            return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Handle returned to the chart for one realtime subscription; disposing it sends the
        /// unsubscribe.
        /// </summary>
        private sealed class SubscriptionRegistration : IAsyncDisposable
        {
            private readonly IBob _bob;
            private readonly SWCandleSubscription _subscription;
            private readonly Func<MarketCandleDTO, Task> _callback;
            private int _disposed;

            public SubscriptionRegistration(
                IBob bob,
                SWCandleSubscription subscription,
                Func<MarketCandleDTO, Task> callback)
            {
                _bob = bob;
                _subscription = subscription;
                _callback = callback;
            }

            public async ValueTask DisposeAsync()
            {
                // Interlocked.Exchange lets only the first DisposeAsync, even among concurrent
                // calls, send the unsubscribe; every later call returns at once.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                    return;

                await _bob.SubscribeToSWMarketCandles(
                    SWSubscribeType.Unsubscribe,
                    _subscription,
                    _callback);
            }
        }
    }
}
