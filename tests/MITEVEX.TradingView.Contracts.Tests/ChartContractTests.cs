/*
 * Checks that TradingViewMemoryGuardOptions.Validate accepts the defaults and a CriticalBytes
 * equal to BudgetBytes. It must throw, naming BudgetBytes, when CriticalBytes is lower, and also
 * throw for ConsecutiveSamples 0.
 */
using MITEVEX.TradingView;

namespace MITEVEX.TradingView.Contracts.Tests;

public class ChartContractTests
{
    [Fact]
    public void Memory_guard_defaults_pass_and_inverted_budgets_are_refused()
    {
        new TradingViewMemoryGuardOptions().Validate();
        new TradingViewMemoryGuardOptions { BudgetBytes = 10, CriticalBytes = 10 }.Validate();

        var error = Assert.Throws<ArgumentOutOfRangeException>(
            () => new TradingViewMemoryGuardOptions { BudgetBytes = 10, CriticalBytes = 9 }.Validate());
        Assert.Equal("BudgetBytes", error.ParamName);
        Assert.Throws<ArgumentOutOfRangeException>(() => new TradingViewMemoryGuardOptions { ConsecutiveSamples = 0 }.Validate());
    }

    [Fact]
    public void An_empty_history_result_says_there_is_no_data()
    {
        // The shared empty result reports NoData and carries no bars.
        Assert.True(TradingViewHistoryResult.Empty.NoData);
        Assert.Empty(TradingViewHistoryResult.Empty.Bars);
    }
}
