/*
 * Groups four bot panels so one object can be bound: feedback, orders, trade feedback and fills.
 */
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public class BotInsightsViewModel : ViewModel
{
    public BotFeedbackViewModel Feedback { get; }

    public BotOrdersViewModel Orders { get; }

    public BotTradeFeedbackViewModel TradeFeedback { get; }

    public BotFillsViewModel Fills { get; }
}
