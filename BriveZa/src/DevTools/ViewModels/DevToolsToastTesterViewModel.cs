/*
 * A developer-tools panel that fires sample notifications through the injected toast service so
 * each toast style, priority, severity and timing path can be tried by hand. Most relay commands
 * make one toast-service call with fixed demo text, and two fixed ids let later calls refer back
 * to an earlier toast. The tint and glow checkboxes write through to the injected ToastOptions
 * object. A dispatcher timer, switched by a toggle, posts an info toast every 30 seconds, and a
 * second toggle pauses timeouts when the service is the concrete ToastService.
 */
using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Toasts;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.ViewModels.ViewModels.Toasts;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("Toast Tester")]
public partial class DevToolsToastTesterViewModel : DevToolViewModelBase
{
    /// <summary>
    /// Fixed ids passed as the toast identifier; ShowSeverityToast and UpdateDemoSeverity must
    /// share the severity id for the update to reach the toast that was shown.
    /// </summary>
    private const string DemoFillToastId = "devtools-fill-order";
    private const string DemoSeverityToastId = "devtools-severity-demo";
    private static readonly TimeSpan RepeatingToastInterval = TimeSpan.FromSeconds(30);
    private readonly IToastService _toasts;
    private readonly ToastOptions _toastOptions;
    private readonly DispatcherTimer _repeatingToastTimer;
    /// <summary>
    /// Fraction filled for the update-fill demo, stepped by 0.1 on each press and wrapped back to 0
    /// after reaching 1.0.
    /// </summary>
    private decimal _fillProgress;
    private bool _repeatingToastsEnabled;
    private bool _timeoutsFrozen;

    public DevToolsToastTesterViewModel(IToastService toasts, ToastOptions toastOptions)
        : base(new DialogSize(760, 680))
    {
        _toasts = toasts;
        _toastOptions = toastOptions;
        // The timer is only configured here; it does not tick until ToggleRepeatEveryThirtySeconds
        // starts it.
        _repeatingToastTimer = new DispatcherTimer
        {
            Interval = RepeatingToastInterval,
        };
        _repeatingToastTimer.Tick += (_, _) => ShowRepeatingTestToast();
        // Seeds the checkbox properties from the current options so the panel opens matching the
        // live settings.
        BackgroundTintEnabled = toastOptions.BackgroundTintEnabled;
        DebugGlowEnabled = toastOptions.DebugGlowEnabled;
    }

    public override bool ShowAsDialog => false;

    [ObservableProperty]
    public partial string FreezeTimeoutsButtonText { get; set; } = "Freeze timeouts: OFF";

    [ObservableProperty]
    public partial string RepeatEveryThirtySecondsButtonText { get; set; } = "Repeat every 30s: OFF";

    [ObservableProperty]
    public partial bool BackgroundTintEnabled { get; set; }

    [ObservableProperty]
    public partial bool DebugGlowEnabled { get; set; }

    [ObservableProperty]
    public partial string SelectedSeverityKind { get; set; } = "Algo";

    [ObservableProperty]
    public partial string SelectedSeverityOption { get; set; } = "None";

    public string[] SeverityKindOptions { get; } =
    [
        "Algo",
        "Automation",
        "Custom",
    ];

    public string[] SeverityOptions { get; } =
    [
        "None",
        "Info",
        "Success",
        "Warning",
        "Error",
    ];

    /// <summary>
    /// Mutates the injected options instance itself, so the change reaches any other code that
    /// holds the same object.
    /// </summary>
    partial void OnBackgroundTintEnabledChanged(bool value)
    {
        _toastOptions.BackgroundTintEnabled = value;
    }

    partial void OnDebugGlowEnabledChanged(bool value)
    {
        _toastOptions.DebugGlowEnabled = value;
    }

    [RelayCommand]
    private void ShowFillToast()
    {
        _toasts.Fill("0.1 BTC swap on Binance matched your target price and filled across three resting orders.");
    }

    [RelayCommand]
    private void ShowUpdateFillToast()
    {
        // Decimal arithmetic makes ten steps land exactly on 1.0m: 0 → 0.1 → … → 0.9 → 1.0 (shown
        // as Filled), and the next press resets to 0.0, which is shown again as a partial fill
        // with zero progress.
        _fillProgress = _fillProgress >= 1.0m ? 0.0m : _fillProgress + 0.1m;
        var toast = new OrderToastViewModel(
            DemoFillInstrumentDisplay,
            _fillProgress,
            orderState: _fillProgress >= 1m ? OrderState.Filled : OrderState.PartialFill,
            orderType: OrderType.Limit,
            orderSide: OrderSide.Buy);
        // Passes the details method as the toast's callback and the current progress as its state,
        // so the dialog reports the fraction captured at the time of this press.
        _toasts.Show(
            ToastKind.Order,
            toast,
            ShowUpdateFillToastDetails,
            _fillProgress,
            DemoFillToastId);
    }

    [RelayCommand]
    private void ShowInfoToast()
    {
        _toasts.Info("Background price feed reconnected after a brief gateway interruption and is now streaming live ticks again.");
    }

    [RelayCommand]
    private void ShowSuccessToast()
    {
        _toasts.Success("Order placed for 0.1 BTC swap on Binance and queued for settlement in the next clearing cycle.");
    }

    [RelayCommand]
    private void ShowWarningToast()
    {
        _toasts.Warning("Network latency is above the preferred threshold and may delay order acknowledgements during fast market moves.");
    }

    [RelayCommand]
    private void ShowErrorToast()
    {
        _toasts.Error("Order failed because the available USDT balance could not cover fees after the latest price movement.");
    }

    [RelayCommand]
    private void ShowLongMessageToast()
    {
        _toasts.Info("This is a deliberately long notification message that should trim cleanly while the rounded material stays stable.");
    }

    [RelayCommand]
    private void ShowCustomContentToast()
    {
        var toast = new DevToolsTradeIdeaToast(
            "SOL / USDT",
            "Coinbase Advanced",
            "LONG",
            "Bid ladder absorbed a sweep and reclaimed the session VWAP. First entry 141.80, invalidate below 139.90.",
            "Confidence 74% · keep size light into macro headlines.",
            "74%");
        _toasts.Show(ToastKind.From("Template demo"), toast);
    }

    /// <summary>
    /// Six toasts in a row, mixing every severity helper, to exercise how the service stacks a
    /// burst.
    /// </summary>
    [RelayCommand]
    private void ShowBurstStack()
    {
        _toasts.Fill("0.1 BTC swap on Binance matched your target price and filled across three resting orders.");
        _toasts.Error("Order failed because the available USDT balance could not cover fees after the latest price movement.");
        _toasts.Success("Order placed for 0.1 BTC swap on Binance and queued for settlement in the next clearing cycle.");
        _toasts.Warning("Volatility warning for BTC/USDT remains active while spreads widen across multiple connected venues.");
        _toasts.Info("Price alert matched your watchlist and momentum is still rising across correlated perpetual pairs.");
        _toasts.Fill("0.2 ETH swap on Coinbase filled in two parts after the router found better depth on a secondary venue.");
    }

    [RelayCommand]
    private void ShowLowPriorityToast()
    {
        _toasts.Show(ToastKind.From("Low priority"), "This toast will wait behind any queued high-priority items before it is shown.");
    }

    [RelayCommand]
    private void ShowHighPriorityToast()
    {
        _toasts.Show(
            ToastKind.From("High priority", priority: ToastPriority.High),
            "This toast jumps ahead of queued low-priority items when the next visible slot opens.");
    }

    [RelayCommand]
    private void ShowPersistentToast()
    {
        // The zero TimeSpan is the duration argument this demo uses for the toast meant to stay
        // visible.
        _toasts.Show(
            ToastKind.From("Persistent", TimeSpan.Zero),
            "This toast does not expire and should remain visible while timed notifications continue rotating through the queue.");
    }

    [RelayCommand]
    private void ShowSeverityToast()
    {
        // Any label other than "Automation" or "Custom" falls back to the Algo kind.
        var kind = SelectedSeverityKind switch
        {
            "Automation" => ToastKind.Automation,
            "Custom" => ToastKind.From("Custom"),
            _ => ToastKind.Algo,
        };

        // Positional nulls fill the callback and state slots so the id and severity land in the
        // right parameters.
        _toasts.Show(
            kind,
            "Strategy triggered a threshold condition across multiple correlated pairs during the session window.",
            null,
            null,
            DemoSeverityToastId,
            ParseSeverity(SelectedSeverityOption));
    }

    [RelayCommand]
    private void UpdateDemoSeverity()
    {
        // Restyles only the toast that was shown under the demo severity id; it has no effect on
        // any other toast.
        _toasts.UpdateSeverity(DemoSeverityToastId, ParseSeverity(SelectedSeverityOption));
    }

    /// <summary>
    /// "None" and any unrecognised label both map to null, meaning no explicit severity.
    /// </summary>
    private static ToastSeverity? ParseSeverity(string label)
    {
        return label switch
        {
            "Info" => ToastSeverity.Info,
            "Success" => ToastSeverity.Success,
            "Warning" => ToastSeverity.Warning,
            "Error" => ToastSeverity.Error,
            _ => null,
        };
    }

    [RelayCommand]
    private void ToggleRepeatEveryThirtySeconds()
    {
        // The flag and the button caption flip together so the caption always reflects the timer's
        // state.
        _repeatingToastsEnabled = !_repeatingToastsEnabled;
        RepeatEveryThirtySecondsButtonText = $"Repeat every 30s: {(_repeatingToastsEnabled ? "ON" : "OFF")}";

        if (_repeatingToastsEnabled)
        {
            _repeatingToastTimer.Start();
            // Shows one toast right away, because the timer's first tick only arrives after a full
            // 30-second interval.
            ShowRepeatingTestToast();
            return;
        }

        _repeatingToastTimer.Stop();
    }

    [RelayCommand]
    private void DismissAllToasts()
    {
        _toasts.DismissAll();
    }

    [RelayCommand]
    private void ToggleFreezeTimeouts()
    {
        _timeoutsFrozen = !_timeoutsFrozen;
        // Only the concrete ToastService exposes pausing; with any other implementation, the flag
        // and caption still flip but no timeouts are paused.
        if (_toasts is ToastService toastService)
            toastService.SetTimeoutsPaused(_timeoutsFrozen);
        FreezeTimeoutsButtonText = $"Freeze timeouts: {(_timeoutsFrozen ? "ON" : "OFF")}";
    }

    private void ShowRepeatingTestToast()
    {
        // Fired by the timer's Tick handler and once directly when repeating is switched on.
        _toasts.Info("DevTools repeat test toast fired. Use this mode while typing in another app to verify toast display does not interrupt keyboard focus.");
    }

    private static void ShowUpdateFillToastDetails(object? state)
    {
        // Accepts either an int already in percent or a decimal fraction; for example, 0.3m
        // becomes 30 and 0.25m rounds away from zero to 25, while any other state type reports 0.
        var progressPercent = state switch
        {
            int value => value,
            decimal value => (int)Math.Round(value * 100m, MidpointRounding.AwayFromZero),
            _ => 0,
        };

        DesktopServices.WindowDialogService.ShowDialog("Fill details", $"BTC-USDT-PERP is currently {progressPercent}% filled in this toast demo.", "OK");
    }

    /// <summary>
    /// Minimal instrument record that exists only to satisfy the interface SymbolDisplayValue.From
    /// needs for the demo order toast.
    /// </summary>
    private sealed record DemoToastInstrument : IRequiredInstrumentPropertiesForSymbolDisplay
    {
        public ExchangeName ExchangeName { get; init; }
        public InstrumentKind InstrumentKind { get; init; }
        public string BaseCurrency { get; init; } = string.Empty;
        public string? SWDisplayBaseCurrency { get; init; } = string.Empty;
        public string QuoteCurrency { get; init; } = string.Empty;
        public string SettlementCurrency { get; init; } = string.Empty;
        public DateTime? ExpiryDateTime { get; init; }
        public OptionKind OptionKind { get; init; }
        public decimal? StrikePrice { get; init; }
    }

    /// <summary>
    /// Static initializers run in textual order, so this must stay above DemoFillInstrumentDisplay,
    /// which reads it; moved below, it would still be null when the display value is built.
    /// </summary>
    private static readonly DemoToastInstrument DemoFillInstrumentModel = new()
    {
        ExchangeName = ExchangeName.Binance,
        InstrumentKind = InstrumentKind.Perpetual,
        BaseCurrency = "BTC",
        SWDisplayBaseCurrency = "BTC",
        QuoteCurrency = "USDT",
        SettlementCurrency = "USDT",
        OptionKind = OptionKind.None,
        ExpiryDateTime = null,
        StrikePrice = null,
    };

    /// <summary>
    /// Built once and shared by every update-fill press, with "BTC-USDT-PERP" as the display text.
    /// </summary>
    private static readonly SymbolDisplayValue DemoFillInstrumentDisplay =
        SymbolDisplayValue.From(DemoFillInstrumentModel, "BTC-USDT-PERP");
}
