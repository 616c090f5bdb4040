/*
 * Shows a box-and-whisker chart from a stream of series change sets. The constructor subscribes
 * once: each change is moved to the main thread, turned into a chart series by the supplied
 * creator (tagged with this instance's id) and bound into `_series`, which `Series` exposes.
 * `ShowChart` is recomputed after each bound change. Any x-axes assigned later are hidden.
 * `Dispose` ends the subscription and then clears the collection on the main thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using DynamicData.Alias;
using DynamicData.Binding;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using static MITEVEX.Core.Utilities.Extensions;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace MITEVEX.Core.ViewModels.ViewModels.Charts;

public partial class BoxAndWhiskerChartViewModel : ViewModelBase, IDisposable
{
    public IEnumerable<ISeries<BoxValue>> Series { get; private set; }

    [ObservableProperty]
    public partial bool ShowChart { get; private set; }

    [ObservableProperty]
    public partial IEnumerable<ICartesianAxis>? XAxis { get; set; }

    private readonly ObservableCollectionExtended<ISeries<BoxValue>> _series = new();
    private readonly IDisposable _seriesSourceSubscription;
    private readonly Guid _instanceId = Guid.NewGuid();
    private readonly ObservableCollectionExtended<string> _labels = new();
    
    public BoxAndWhiskerChartViewModel(
        IObservable<IChangeSet<ChartSeries<BoxValue>>> seriesSource,
        Func<Guid, ChartSeries<BoxValue>, ISeries> seriesCreator)
    {
        // `Series` is the same live collection the subscription fills, so views bound to it see
        // every later add and remove.
        Series = _series;

        // Subscribe to series changes
        _seriesSourceSubscription = seriesSource
            .ObserveOn(RxApp.MainThreadScheduler)
            .DisposeMany()
            .Select(x => (ISeries<BoxValue>)seriesCreator(_instanceId, x))
            .Bind(_series)
            .Do(_ =>
            {
                try
                {
                    // This runs after `Bind`, so it sees the collection already updated; for
                    // example, removing the last series sets it to false.
                    ShowChart = _series.Any();
                }
                catch (Exception e)
                {
                    Logger?.Log(LogLevel.Error, e, "Failed to update ShowChart for Box and Whisker Chart.");
                }
            })
            .Subscribe();

        // `XAxis` has not been assigned yet at this point, so this returns at the null check;
        // hiding happens through `OnXAxisChanged` when an axis collection is set.
        HideXAxis();
    }
    
    private void HideXAxis()
    {
        // Hide x axis for Box and whisker chart, since it's always a single series with a single category 
        try
        {			
            if (XAxis == null)
                return;
            // Only axes present in the collection at assignment time are hidden; axes added to the
            // same collection later stay visible unless `XAxis` is assigned again.
            foreach (var axis in XAxis.OfType<ICartesianAxis>())
                axis.IsVisible = false;
        }
        catch (Exception e)
        {
            Logger?.Log(LogLevel.Error, e, "Failed to hide XAxis for Box and Whisker Chart.");
        }
    }

    public void Dispose()
    {
        // Unsubscribe from series observable
        _seriesSourceSubscription?.Dispose();            
        // The bound collection is only changed on the main thread, so clearing is scheduled there
        // too; because the subscription is already disposed, nothing refills it afterwards.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            try
            {
                _series.Clear();
            }
            catch (Exception e)
            {
                Logger?.Log(LogLevel.Error, e, "Failed to clear Box and Whisker Chart series during disposal.");
            }
        });
    }
    
    partial void OnXAxisChanged(IEnumerable<ICartesianAxis>? value)
    {
        HideXAxis();
    }
}
