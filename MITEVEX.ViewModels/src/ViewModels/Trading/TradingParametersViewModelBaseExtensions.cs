/*
 * Maps a trade parameters view model to the label shown for its order kind.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;

namespace MITEVEX.ViewModels.ViewModels.Trading
{
    public static class TradingParametersViewModelBaseExtensions
    {
        public static string GetFriendlyName(this TradeParametersViewModelBase actionModel)
        {
            // Type patterns are tried in order. Algo parameters use their AlgoName split at
            // capital letters, and any other type, including null, gives Unknown.
            return actionModel switch
            {
                MarketOrderParametersViewModel => "Market",
                LimitOrderParametersViewModel => "Limit",
                MaxSlippageOrderParametersViewModel => "Max Slippage Market",
                AlgoParametersViewModelBase algoParametersViewModelBase => algoParametersViewModelBase.AlgoName.SeparateOnCapitalLetters(),
                _ => "Unknown",
            };
        }
    }
}
