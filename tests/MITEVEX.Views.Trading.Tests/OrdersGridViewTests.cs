/*
 * Shows the orders grid for a loaded account, places a resting limit order and clicks the row's
 * Cancel link with the headless mouse. It then waits for the account to report the order
 * cancelled. The grid's view model is initialized, started and resumed before the window shows, so
 * the order reaches it as a live update. Shown runs the UI dispatcher's jobs before each check, so
 * layout and posted updates take effect between polls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Trading.Tests;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.Views.Views.Orders;

namespace MITEVEX.Views.Trading.Tests;

[Collection(TradingDeskCollection.Name)]
public class OrdersGridViewTests
{
    private readonly TradingDesk _desk;

    public OrdersGridViewTests(TradingDesk desk)
    {
        _desk = desk;
        // Posted UI work runs on the window's thread, as in the program, not inline on the engine's.
        MITEVEX.Core.Views.Services.Platform.AvaloniaPlatformServices.Initialize();
    }

    [AvaloniaFact]
    public async Task Orders_grid_lists_the_resting_order_and_its_cancel_link_cancels_it()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        using var scope = _desk.CreateScope();
        var grid = ActivatorUtilities.CreateInstance<OrdersGridViewModel>(scope.ServiceProvider);
        // As the orders document starts its content when it opens and shows.
        await grid.InitializeAsync();
        await grid.StartAsync();
        await grid.ResumeAsync();
        // The wide window gives the grid room for all its columns, so the Cancel cell is laid out
        // and visible.
        var window = new Window { Content = new OrdersGridView { DataContext = grid }, Width = 5000, Height = 600 };
        window.Show();

        // A GoodTillCancel limit order stays open until cancelled, so the grid keeps its row with
        // a Cancel link.
        var placed = await account.PlaceOrder(new SWPlaceLimitOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m, Price = 1234m, TimeInForce = TimeInForce.GoodTillCancel });
        // Only a visible link counts, and SingleOrDefault throws if more than one matches.
        HyperlinkButton? CancelLink() => window.GetVisualDescendants().OfType<HyperlinkButton>().SingleOrDefault(b => Equals(b.Content, "Cancel") && b.IsEffectivelyVisible);
        await Shown(() => CancelLink() is not null, "The resting order's row with its cancel link was not shown.");

        var link = CancelLink()!;
        // The click goes to the link's centre, translated into window coordinates, so it passes
        // through hit testing as a real click would.
        var at = link.TranslatePoint(new Point(link.Bounds.Width / 2, link.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // The order is found by the exchange id that PlaceOrder returned.
        await Shown(() => account.GetOrders().Single(o => o.Id == placed.ExchangeOrderId).OrderState == OrderState.Cancelled,
            "Clicking the row's cancel link did not cancel the order.");
    }

    /// <summary>
    /// Lets the grid lay out and the exchange's streams arrive until the condition holds.
    /// </summary>
    private static Task Shown(Func<bool> condition, string what) =>
        TradingDesk.Eventually(() =>
        {
            Dispatcher.UIThread.RunJobs();
            return condition();
        }, what);
}
