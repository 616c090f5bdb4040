/*
 * Builds a read-only toast model from one AlgoNotification, copying its symbol, fill fraction,
 * algo state, stop reason, error and side once, at construction. After that only the derived
 * members change with those values: FillPercent drives HasPartialFills, and NotificationType,
 * AlgoState, AlgoStopReason and HasPartialFills together choose the State label that HasState
 * exposes.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.ViewModels.Toasts;

public class AlgoToastViewModel : ViewModelBase
{
    public AlgoToastViewModel(AlgoNotification notification)
    {
        this.Instrument = SymbolDisplayValue.From(notification.Symbol, null, null);

        // A null FilledPercentage counts as 0. The fraction is scaled to percent and floored, so
        // 0.456 gives 45 and 0.999 gives 99, never rounding up to 100.
        this.FillPercent = (int)Math.Floor((notification.FilledPercentage ?? 0) * 100);
        this.AlgoState = notification.AlgoInfo.State;
        this.Error = notification.Error;
        this.AlgoName = notification.AlgoInfo.AlgoName;
        this.NotificationType = notification.Type;
        this.AlgoStopReason = notification.AlgoInfo.AlgoStopReason;
        this.OrderSide = notification.OrderSide;
        // IsBuy comes from ExchangeUtils mapping the order side onto BuySell, not from comparing
        // the side directly.
        this.IsBuy = ExchangeUtils.GetBuySellFromOrderSide(notification.OrderSide) == BuySell.BUY;
    }

    public AlgoNotificationType NotificationType { get; }
    public AlgorithmStopReason AlgoStopReason { get; }

    public bool HasError => this.NotificationType == AlgoNotificationType.Error;

    public ExecutionAlgoName AlgoName { get; }
    public OrderSide OrderSide { get; }
    public bool IsBuy { get; }
    public string Error { get; }
    public AlgorithmState AlgoState { get; }

    /// <summary>
    /// True only strictly between 0 and 100, so both an unfilled algo and a fully filled one count
    /// as having no partial fills.
    /// </summary>
    public bool HasPartialFills => this.FillPercent is > 0 and < 100;

    /// <summary>
    /// Branches are checked in order, so the specific stop reasons must stay ahead of the plain
    /// Stopped case. A Completed algo at 45 percent reads Finished Running, while one at 0 or 100
    /// reads Completed. Types other than Created and State, including Error, yield null.
    /// </summary>
    public string State
    {
        get
        {
            if (this.NotificationType == AlgoNotificationType.Created)
            {
                return "Created";
            }
            else if (this.NotificationType == AlgoNotificationType.State && this.AlgoState == AlgorithmState.Running)
            {
                return "Started";
            }
            else if (this.NotificationType == AlgoNotificationType.State && this.AlgoState == AlgorithmState.Stopped && (this.AlgoStopReason is AlgorithmStopReason.User or AlgorithmStopReason.SettlementReached or AlgorithmStopReason.ReduceOnly))
            {
                return "Stopped (Reduce Only)";
            }
            else if (this.NotificationType == AlgoNotificationType.State && this.AlgoState == AlgorithmState.Stopped && this.AlgoStopReason == AlgorithmStopReason.SystemSleep)
            {
                return "Stopped (PC Sleep)";
            }
            else if (this.NotificationType == AlgoNotificationType.State && this.AlgoState == AlgorithmState.Stopped)
            {
                return "Stopped";
            }
            else if (this.NotificationType == AlgoNotificationType.State && this.AlgoState == AlgorithmState.Completed && !this.HasPartialFills)
            {
                return "Completed";
            }
            else if (this.NotificationType == AlgoNotificationType.State && this.AlgoState == AlgorithmState.Completed && this.HasPartialFills)
            {
                return "Finished Running";
            }
            else
            {
                return null;
            }
        }
    }

    public bool HasState => this.State is not null && !this.HasError;

    public SymbolDisplayValue Instrument { get; }
    public int FillPercent { get; }
}
