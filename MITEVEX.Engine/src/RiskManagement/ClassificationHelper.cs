using MITEVEX.Engine.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// Sorts a coin into the class its exposure is grouped under: BTC, ETH, stablecoins, fiat, and
    /// every other coin as an alt. The symbol's case does not matter.
    /// </summary>
    public class ClassificationHelper : IClassificationHelper
    {
        public CoinClassification GetCoinClassification(string symbol)
        {
            var upper = symbol.ToUpperInvariant();
            if (upper == "BTC")
            {
                return CoinClassification.BTC;
            }
            if (upper == "ETH")
            {
                return CoinClassification.ETH;
            }
            if (EngineStatics.StableCoins.Contains(upper))
            {
                return CoinClassification.Stable;
            }
            if (EngineStatics.FiatCurrencies.Contains(symbol.ToLowerInvariant()))
            {
                return CoinClassification.Fiat;
            }
            return CoinClassification.Alts;
        }
    }
}
