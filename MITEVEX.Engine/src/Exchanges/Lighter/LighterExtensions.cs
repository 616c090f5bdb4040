/*
 * Extension helpers that classify Lighter markets by their symbol text and derive their currencies
 * and exchange symbol. They also read positional parts of a split WebSocket channel.
 */
using MITEVEX.Core.Utilities;

namespace MITEVEX.Engine.Exchanges.Lighter;
internal static class LighterExtensions
{
    internal static bool IsSpotMarket(this LighterMarket lighterMarket)
    {
        // A symbol ending in /USDC counts as spot, and GetBaseAndQuoteCurrencies treats every
        // other symbol as a perpetual.
        return lighterMarket.Symbol.EndsWith("/USDC");
    }

    internal static bool IsEventMarket(this LighterMarket lighterMarket)
    {
        return lighterMarket.Symbol.Contains('-');
    }

    internal static string GetSymbolExchange(this LighterMarket lighterMarket)
    {
        // For example, symbol ETH with market index 0 gives ETH_0.
        return $"{lighterMarket.Symbol}_{lighterMarket.MarketIndex}";
    }

    internal static LighterBaseQuote? GetBaseAndQuoteCurrencies(this LighterMarket lighterMarket)
    {
        if (lighterMarket.IsSpotMarket())
        {
            var splitStr = lighterMarket.Symbol.Split("/");
            // Split never yields null elements, so only the length check can reject a symbol;
            // A/B/USDC still gives base A and quote B.
            if (splitStr.Length < 2 || splitStr[0] == null || splitStr[1] == null)
                return null;

            return new()
            {
                BaseCurrency = splitStr[0],
                QuoteCurrency = splitStr[1],
            };
        }
        // A non-spot symbol is used whole as the base, paired with the fixed perpetual quote
        // currency.
        return new()
        {
            BaseCurrency = lighterMarket.Symbol,
            QuoteCurrency = LighterBob.LighterPerpQuoteCurrency
        };
    }

    internal static string TryGetParameterAtIndex(this LighterWebSocketMessageBase webSocketMessage, int index)
    {
        if (webSocketMessage.SplitChannel != null && webSocketMessage.SplitChannel.Length > index)
        {
            return webSocketMessage.SplitChannel[index];
        }
        // A missing channel or an out-of-range index gives an empty string instead of throwing.
        return string.Empty;
    }

    internal static (string Symbol, string TimeFrame) TryGetCandleParameters(this LighterWebSocketMessageBase lWSMB)
    {
        // Index 0 is skipped because the symbol and time frame sit at indexes 1 and 2.
        return (lWSMB.TryGetParameterAtIndex(1), lWSMB.TryGetParameterAtIndex(2));
    }
}
