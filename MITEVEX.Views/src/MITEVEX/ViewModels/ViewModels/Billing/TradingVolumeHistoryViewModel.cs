/*
 * Exposes the cartesian chart passed in at construction so the view can bind to it.
 */
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.ViewModels.Charts.Charts.Views;

namespace MITEVEX.ViewModels.ViewModels.Billing
{
    public class TradingVolumeHistoryViewModel : DataViewModel
    {
        /// <summary>
        /// This is the same instance that was injected, not a copy.
        /// </summary>
        public CartesianChartViewModel Chart { get; }

        public TradingVolumeHistoryViewModel(CartesianChartViewModel chart)
        {
            Chart = chart;
        }
    }
}
