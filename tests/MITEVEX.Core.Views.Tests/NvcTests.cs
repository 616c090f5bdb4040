/*
 * Checks the NVC numeric input under en-US. Typed text sets Value at once, and Commit rounds it to
 * IncrementSize and keeps it within MinValue and MaxValue. Step and SetValueCommand also keep the
 * value within those limits.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using MITEVEX.Core.Views.Controls;

namespace MITEVEX.Core.Views.Tests;

public class NvcTests
{
    [AvaloniaFact]
    public void Typed_values_are_rounded_to_the_increment_and_kept_within_limits()
    {
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            Check();
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    private static void Check()
    {
        var nvc = new NVC { IncrementSize = 0.05m, MinValue = 1m, MaxValue = 10m };

        nvc.Text = "2.37";
        Assert.Equal(2.37m, nvc.Value);
        nvc.Commit();
        // At a step of 0.05, 2.37 is rounded down to 2.35, and Text follows the new value.
        Assert.Equal(2.35m, nvc.Value);
        Assert.Equal("2.35", nvc.Text);

        nvc.Text = "25";
        nvc.Commit();
        // 25 is clamped to MaxValue, 10.
        Assert.Equal(10m, nvc.Value);

        nvc.Text = "";
        Assert.Null(nvc.Value);
        nvc.Step(1);
        // With no value, one step up lands on MinValue, 1.
        Assert.Equal(1m, nvc.Value);

        nvc.IncrementDecrementValue = 2m;
        nvc.Step(1);
        // With IncrementDecrementValue set to 2, a step from 1 gives 3, so stepping uses that size
        // and not IncrementSize.
        Assert.Equal(3m, nvc.Value);
        nvc.SetValueCommand.Execute(12);
        // The command clamps 12 to MaxValue, 10.
        Assert.Equal(10m, nvc.Value);
    }
}
