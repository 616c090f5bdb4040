/*
 * Describes one exchange connection: validate an API key and Init, then read account instruments,
 * balances, positions, orders and fills, or subscribe to their deltas. Trading calls place, cancel
 * and amend orders and return feedback objects, and further calls adjust leverage, margin mode and
 * position mode and move funds between accounts. Reads return lists synchronously, while
 * subscriptions and exchange actions are asynchronous, and several subscriptions can include an
 * initial snapshot. Registered subscriptions can be listed back, optionally filtered by their
 * invocation target object.
 */
using ConcurrentCollections;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.WebService.Models;
using GeneralFeedback = MITEVEX.Models.EngineModels.GeneralFeedback;

namespace MITEVEX.Models.Interfaces
{
    public interface ISWExchange
    {
        // Fundamental
        SWExchangeInfoDTO SWExchangeInfo { get; }
        IBob IBob { get; }

        #region Init sequence

        /// <summary>
        /// Returns a validation result info object rather than a bare bool.
        /// </summary>
        Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter);
        Task Init();
        #endregion

        #region Account Init Sequence items

        /// <summary>
        /// Will return error messages during initialization, otherwise is empty.
        /// </summary>
        List<string> GetAccountInitializationErrors();

        List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds();

        /// <summary>
        /// Could return empty list if there are no account positions
        /// </summary>
        List<AccountInstrumentDTO> GetAccountInstruments();

        /// <summary>
        /// Try-pattern lookup by SW symbol: the return value says whether a match exists, and the
        /// out value is nullable.
        /// </summary>
        bool TryGetAccountInstrument(string symbolSW, out AccountInstrumentDTO? accountInstrument);

        /// <summary>
        /// includeSnapshot defaults to false here and on the balance, position, order and fill
        /// subscriptions. Only this one returns Task&lt;bool&gt;, while the others return a plain
        /// Task.
        /// </summary>
        Task<bool> SubscribeToAccountInstrumentsUpdated(SWSubscribeType subscribeType, Func<AccountInstrumentsNotification, Task> callback, bool includeSnapshot = false);
        #endregion Account Init Sequence items

        #region Balance
        /// <summary>
        /// Can be including Cross Margin and "Other" (ie. Collateral, Unlocked etc)
        /// </summary>
        List<SWBalanceDTO> GetBalances();

        /// <summary>
        /// The result is nullable, so callers must handle null for a symbol.
        /// </summary>
        Task<AvailableBalanceDTO?> GetAvailableBalanceForTrading(string symbolSW);

        Task SubscribeToBalanceDeltas(SWSubscribeType subscribeType, Func<SWBalanceNotification, Task> callBack, bool includeSnapshot = false);
        #endregion

        #region Position
        /// <summary>
        /// Could return empty list if there are no positions
        /// </summary>
        List<SWPositionDTO> GetPositions();

        Task SubscribeToPositionsDeltas(SWSubscribeType subscribeType, Func<SWPositionNotification,Task> callBack, bool includeSnapshot = false);
        #endregion

        #region Order
        /// <summary>
        /// Could return empty list if there are no orders
        /// </summary>
        List<SWOrderDTO> GetOrders();
        Task SubscribeToOrderDeltas(SWSubscribeType subscribeType, Func<SWOrderNotification, Task> callBack, bool includeSnapshot = false);

        #endregion

        #region Fill
        /// <summary>
        /// Could return empty list if there are no fills
        /// </summary>
        List<SWFillDTO> GetFills();

        Task SubscribeToFillDeltas(SWSubscribeType subscribeType, Func<SWFillNotification, Task> callBack, bool includeSnapshot = false);
        #endregion

        #region Recon
        /// <summary>
        /// The callback receives ReconTriesExceeded, and there is no snapshot option.
        /// </summary>
        Task SubscribeToReconFeedback(SWSubscribeType subscribeType, Func<ReconTriesExceeded, Task> callBack);
        #endregion

        #region Trading
        #region Place Order

        /// <summary>
        /// Placement returns SWPlaceOrderFeedback, a different type from the SWTradeFeedback
        /// returned by cancel and amend.
        /// </summary>
        Task<SWPlaceOrderFeedback> PlaceOrder(SWPlaceOrder order);

        Task<List<SWPlaceOrderFeedback>> PlaceBatchOrder(List<SWPlaceOrder> orders);
        #endregion

        #region Cancel Order
        Task<SWTradeFeedback> CancelOrder(SWCancelOrder order);

        Task<List<SWTradeFeedback>> CancelOrders(List<SWCancelOrder> orders);

        /// <summary>
        /// Takes no filter and returns a list of trade feedback.
        /// </summary>
        Task<List<SWTradeFeedback>> CancelAllOrders();
        #endregion

        #region Amend Order
        Task<SWTradeFeedback> AmendOrder(SWAmendOrder amendOrder);
        #endregion
        #endregion Trading

        /// <summary>
        /// Trades come back keyed by string, with untyped object lists, so callers must cast the
        /// items.
        /// </summary>
        Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams);

        #region General Feedback

        #region Adjust Margin and Leverage
        /// <summary>
        /// Leverage and margin mode can be set per account instrument by SW symbol, or per position
        /// by position id; all four calls report SWMarginAndLeverageFeedback.
        /// </summary>
        Task<GeneralFeedback.SWMarginAndLeverageFeedback> AdjustAccountInstrumentLeverage(string symbolSW, decimal leverage);

        Task<GeneralFeedback.SWMarginAndLeverageFeedback> AdjustAccountInstrumentMarginMode(string symbolSW, MarginMode newMarginMode);

        Task<GeneralFeedback.SWMarginAndLeverageFeedback> AdjustPositionLeverage(string positionId, decimal leverage);

        Task<GeneralFeedback.SWMarginAndLeverageFeedback> AdjustPositionMarginMode(string positionId, MarginMode newMarginMode);
        #endregion

        #region Position Mode
        /// <summary>
        /// exchangeInstrumentKindWide defaults to true.
        /// </summary>
        Task<GeneralFeedback.SWPositionModeFeedback> ChangePositionMode(string symbolSW, PositionMode newPositionMode, bool exchangeInstrumentKindWide = true);
        #endregion

        /// <summary>
        /// Moves an amount of margin for a position id, reported as margin and leverage feedback,
        /// not transfer feedback.
        /// </summary>
        Task<GeneralFeedback.SWMarginAndLeverageFeedback> TransferPositionMargin(string positionId, decimal amount);
        #endregion

        #region Transfers

        /// <summary>
        /// Internal Transfers are from Sub Account to anotherSub Account, 
        /// Does not support Internal transfer devolves to calling Account Transfer
        /// </summary>
        Task<GeneralFeedback.SWTransferFeedback> AccountTransfer(SWAccountTransfer transfer);

        Task<GeneralFeedback.SWTransferFeedback> InternalTransfer(SWInternalTransfer transfer);

        /// <summary>
        /// Supported transfers come back as ConcurrentHashSet instances, which allow concurrent
        /// reads and writes.
        /// </summary>
        Task<ConcurrentHashSet<SupportedAccountTransfer>> GetSupportedAccountTransfers();

        Task<ConcurrentHashSet<SupportedInternalTransfer>> GetSupportedInternalTransfers();

        /// <summary>
        /// SupportsAccountTransfers is asynchronous, while SupportsInternalTransfers is
        /// synchronous.
        /// </summary>
        Task<bool> SupportsAccountTransfers();
        bool SupportsInternalTransfers();


        /// <summary>
        /// Both the instrument kind and the result are nullable.
        /// </summary>
        decimal? GetAvailableBalanceForTransfers(ExchangeInstrumentKind? kind, string currency);

        /// <summary>
        /// The asynchronous counterpart for a named sub account, also with a nullable kind and
        /// result.
        /// </summary>
        Task<decimal?> GetAvailableSubAccountBalanceForTransfer(string subAccountName, ExchangeInstrumentKind? kind, string currency);

        #endregion

        // Internal
        List<SWSubscription> GetSWSubscriptions();

        /// <summary>
        /// Overload that narrows the subscriptions to those whose callback targets the given
        /// object.
        /// </summary>
        List<SWSubscription> GetSWSubscriptions(object invocationTargetClass);

        /// <summary>
        /// These four subscriptions take an SWOriginScope; only SubscribeToRestRequestFeedback
        /// gives it a default, LocalOnly.
        /// </summary>
        Task<bool> SubscribeToSWExchangeInfo(SWSubscribeType subscribeType, Func<SWExchangeInfoDTO, Task> callback, SWOriginScope originScope);

        Task<bool> SubscribeToRateLimitUpdates(SWSubscribeType subscribeType, Func<RateLimitSnapshotDTO, Task> callback, SWOriginScope originScope);

        Task<bool> SubscribeToRestRequestFeedback(SWSubscribeType subscribeType, Func<RestRequestFeedbackDTO, Task> callBack, SWOriginScope originScope = SWOriginScope.LocalOnly);
        Task<bool> SubscribeToRequestorHealthUpdate(SWSubscribeType subscribeType, Func<RequestorHealthDTO, Task> callBack, SWOriginScope originScope);

        /// <summary>
        /// Dispose is declared directly on the interface rather than inherited from IDisposable.
        /// </summary>
        void Dispose();

        string ToString();
    }
}
