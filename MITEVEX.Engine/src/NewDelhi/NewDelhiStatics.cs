/*
 * Builds a node's REST and WebSocket URLs from one validated base address, and sorts data channels
 * into areas. The base address must be absolute and HTTPS (HTTP only in Debug builds), with no
 * user info, query, fragment or path other than the root. It is normalized to end in one slash. A
 * channel's area is found from the enum value, or from its exact enum name through a dictionary
 * filled in the static constructor. Anything unknown maps to Unsupported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.NewDelhi
{
    public static class NewDelhiStatics
    {
        /// <summary>
        /// These match the ports in the localhost base addresses, which are written there as string
        /// literals and don't read these fields.
        /// </summary>
        public static readonly int HttpPort = 8080;
        public static readonly int HttpsPort = 8443;
        /// <summary>
        /// Filled once by the static constructor before the class is first used.
        /// </summary>
        public static Dictionary<string, SWChannel> NewDelhiChannels = [];

        static NewDelhiStatics()
        {
            // Keyed by enum names through the default comparer, so lookups must match exactly:
            // "BINANCE_PRIVATE" is found, "binance_private" is not. Every name of a value that has
            // several is a key.
            Enum.GetNames<SWChannel>().ToList().ForEach(n => NewDelhiChannels.TryAdd(n, Enum.Parse<SWChannel>(n)));
        }

        public static string GetApiRestBaseUrl(IServerConfig config)
            => new Uri(GetBaseAddress(config), "api/").AbsoluteUri;
        public static string GetApiWebSocketUrl(IServerConfig config)
        {
            var builder = new UriBuilder(new Uri(GetBaseAddress(config), "ws"));
            builder.Scheme = builder.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
            return builder.Uri.AbsoluteUri;
        }

        private static Uri GetBaseAddress(IServerConfig config)
        {
            // When TryCreate fails, address is null, but the && skips the scheme test. The check
            // below then short-circuits on !isAllowedScheme before address is dereferenced.
            var isAllowedScheme = Uri.TryCreate(config.BaseAddress, UriKind.Absolute, out var address)
                && (address.Scheme == Uri.UriSchemeHttps || (Core.Utilities.BuildConfigStatics.IsDebug && address.Scheme == Uri.UriSchemeHttp));
            if (!isAllowedScheme || !string.IsNullOrEmpty(address!.UserInfo) || !string.IsNullOrEmpty(address.Query) || !string.IsNullOrEmpty(address.Fragment) || address.AbsolutePath != "/")
                throw new ArgumentException("Configure an absolute NewDelhi HTTPS base address (HTTP is allowed in Debug), without a path prefix, credentials, query or fragment.");
            // Trailing slashes are trimmed and exactly one is added back, so later relative paths
            // resolve directly under the root.
            return new Uri(address.AbsoluteUri.TrimEnd('/') + "/");
        }

        public static NewDelhiChannelArea GetChannelArea(SWChannel channel)
        {
            // Any SWChannel value not listed in an arm falls to Unsupported.
            return channel switch
            {
                // The data channels the subscription managers serve, grouped as SWChannel groups
                // them, then the venue channel names.
                SWChannel.Currencies or SWChannel.Instruments or SWChannel.CurrencyConverterPrices or SWChannel.BBOs or
                SWChannel.FullOrderbookSnapshots or SWChannel.FullOrderbookDeltas or SWChannel.MarketCandles or SWChannel.Prices or
                SWChannel.TradeMetadata or SWChannel.Trades or SWChannel.BobInfo or SWChannel.PublicRestRequestFeedback or SWChannel.PublicRateLimits or
                SWChannel.BINANCE or
                SWChannel.IXNOREN or
                SWChannel.BITMEX or
                SWChannel.COINBASE or
                SWChannel.KRAKEN or
                SWChannel.KUCOIN or
                SWChannel.BYBIT or
                SWChannel.BITGET or
                SWChannel.ASTER or
                SWChannel.OKX or
                SWChannel.BITMART or
                SWChannel.HYPERLIQUID => NewDelhiChannelArea.Public,

                SWChannel.Balances or SWChannel.Positions or SWChannel.Orders or SWChannel.Fills or SWChannel.ReconFeedback or
                SWChannel.AccountInstruments or SWChannel.PrivateRateLimits or SWChannel.SWExchangeInfo or SWChannel.RequestorHealth or
                SWChannel.PrivateRestRequestFeedback or
                SWChannel.BINANCE_PRIVATE or
                SWChannel.IXNOREN_PRIVATE or
                SWChannel.BITMEX_PRIVATE or
                SWChannel.COINBASE_PRIVATE or
                SWChannel.KRAKEN_PRIVATE or
                SWChannel.KUCOIN_PRIVATE or
                SWChannel.ASTER_PRIVATE or
                SWChannel.BYBIT_PRIVATE or
                SWChannel.BITGET_PRIVATE or
                SWChannel.OKX_PRIVATE or
                SWChannel.BITMART_PRIVATE => NewDelhiChannelArea.Private,

                SWChannel.BotLogs or SWChannel.BotInfo or SWChannel.BotFeedback or SWChannel.BotOrders or SWChannel.BotOrderPlacementFeedback or
                SWChannel.BotFeedbackSnapshots or SWChannel.SpreadOrderbookSnapshots or SWChannel.SpreaderBotCandles or
                SWChannel.BINANCE_PRIVATE_BOT or
                SWChannel.BITMEX_PRIVATE_BOT or
                SWChannel.COINBASE_PRIVATE_BOT or
                SWChannel.KRAKEN_PRIVATE_BOT or
                SWChannel.KUCOIN_PRIVATE_BOT or
                SWChannel.IXNOREN_PRIVATE_BOT or
                SWChannel.ASTER_PRIVATE_BOT or
                SWChannel.BYBIT_PRIVATE_BOT => NewDelhiChannelArea.Bot,

                SWChannel.AlgoLogs or SWChannel.AlgoInfo or SWChannel.AlgoOrderPlacementFeedback or SWChannel.AlgoOrders or SWChannel.AlgoFeedback or
                SWChannel.SW_EVENTS or
                SWChannel.ASTER_EVENTS or
                SWChannel.BIN_EVENTS or
                SWChannel.BITM_EVENTS or
                SWChannel.OKX_EVENTS => NewDelhiChannelArea.Algo,

                SWChannel.AutomationAddUpdateRemove or SWChannel.AutomationFeedback or SWChannel.AutomationConditionUpdate or
                SWChannel.AutomationUpdate or SWChannel.AutomationReadyStateChanged or
                SWChannel.BINANCE_PRIVATE_BOT_HISTORY or
                SWChannel.BITMEX_PRIVATE_BOT_HISTORY or
                SWChannel.COINBASE_PRIVATE_BOT_HISTORY or
                SWChannel.KRAKEN_PRIVATE_BOT_HISTORY or
                SWChannel.KUCOIN_PRIVATE_BOT_HISTORY => NewDelhiChannelArea.Automation,

                _ => NewDelhiChannelArea.Unsupported,
            };
        }

        public static NewDelhiChannelArea GetChannelArea(string channelName)
        {
            // The null or empty test comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. Names that differ from an enum name only in
            // case also return Unsupported.
            if (string.IsNullOrEmpty(channelName) || !NewDelhiStatics.NewDelhiChannels.TryGetValue(channelName, out var channel))
                return NewDelhiChannelArea.Unsupported;
            return GetChannelArea(channel);
        }
    }
}
