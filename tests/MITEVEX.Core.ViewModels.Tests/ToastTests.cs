/*
 * Tests ToastService's queue with a fake presenter. The fake keeps the visible messages in order
 * and removes a dismissed toast at once, raising ToastDismissed as a finished exit animation
 * would. With two visible slots, the test posts four toasts, updates one by id and dismisses two.
 * After each step it checks the shown list and the status of visible toasts against the total.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using MITEVEX.Core.ViewModels.Services.Toasts;
using MITEVEX.Core.Views.Services.Platform;

namespace MITEVEX.Core.ViewModels.Tests;

public class ToastTests
{
    /// <summary>
    /// Shows what the service hands it; a dismissed toast is gone at once, as when its exit
    /// animation has finished.
    /// </summary>
    private sealed class Screen : IToastPresenter
    {
        public List<string> Shown { get; } = [];

        public (int Visible, int Total) QueueStatus { get; private set; }

        /// <summary>
        /// Maps each toast id to the text last shown for it, so Dismiss and Update can find that
        /// entry in Shown by its text.
        /// </summary>
        private readonly Dictionary<Guid, string> _messages = [];

        public event EventHandler<bool>? PointerPauseChanged;
        public event EventHandler<Guid>? ToastDismissed;
        public event EventHandler<Guid>? ToastClicked;
        public event EventHandler? DismissAllRequested;
        public event EventHandler<Guid>? DismissRequested;
        public event EventHandler? SettingsRequested;

        public void Add(ToastNotification notification)
        {
            _messages[notification.Id] = notification.Request.Message!;
            Shown.Add(notification.Request.Message!);
        }

        public void Dismiss(Guid id, bool preserveSlot)
        {
            Shown.Remove(_messages[id]);
            // The test expects the next queued toast to appear only once the dispatcher has run
            // after this event.
            ToastDismissed?.Invoke(this, id);
        }

        public void UpdateQueueStatus(int visibleCount, int totalCount) => QueueStatus = (visibleCount, totalCount);

        public void Update(ToastNotification notification, bool animateGlow)
        {
            // The new text replaces the old one at the same index, so the toast keeps its place.
            Shown[Shown.IndexOf(_messages[notification.Id])] = notification.Request.Message!;
            _messages[notification.Id] = notification.Request.Message!;
        }

        public void DismissAll() => Shown.Clear();

        public void ResetPlacement()
        {
        }
    }

    [AvaloniaFact]
    public void Toasts_over_the_limit_wait_and_urgent_ones_are_shown_first()
    {
        AvaloniaPlatformServices.Initialize();
        var screen = new Screen();
        // MaxVisible of 2 limits the toasts on screen, and the factory hands the service this fake
        // presenter.
        var toasts = new ToastService(NullLogger.Instance, new ToastOptions { MaxVisible = 2, PositionStorePath = string.Empty }, () => screen);

        var first = toasts.Fill("BTC bought", id: "fill-1");
        toasts.Fill("ETH bought", id: "fill-2");
        toasts.Fill("SOL bought");
        toasts.Error("Order rejected");
        // Only two toasts fit, so SOL and the error wait, giving 2 visible out of 4.
        Assert.Equal(["BTC bought", "ETH bought"], screen.Shown);
        Assert.Equal((2, 4), screen.QueueStatus);

        // The same id updates the shown toast in place.
        toasts.Fill("ETH bought again", id: "fill-2");
        // Reusing "fill-2" changes the text without adding a toast, so the total stays at 4.
        Assert.Equal(["BTC bought", "ETH bought again"], screen.Shown);
        Assert.Equal((2, 4), screen.QueueStatus);

        toasts.Dismiss(first);
        Dispatcher.UIThread.RunJobs();
        // The error was posted after SOL yet takes the freed slot first.
        Assert.Equal(["ETH bought again", "Order rejected"], screen.Shown);

        // Dismiss also accepts the string id given when the toast was posted.
        toasts.Dismiss("fill-2");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Order rejected", "SOL bought"], screen.Shown);
        // SOL fills the last free slot, leaving 2 visible out of 2.
        Assert.Equal((2, 2), screen.QueueStatus);
    }
}
