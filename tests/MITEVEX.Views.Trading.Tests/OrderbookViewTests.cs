using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.Trading.Tests;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.Orderbook;
using MITEVEX.Views.Views.Orderbook;

namespace MITEVEX.Views.Trading.Tests;

/// <summary>
/// The DMA window's order book widget, shown, following the instrument chosen in that window.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class OrderbookViewTests
{
    private readonly TradingDesk _desk;

    public OrderbookViewTests(TradingDesk desk)
    {
        _desk = desk;
        // Posted UI work runs on the window's thread, as in the program, not inline on the engine's.
        MITEVEX.Core.Views.Services.Platform.AvaloniaPlatformServices.Initialize();
    }

    [AvaloniaFact]
    public async Task Choosing_a_second_instrument_shows_its_book_at_once()
    {
        var (bob, spot) = await _desk.GetSpot();
        var perp = bob.GetSWInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP");
        using var scope = _desk.CreateScope();
        var selection = scope.ServiceProvider.GetRequiredService<InstrumentSelectionService>();
        var orderbook = scope.ServiceProvider.GetRequiredService<OrderbookViewModel>();
        // As the DMA window opens: its instrument chosen, the widget resumed, then shown.
        await selection.Select(new InstrumentViewModel(spot, _desk.Get<IFavouriteInstrumentsService>()));
        await ((IDockableContent)orderbook).ResumeAsync();
        var window = new Window { Content = new OrderbookView { DataContext = orderbook }, Width = 400, Height = 600 };
        window.Show();
        await ShowsBookOf(orderbook, spot);

        // The instrument picker chooses another one while the widget stays shown.
        await selection.Select(new InstrumentViewModel(perp, _desk.Get<IFavouriteInstrumentsService>()));
        await ShowsBookOf(orderbook, perp);
        await ((IDockableContent)orderbook).StopAsync();
    }

    /// <summary>
    /// The order book's data for the instrument (it takes only that instrument's snapshots) shows
    /// levels on both sides.
    /// </summary>
    private static Task ShowsBookOf(OrderbookViewModel orderbook, SWInstrumentDTO instrument) =>
        TradingDesk.Eventually(() =>
        {
            Dispatcher.UIThread.RunJobs();
            return orderbook.Data is { } data && data.SelectedInstrument?.SymbolExchange == instrument.SymbolExchange
                && data.Buy.Entries.Any(x => x.IsVisible) && data.Sell.Entries.Any(x => x.IsVisible);
        }, $"The book of {instrument.SymbolExchange} was not shown.");
}
