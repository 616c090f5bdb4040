using MITEVEX.Models.Logging;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    public static class ExchangeErrorExtensions
    {
        /// <summary>
        /// Records the exchange's own error text and code, as a requestor reads them from a reply.
        /// The helper's friendlier texts are not applied here: they replace the text where the
        /// error is shown, and are looked up now so they are loaded by then.
        /// </summary>
        public static void SetExchangeErrorMessageAndCode(this ExchangeError exchangeError, ExchangeName exchangeName, string? message, string? code, ExchangeErrorHelper exchangeErrorHelper)
        {
            exchangeError.ExchangeErrorMessage = message ?? string.Empty;
            exchangeError.ExchangeErrorCode = code ?? string.Empty;
            exchangeErrorHelper.TryGetExchangeErrorOverrideContainingMessage(exchangeName, exchangeError.ExchangeErrorMessage, out _);
        }
    }
}
