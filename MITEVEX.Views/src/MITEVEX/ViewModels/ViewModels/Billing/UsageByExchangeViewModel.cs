/*
 * Exposes the pie chart passed in at construction and sets its crosshair to show each value with
 * its percentage of the total.
 */
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.ViewModels.Charts.Charts.Crosshair;
using MITEVEX.ViewModels.ViewModels.Charts.Charts.Views;

namespace MITEVEX.ViewModels.ViewModels.Billing
{
    public class UsageByExchangeViewModel : DataViewModel
    {
        public PieChartViewModel Chart { get; }

        public UsageByExchangeViewModel(PieChartViewModel chart)
        {
            Chart = chart;

            // Set at construction, so the crosshair has this mode before the view binds to the
            // chart.
            Chart.SetCrosshairDisplayType(CrosshairDisplayType.ValueAndPercToTotal);
        }
    }
}
