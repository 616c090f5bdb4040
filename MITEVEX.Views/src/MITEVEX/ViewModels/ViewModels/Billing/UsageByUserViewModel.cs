/*
 * Exposes the injected pie chart for binding and sets its crosshair to show each value together
 * with its percentage of the total.
 */
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.ViewModels.Charts.Charts.Crosshair;
using MITEVEX.ViewModels.ViewModels.Charts.Charts.Views;
using MITEVEX.ViewModels.ViewModels.Charts.Charts.WaterWall;

namespace MITEVEX.ViewModels.ViewModels.Billing
{
    public class UsageByUserViewModel : DataViewModel
    {
        public PieChartViewModel Chart { get; }
        public UsageByUserViewModel(PieChartViewModel chart)
        {
            Chart = chart;

            // Runs once in the constructor, so later code can still change the mode.
            Chart.SetCrosshairDisplayType(CrosshairDisplayType.ValueAndPercToTotal);

        }
    }
}
