/*
 * Checks NumberUtils' decimal helpers: counting decimals with or without trailing zeros, snapping
 * values to exchange step sizes, abbreviating signed magnitudes, and picking price grouping
 * increments from a tick size and a price.
 */
using MITEVEX.Core.Utilities;

namespace MITEVEX.Core.Utilities.Tests;

public class NumberUtilsTests
{
    [Fact]
    public void Decimals_count_without_trailing_zeros_unless_asked()
    {
        Assert.Equal(2, NumberUtils.GetDecimals(1.2500m));
        // Passing false counts the scale as stored, so 1.2500m reports 4, not 2.
        Assert.Equal(4, NumberUtils.GetDecimals(1.2500m, false));
        Assert.Equal(1.25m, NumberUtils.TrimDecimal(1.2500m, out int decimals));
        Assert.Equal(2, decimals);
    }

    [Fact]
    public void Exchange_limits_snap_to_the_step_and_a_missing_step_leaves_them()
    {
        Assert.Equal(12.5m, NumberUtils.RoundValueDownToStepSize(12.54m, 0.5m));
        // The value is rounded down, so 12.94 with a step of 0.5 gives 12.5, not 13.
        Assert.Equal(12.5m, NumberUtils.RoundValueDownToStepSize(12.94m, 0.5m));
        // A zero step returns the value unchanged, and a null value stays null.
        Assert.Equal(12.54m, NumberUtils.RoundValueDownToStepSize(12.54m, 0m));
        Assert.Null(NumberUtils.RoundValueDownToStepSize(null, 0.5m));
        Assert.Equal(1.2m, NumberUtils.RoundDownToNearestValue(1.29m, 0.1m));
        Assert.Equal(1.3m, NumberUtils.RoundUpToNearestValue(1.21m, 0.1m));
    }

    [Fact]
    public void Large_and_tiny_numbers_abbreviate_with_their_sign()
    {
        Assert.Equal((-1.23m).ToString() + "M", NumberUtils.AbbreviateNumber(-1_234_567m));
        Assert.Equal("≈0.00", NumberUtils.AbbreviateNumber(0.004m));
        Assert.Equal(0.0001m.ToString(), NumberUtils.AbbreviateNumber(0.0001m, 2, true));
    }

    [Fact]
    public void Price_grouping_steps_follow_the_tick_and_the_price_size()
    {
        // With no price the increments start at the tick, 0.05. With a price of 123.45, the tick
        // of 0.001 is passed over and the increments start at 0.01.
        Assert.Equal(new[] { 0.05m, 0.1m, 0.2m }, NumberUtils.GetPriceGroupingIncrements(null, 0.05m).Take(3));
        Assert.Equal(new[] { 0.01m, 0.02m, 0.05m }, NumberUtils.GetPriceGroupingIncrements(123.45m, 0.001m).Take(3));
    }
}
