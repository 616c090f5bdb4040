/*
 * Gathers balance, position, order, fill, exposure and notional risk metric data behind
 * subscriptions and matching snapshot getters. It also reports wallet balance, NAV and Upnl in the
 * user currency and cancels orders. Each feedback kind has a method that takes a feedback object
 * and a matching SubscribeTo method for async callbacks.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Logging;
using MITEVEX.WebService.Models;
using GeneralFeedback = MITEVEX.Models.EngineModels.GeneralFeedback;

namespace MITEVEX.Models.Interfaces
{
    public interface ISWFunnel
    {
        /// <summary>
        /// Each data subscription takes a subscribe type and an async callback, and returns a bool.
        /// </summary>
        bool SubscribeToBalances(SWSubscribeType subscribe, Func<SWBalanceNotification, Task> callback);
        bool SubscribeToPositions(SWSubscribeType subscribe, Func<SWPositionNotification, Task> callback);
        bool SubscribeToOrders(SWSubscribeType subscribe, Func<SWOrderNotification, Task> callback);
        bool SubscribeToFills(SWSubscribeType subscribe, Func<SWFillNotification, Task> callback);
        bool SubscribeToExposures(SWSubscribeType subscribe, Func<SWExposureNotification, Task> callback);
        bool SubscribeToNotionalRiskMetric(SWSubscribeType subscribe, Func<List<NotionalRiskMetric>, Task> callback);

        List<SWBalanceNotification> GetBalances();
        List<SWPositionNotification> GetPositions();
        List<SWOrderNotification> GetOrders();
        List<SWFillNotification> GetFills();
        /// <summary>
        /// Exposures are read as SWExposureDTO items but delivered to subscribers as
        /// SWExposureNotification.
        /// </summary>
        List<SWExposureDTO> GetExposures();
        /// <summary>
        /// Notional risk metrics are delivered as a whole list per callback rather than one
        /// notification at a time.
        /// </summary>
        List<NotionalRiskMetric> GetNotionalRiskMetrics();

        // Wallet, Assets and Margin
        decimal GetWalletBalanceInUserCurrency();
        decimal GetNAVInUserCurrency();
        decimal GetUpnlInUserCurrency();

        /// <summary>
        /// Only cancellation is offered here; placing orders is not part of this interface.
        /// </summary>
        Task<List<SWTradeFeedback>> CancelOrders(List<SWCancelOrder> orders);
        Task<List<SWTradeFeedback>> CancelAllOrders();

        /// <summary>
        /// App feedback subscribers receive SWAppFeedback, while the AppFeedback methods take
        /// either a message with a level or an ExchangeError.
        /// </summary>
        bool SubscribeToAppFeedback(SWSubscribeType subscribe, Func<SWAppFeedback, Task> callback);
        bool SubscribeToTradeFeedback(SWSubscribeType subscribe, Func<SWTradeFeedback, Task> callback);
        bool SubscribeToTransferFeedback(SWSubscribeType subscribe, Func<GeneralFeedback.SWTransferFeedback, Task> callback);
        bool SubscribeToMarginAndLeverageFeedback(SWSubscribeType subscribe, Func<GeneralFeedback.SWMarginAndLeverageFeedback, Task> callback);
        bool SubscribeToPositionModeFeedback(SWSubscribeType subscribe, Func<GeneralFeedback.SWPositionModeFeedback, Task> callback);

        /// <summary>
        /// exchangeName defaults to ExchangeName.None and sender defaults to null.
        /// </summary>
        Task AppFeedback(string message, LoggerLevel logLevel, ExchangeName exchangeName = ExchangeName.None, object? sender = null);
        Task AppFeedback(ExchangeError exchangeError);
        Task TradeFeedback(SWTradeFeedback swTradeFeedback);
        Task TransferFeedback(GeneralFeedback.SWTransferFeedback swTransferFeedback);
        Task MarginAndLeverageFeedback(GeneralFeedback.SWMarginAndLeverageFeedback swMarginAndLeverageFeedback);
        Task PositionModeFeedback(GeneralFeedback.SWPositionModeFeedback swPositionModeFeedback);
    }
}
