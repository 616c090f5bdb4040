/*
 * Builds two display strings for an instrument symbol from its InstrumentKind: a main text naming
 * the currency pair and a sub text naming the kind or its expiry.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Utilities
{
    public static class SymbolDisplayExtenstions
    {
        /// <summary>
        /// The '/' in this format is the current culture's date separator, so the separator in the
        /// output can vary by culture.
        /// </summary>
        private static readonly string _dateFormat = "yyyy/MM/dd";
        /// <summary>
        /// Spot and margin join the currencies with '/', so BTC and USDT give BTC/USDT; other kinds
        /// use '-', and options add the option kind and '@' with the strike.
        /// </summary>
        public static string GetSymbolMainText(this IRequiredInstrumentPropertiesForSymbolDisplay symbolDisplay)
        {
            return symbolDisplay.InstrumentKind switch
            {
                InstrumentKind.Spot or
                InstrumentKind.Margin => $"{symbolDisplay.BaseCurrency}/{symbolDisplay.QuoteCurrency}",
                InstrumentKind.CDFut or
                InstrumentKind.Perp => $"{symbolDisplay.BaseCurrency}-{symbolDisplay.QuoteCurrency}",
                InstrumentKind.Option => $"{symbolDisplay.BaseCurrency}-{symbolDisplay.QuoteCurrency} {symbolDisplay.OptionKind} @{symbolDisplay.StrikePrice}",
                _ => $"{symbolDisplay.BaseCurrency}-{symbolDisplay.QuoteCurrency}",
            };
        }
        /// <summary>
        /// Dated kinds show their expiry date and fall back to Future or Option when ExpiryDateTime
        /// is null; unlisted kinds give Unknown.
        /// </summary>
        public static string GetSymbolSubText(this IRequiredInstrumentPropertiesForSymbolDisplay symbolDisplay)
        {
            return symbolDisplay.InstrumentKind switch
            {
                InstrumentKind.Spot => "Spot",
                InstrumentKind.Margin => "Margin",
                InstrumentKind.CDFut => symbolDisplay.ExpiryDateTime?.ToString(_dateFormat) ?? "Future",
                InstrumentKind.Perp => "Perp",
                InstrumentKind.Option => symbolDisplay.ExpiryDateTime?.ToString(_dateFormat) ?? "Option",
                _ => "Unknown",
            };
        }
    }
}
