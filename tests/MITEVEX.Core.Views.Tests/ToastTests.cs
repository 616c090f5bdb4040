/*
 * Checks on the headless UI thread that a success toast posted through ToastService with an id
 * shows its title and message in the ToastPresenter window, and that dismissing that id removes
 * the message and hides the window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging.Abstractions;
using MITEVEX.Core.ViewModels.Services.Toasts;
using MITEVEX.Core.Views.Services.Platform;
using MITEVEX.Core.Views.Services.Toasts;

namespace MITEVEX.Core.Views.Tests;

public class ToastTests
{
    [AvaloniaFact]
    public void A_toast_shown_through_the_service_appears_and_can_be_closed()
    {
        AvaloniaPlatformServices.Initialize();
        var options = new ToastOptions { PositionStorePath = string.Empty };
        ToastPresenter? presenter = null;
        // The factory keeps the presenter it builds, so the test can reach its window once the
        // service has shown a toast.
        var service = new ToastService(NullLogger.Instance, options, () => presenter = new ToastPresenter(options));

        service.Success("Order filled", id: "order-1");
        Dispatcher.UIThread.RunJobs();

        var window = presenter!.Window!;
        Assert.True(window.IsVisible);
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Success", texts);
        Assert.Contains("Order filled", texts);

        service.Dismiss("order-1");
        Dispatcher.UIThread.RunJobs();
        // Run twice, so work that the first pass queues is also run before the window is checked.
        Dispatcher.UIThread.RunJobs();

        Assert.DoesNotContain("Order filled", window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        Assert.False(window.IsVisible);
    }
}
