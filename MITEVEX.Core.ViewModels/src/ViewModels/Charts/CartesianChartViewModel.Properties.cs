using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;

namespace MITEVEX.Core.ViewModels.ViewModels.Charts;

public partial class CartesianChartViewModel
{
    /// <summary>
    /// A flag indicating whether the chart should be displayed based on whether
    /// it has been initialized and contains data.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowChart { get; private set; }

    /// <summary>
    /// Indicates whether the chart contains data.
    /// </summary>
    [ObservableProperty]
    public partial bool HasData { get; private set; }

    /// <summary>
    /// Indicates whether the chart has been initialized.
    /// </summary>
    [ObservableProperty]
    public partial bool IsInitialized { get; private set; }
}
