using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.Toasts;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Algos.Tests;

/// <summary>
/// The toasts the program raises from the engine's events, in the program's toast window.
/// </summary>
[Collection(ProgramCollection.Name)]
public class ToastTests(ProgramFixture fixture)
{
    [AvaloniaFact]
    public async Task An_order_filled_on_the_exchange_shows_a_toast_that_goes_after_its_time()
    {
        var account = await fixture.LoadAccount();
        var perpetual = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP");

        // The program toasts orders once they fill (no other test trades the perpetual); the user
        // has cleared the toasts earlier trading left ("Dismiss all").
        fixture.Get<MITEVEX.Core.ViewModels.Services.Toasts.IToastService>().DismissAll();
        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = 0.001m });

        IEnumerable<OrderToastViewModel> Shown() => fixture.ToastPresenter?.Window?.GetVisualDescendants().OfType<ContentControl>()
            .Select(c => c.Content).OfType<OrderToastViewModel>().Where(t => t.Instrument.InstrumentKind == perpetual.InstrumentKind && t.Instrument.BaseCurrencyDisplay == perpetual.SWDisplayBaseCurrency) ?? [];
        await ProgramFixture.Eventually(() => Shown().Any(t => t is { IsBuy: true, OrderType: OrderType.Market, FillPercent: 100 }), "No toast showed the filled order.", seconds: 20);
        await ProgramFixture.Eventually(() => !Shown().Any(), "The order's toast did not go.");
    }

    [AvaloniaFact]
    public async Task An_exchange_error_without_an_error_message_shows_an_error_toast()
    {
        fixture.Get<MITEVEX.Core.ViewModels.Services.Toasts.IToastService>().DismissAll();
        // As a failed request (the exchange unreachable) reaches the user through the logger.
        var error = new MITEVEX.Models.Logging.ExchangeError { ExchangeErrorResponseString = "Name or service not known" };
        await fixture.Get<MITEVEX.Engine.Logging.Logger>().Error_UI(new ExchangeException(error));

        await ProgramFixture.Eventually(() => fixture.ToastPresenter?.Window?.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.Text == "Name or service not known") == true, "No toast showed the exchange error.");
    }
}
