/*
 * Mirrors a changing set of ChartSeries as LiveCharts series. Each series is converted on the main
 * thread with the supplied creator and this instance's id. ShowChart is refreshed after every
 * change. Dispose stops the stream and then clears the bound collection on the main thread.
 */
using System.Collections;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using DynamicData.Alias;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace MITEVEX.Core.ViewModels.ViewModels.Charts;

public partial class PieChartViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Series exposes this same collection.
    /// </summary>
    private readonly ObservableCollectionExtended<ISeries<ObservableValue>> _series = new();

    private readonly IDisposable? _seriesSubscription;
    private readonly Guid _instanceId = Guid.NewGuid();

    public PieChartViewModel(
        IObservable<IChangeSet<ChartSeries<ObservableValue>>> seriesSource,
        Func<Guid, ChartSeries<ObservableValue>, ISeries> seriesCreator)
    {
        Series = _series;

        // ObserveOn comes first, so every later step and every collection change runs on the main
        // thread. DisposeMany disposes each source series when it is removed. Bind applies change
        // sets larger than 25 as a reset.
        _seriesSubscription = seriesSource
            .ObserveOn(RxApp.MainThreadScheduler)
            .DisposeMany()
            .Select(series => (ISeries<ObservableValue>)seriesCreator(_instanceId, series))
            .Bind(_series, 25)
            .Subscribe(_ =>
            {
                try
                {
                    // This is true as soon as at least one series is bound.
                    ShowChart = _series.Any();
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "Failed to update ShowChart for Pie Chart.");
                }
            });
    }

    public IEnumerable Series { get; private set; }
    [ObservableProperty] public partial bool ShowChart { get; private set; }

    public void Dispose()
    {
        // Ending the subscription first stops further changes before the collection is cleared.
        _seriesSubscription?.Dispose();
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            try
            {
                _series.Clear();
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Failed to clear Pie Chart series during disposal.");
            }
        });
    }
}
