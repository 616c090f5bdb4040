/*
 * Exposes one IObservable stream per notification kind: app, trade, transfer, position mode,
 * margin and leverage, algo trade, order state, algo and automation. Callers can also push a
 * manual notification with a severity, an exchange, a header, a description and a time.
 */
using MITEVEX.Models.Logging;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
	public interface INotificationService
	{
		IObservable<AppFeedbackNotification> OnAppFeedback { get; }

		IObservable<TradeFeedbackNotification> OnTradeFeedback { get; }

		IObservable<TransferFeedbackNotification> OnTransferFeedback { get; }

		IObservable<PositionModeFeedbackNotification> OnPositionModeFeedback { get; }

		IObservable<MarginAndLeverageFeedbackNotification> OnMarginAndLeverageFeedback { get; }

		IObservable<AlgoTradeFeedbackNotification> OnAlgoTradeFeedback { get; }

		IObservable<OrderUpdateNotification> OnOrderStateChanged { get; }

		IObservable<AlgoNotification> OnAlgoNotification { get; }

		IObservable<AutomationNotification> OnAutomationNotification { get; }

		void PushManualNotification(LoggerLevel severity, ExchangeName exchange, string header, string description, DateTime dateTime);
	}
}
