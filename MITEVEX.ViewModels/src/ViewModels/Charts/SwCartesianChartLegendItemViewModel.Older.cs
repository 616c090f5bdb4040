/*
 * Legend entry for a cartesian chart that copies its IsVisible flag onto the chart series it
 * holds. It skips the initial value and does nothing while no series is set.
 */
using System.Reactive.Linq;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;

namespace MITEVEX.ViewModels.ViewModels.Charts;

public partial class SwCartesianChartLegendItemViewModel : ChartLegendItemViewModel, IChartLegendItemViewModel {
    public SwCartesianChartLegendItemViewModel() {
        this.WhenAnyValue(r => r.IsVisible)
            .Skip(1)
            .Subscribe(isVisible => {
                if (_chartSeries != null) {
                    _chartSeries.IsVisible = isVisible;
                }
            });
    }

    public ChartLabel Name { get; set; } = null!;

    /// <summary>
    /// Exposes the label as object for the interface.
    /// </summary>
    object IChartLegendItemViewModel.Name => Name;
}
