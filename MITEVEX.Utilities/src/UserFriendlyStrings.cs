using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Utilities
{
    /// <summary>
    /// Display names for enum values, taken from their first-declared names so that a value with
    /// several spellings always shows the same one.
    /// </summary>
    public static class UserFriendlyStrings
    {
        public static string ToFriendlyName(this ExchangeName exchangeName) => exchangeName switch
        {
            ExchangeName.KrakenSpot => "Kraken Spot",
            ExchangeName.KrakenFutures => "Kraken Futures",
            ExchangeName.CustomBalance => "Custom Balance",
            ExchangeName.SimExchange => "Sim Exchange",
            _ => exchangeName.GetPrimaryName(),
        };

        public static string ToFriendlyName(this CoinClassification classification) => classification.SeparateOnCapitalLetters();

        public static string ToFriendlyName(this ExchangeInstrumentKind exchangeInstrumentKind) => exchangeInstrumentKind.SeparateOnCapitalLetters();
    }
}
