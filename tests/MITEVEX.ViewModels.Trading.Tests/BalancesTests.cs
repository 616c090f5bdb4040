/*
 * Runs against the TradingDesk shared by the xUnit collection, so the account and engine settings
 * carry over between tests. The third test therefore puts the user base currency back in a finally
 * block. Waits go through TradingDesk.Eventually, which takes a condition and a failure message.
 * The grid test reads each coin's wallet balance from the rows of one account key. The chart tests
 * drive the chart through IDockableContent's InitializeAsync and StopAsync.
 */
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Balances;
using MITEVEX.ViewModels.Widgets.BalanceChart;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The balances grid as the program creates it, following an account's wallets through a fill, and
/// the balance chart widget opened over balances already loaded, following the base currency until it closes.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class BalancesTests
{
    private readonly TradingDesk _desk;

    public BalancesTests(TradingDesk desk)
    {
        // xUnit supplies the desk from the collection fixture.
        _desk = desk;
    }

    [Fact]
    public async Task A_bought_coin_is_listed_at_its_price_and_the_quote_coin_is_reduced_by_its_cost()
    {
        var (_, spot) = await _desk.GetSpot();
        // The grid is open before the account loads, as the program's balances widget is.
        var grid = _desk.Get<BalancesGridViewModel>();
        await grid.InitializeAsync();
        var account = await _desk.LoadAccount();
        string key = account.SWExchangeInfo.KeyDTO.UniqueId;
        // Matching on the key as well as the coin keeps rows of other keys out.
        SWBalanceDTOViewModel? Row(string coin) => grid.DataGrid.Rows.FirstOrDefault(x => x.ApiKeyUniqueId == key && x.BaseCurrency == coin);
        await TradingDesk.Eventually(() => Row("USDT") is not null, "The account's balance was not listed.");
        // The USDT balance before the buy is the starting point for the cost check.
        decimal start = Row("USDT")!.BaseCurrencyWalletBalance.Value!.Value;

        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m });
        // Single asserts that the buy is the account's only order.
        var buy = account.GetOrders().Single();

        await TradingDesk.Eventually(() => Row("BTC")?.BaseCurrencyWalletBalance.Value == 0.01m, "The bought coin was not listed.");
        // Its price in the user currency is what one coin of its NAV there is worth.
        await TradingDesk.Eventually(() => Row("BTC")!.UserCurrencyNav.Value > 0 && Row("BTC")!.PriceInUserCurrency.Value * 0.01m == Row("BTC")!.UserCurrencyNav.Value,
            "The bought coin's price in the user currency was not shown.");
        // USDT must fall by the quantity times the average price, plus any quote-currency fees.
        // For example, a start of 1000, a price of 60000 and a fee of 0.6 give 1000 - 600 - 0.6 =
        // 399.4.
        await TradingDesk.Eventually(() => Row("USDT")!.BaseCurrencyWalletBalance.Value == start - 0.01m * buy.AveragePrice!.Value - (buy.FeesQuoteCurrency ?? 0m),
            $"The quote coin was not reduced by the cost: {Row("USDT")!.BaseCurrencyWalletBalance.Value}");
        await grid.StopAsync();
    }

    [Fact]
    public async Task The_exchange_chart_opened_after_an_account_loads_shows_its_balances()
    {
        var account = await _desk.LoadAccount();
        string key = account.SWExchangeInfo.KeyDTO.UniqueId;
        var funnel = _desk.Get<ISWFunnel>();
        // The chart is built only once the funnel holds an added or updated balance for this key,
        // so it opens over data already loaded.
        await TradingDesk.Eventually(() => funnel.GetBalances().SelectMany(x => x.AddedOrUpdated).Any(x => x.ApiKeyUniqueId == key), "The account's balance did not load.");

        var chart = new ExchangeBalanceDistributionChartViewModel(funnel, _desk.Get<IBufferManager>());
        await ((IDockableContent)chart).InitializeAsync();
        await TradingDesk.Eventually(() => chart.Chart.ShowChart, "The loaded balances were not charted.", 5);
        await ((IDockableContent)chart).StopAsync();
    }

    [Fact]
    public async Task A_closed_balance_chart_no_longer_follows_the_base_currency()
    {
        // Two charts are built on the same services, and only one stays open.
        var open = new ExchangeBalanceDistributionChartViewModel(_desk.Get<ISWFunnel>(), _desk.Get<IBufferManager>());
        var closed = new ExchangeBalanceDistributionChartViewModel(_desk.Get<ISWFunnel>(), _desk.Get<IBufferManager>());
        await ((IDockableContent)open).InitializeAsync();
        await ((IDockableContent)closed).InitializeAsync();
        await ((IDockableContent)closed).StopAsync();
        var settings = DesktopServices.EngineSettingsService.GetEngineSettingsClone();
        string before = settings.UserBaseCurrency;
        try
        {
            // Switches to whichever of EUR and USD is not current, so the value always changes.
            settings.UserBaseCurrency = before == "EUR" ? "USD" : "EUR";
            DesktopServices.EngineSettingsService.UpdateTo(settings);
            await TradingDesk.Eventually(() => open.Currency == settings.UserBaseCurrency, "The open chart did not follow the base currency.");
            // The closed chart gets 200 ms after the open one has followed, and must still show
            // the old currency.
            await Task.Delay(200);
            Assert.Equal(before, closed.Currency);
        }
        finally
        {
            // A fresh clone is taken so the restore starts from the settings as they now are.
            settings = DesktopServices.EngineSettingsService.GetEngineSettingsClone();
            settings.UserBaseCurrency = before;
            DesktopServices.EngineSettingsService.UpdateTo(settings);
            await ((IDockableContent)open).StopAsync();
        }
    }
}
