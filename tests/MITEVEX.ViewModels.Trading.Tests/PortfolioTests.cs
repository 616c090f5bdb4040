using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.ViewModels.Widgets;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The portfolio's total balances widget, as the program registers it, adding in an account's
/// holdings when the account loads.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class PortfolioTests
{
    private readonly TradingDesk _desk;

    public PortfolioTests(TradingDesk desk)
    {
        _desk = desk;
    }

    [Fact]
    public async Task Total_balances_take_in_a_loaded_accounts_holdings()
    {
        await _desk.GetSpot();
        var totals = _desk.Get<TotalBalancesViewModel>();
        await ((IDockableContent)totals).InitializeAsync();
        var before = totals.WalletBalance ?? 0m;

        var account = await _desk.LoadAccount();
        var holdings = account.GetBalances().Sum(b => b.UserCurrency_WalletBalance ?? 0m);

        Assert.True(holdings > 0m);
        // The totals are rounded to whole numbers once they pass 100.
        await TradingDesk.Eventually(() => Math.Abs(totals.WalletBalance.GetValueOrDefault() - before - holdings) <= 1m, "The account's holdings were not added to the totals.");
        await ((IDockableContent)totals).StopAsync();
    }
}
