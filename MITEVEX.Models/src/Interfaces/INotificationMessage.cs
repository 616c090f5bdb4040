/*
 * Defines the notification objects for app, trade, transfer, position mode, margin and leverage,
 * algo and order events. Each one carries a NotificationInfo holding the exchange, severity,
 * header, description and timestamp, which the constructor hands to NotificationBase. Each also
 * adds its own payload, such as the feedback object, the symbol or the algo. Properties are
 * init-only, so a notification can change only through an object initializer at creation.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.Logging;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    /// <summary>
    /// Shared metadata for every notification; as a positional record it compares by value across
    /// all five members.
    /// </summary>
    public record NotificationInfo(
        ExchangeName Exchange,
        LoggerLevel Severity,
        string Header,
        string Description,
        DateTime TimeStamp);

    public abstract class NotificationBase
    {
        /// <summary>
        /// Protected, so only derived notifications can be built; the info is stored as given, with
        /// no null check.
        /// </summary>
        protected NotificationBase(NotificationInfo info) => Info = info;
        public NotificationInfo Info { get; init; }
    }

    public class AppFeedbackNotification : NotificationBase
    {
        public AppFeedbackNotification(SWAppFeedback feedback, NotificationInfo info) : base(info) => Feedback = feedback;
        public SWAppFeedback Feedback { get; init; }
    }

    public class TradeFeedbackNotification : NotificationBase
    {
        /// <summary>
        /// Keeps the instrument next to the trade feedback; neither argument is checked for null.
        /// </summary>
        public TradeFeedbackNotification(
            IRequiredInstrumentPropertiesForSymbolDisplay symbol,
            SWTradeFeedback feedback,
            NotificationInfo info) : base(info)
        {
            Symbol = symbol;
            Feedback = feedback;
        }

        public IRequiredInstrumentPropertiesForSymbolDisplay Symbol { get; init; }
        public SWTradeFeedback Feedback { get; init; }
    }

    public class TransferFeedbackNotification : NotificationBase
    {
        public TransferFeedbackNotification(SWTransferFeedback feedback, NotificationInfo info) : base(info)
            => Feedback = feedback;

        public SWTransferFeedback Feedback { get; init; }
    }

    public class PositionModeFeedbackNotification : NotificationBase
    {
        public PositionModeFeedbackNotification(SWPositionModeFeedback feedback, NotificationInfo info) : base(info)
            => Feedback = feedback;

        public SWPositionModeFeedback Feedback { get; init; }
    }

    public class MarginAndLeverageFeedbackNotification : NotificationBase
    {
        public MarginAndLeverageFeedbackNotification(SWMarginAndLeverageFeedback feedback, NotificationInfo info)
            : base(info)
            => Feedback = feedback;

        public SWMarginAndLeverageFeedback Feedback { get; init; }
    }

    public class AlgoTradeFeedbackNotification : NotificationBase
    {
        /// <summary>
        /// Pairs the placement feedback with the session algo it concerns, storing both as given.
        /// </summary>
        public AlgoTradeFeedbackNotification(
            AlgoOrderPlacementFeedback feedback,
            ISessionAlgo algo,
            NotificationInfo info)
            : base(info)
        {
            Feedback = feedback;
            Algo = algo;
        }

        public AlgoOrderPlacementFeedback Feedback { get; init; }
        public ISessionAlgo Algo { get; init; }
    }

    public class OrderUpdateNotification : NotificationBase
    {
        /// <summary>
        /// The parameter order differs from the property order: id comes second but is assigned to
        /// OrderId last. Callers using positional arguments must follow this parameter list, not
        /// the property layout.
        /// </summary>
        public OrderUpdateNotification(
            IRequiredInstrumentPropertiesForSymbolDisplay symbol,
            int id,
            OrderState orderState,
            OrderType orderType,
            bool isAlgoOrder,
            decimal filledPercentage,
            OrderSide orderSide,
            NotificationInfo info)
            : base(info)
        {
            Symbol = symbol;
            OrderState = orderState;
            OrderType = orderType;
            OrderSide = orderSide;
            IsAlgoOrder = isAlgoOrder;
            FilledPercentage = filledPercentage;
            OrderId = id;
        }

        public IRequiredInstrumentPropertiesForSymbolDisplay Symbol { get; init; }
        public OrderState OrderState { get; init; }
        public OrderType OrderType { get; init; }
        public OrderSide OrderSide { get; init; }
        public bool IsAlgoOrder { get; init; }
        public decimal FilledPercentage { get; init; }
        public int OrderId { get; init; }
    }
}
