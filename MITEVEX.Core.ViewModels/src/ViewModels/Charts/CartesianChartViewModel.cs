using System;
using System.Collections.ObjectModel;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using Microsoft.Extensions.Logging;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels.Charts;

#nullable enable

namespace MITEVEX.Core.ViewModels.ViewModels.Charts;

/// <summary>
/// ViewModel responsible for managing and exposing a collection of
/// <see cref="ISeries{T}"/> instances for use with a LiveCharts2 Cartesian chart.
/// </summary>
public partial class CartesianChartViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// A collection of chart series used by LiveCharts2 to render
    /// time-based visualizations in a Cartesian chart.
    /// </summary>
    /// <remarks>
    /// Each item represents an <see cref="ISeries{T}"/> such as
    /// <see cref="LineSeries{T}"/>, <see cref="BarSeries{T}"/>, or
    /// <see cref="ScatterSeries{T}"/>. Populate and manage this collection
    /// to control which datasets are displayed and how they are styled.
    /// </remarks>
    public ObservableCollection<ISeries<DateTimePoint>> SeriesCollection { get; }

    /// <summary>
    /// A collection of chart sections used to apply shaded regions to a Cartesian chart.
    /// </summary>
    /// <remarks>
    /// Sections allow you to define vertical bands of interest across the X-axis,
    /// using <see cref="CoreSection"/> used to apply shaded regions to a Cartesian chart.
    /// </remarks>
    public ObservableCollection<CoreSection> SectionCollection { get; }

    /// <summary>
    /// An event triggered when the chart zoom is reset.
    /// </summary>
    public EventHandler? ChartZoomReset;

    /// <summary>
    /// Reads the flag that Dispose sets before it tears anything down. Subscription callbacks, the
    /// posted section updates and the scheduled axis setup all check this property so that work
    /// queued before disposal does nothing once it runs.
    /// </summary>
    private bool IsDisposed => _isDisposed;
}
