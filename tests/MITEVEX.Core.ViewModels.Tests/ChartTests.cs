/*
 * Checks that the default X-axis labeler keeps state between calls. After a label for 5 January,
 * the label for 5 February at the same hour shows day and month.
 */
using MITEVEX.Core.ViewModels.ViewModels.Charts;

namespace MITEVEX.Core.ViewModels.Tests;

public class ChartTests
{
    [Fact]
    public void A_time_axis_label_on_the_same_day_of_another_month_shows_day_and_month()
    {
        var label = LiveChartsAxisFormatHelper.GetDefaultXAxisLabeler();
        // This call is made only to set the labeler's state, and its result is ignored.
        label(new DateTime(2025, 1, 5, 9, 0, 0).Ticks);

        Assert.Equal(new DateTime(2025, 2, 5).ToString("dd MMM"), label(new DateTime(2025, 2, 5, 9, 0, 0).Ticks));
    }
}
