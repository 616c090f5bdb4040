/*
 * Shows REST request durations per exchange as a box-and-whisker chart. Snapshots from the
 * injected nanny enter a subject from two places: the data-updated callback, and the current
 * snapshot pushed in InitializeAsync. A pipeline samples the subject once a second and applies the
 * result on the UI thread. Each exchange key gets one series with a single box, created the first
 * time the key appears and then updated in place. StopAsync unsubscribes from the nanny and
 * disposes the pipeline and the chart.
 */
using DynamicData.Binding;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.WebService.Models;
using MITEVEX.Core.ViewModels.ViewModels;


namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests
{
    [DataContract]
    public class RestRequestDurationChartViewModel : ViewModelBase, IDockableContent
    {

        private readonly INanny<RestRequestDurationSnapshot,NannyStatus> _restRequestDurationNanny;
        private readonly ConcurrentDictionary<string, ISWExchange> _accounts = new ConcurrentDictionary<string, ISWExchange>();
        /// <summary>
        /// Takes snapshots from any thread so the chart pipeline can sample them, which keeps the
        /// nanny callback free of UI work.
        /// </summary>
        private readonly Subject<RestRequestDurationSnapshot> _subject = new Subject<RestRequestDurationSnapshot>();

        /// <summary>
        /// Maps each exchange to its series so later snapshots update the existing box instead of
        /// adding another series; only the UI-thread handler touches it.
        /// </summary>
        private readonly Dictionary<ExchangeName, ChartSeries<BoxValue>> _seriesByEndpoint = new Dictionary<ExchangeName, ChartSeries<BoxValue>>();
        /// <summary>
        /// Reaches the chart as a change set, so a series added here appears in the chart.
        /// </summary>
        private readonly ObservableCollectionExtended<ChartSeries<BoxValue>> _series = new ObservableCollectionExtended<ChartSeries<BoxValue>>();
        private readonly IDisposable _chartSubscription;
        public BoxAndWhiskerChartViewModel Chart { get; }

        public RestRequestDurationChartViewModel(INanny<RestRequestDurationSnapshot,NannyStatus> restRequestDurationNanny)
        {
            _restRequestDurationNanny = restRequestDurationNanny;

            Chart = new BoxAndWhiskerChartViewModel(_series.ToObservableChangeSet(), LiveChartsSwBoxAndWhiskerChartService.CreateSeries);

            // Sample passes on only the newest snapshot in each second: if snapshots arrive at 0.2
            // s, 0.5 s and 0.9 s, only the 0.9 s one is handled at the 1 s tick. ObserveOn keeps
            // the dictionary and collection changes on the UI thread.
            _chartSubscription = _subject
                .Sample(TimeSpan.FromSeconds(1))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    // Exceptions are logged here instead of escaping, so one bad snapshot does not
                    // end the subscription.
                    try
                    {
                        foreach (var rrdPerExchange in x.RestRequestInfoPerExchange)
                        {
                            if (!_seriesByEndpoint.TryGetValue(rrdPerExchange.Key, out ChartSeries<BoxValue> series))
                            {
                                // The constructor takes the statistics in the order max, third
                                // quartile, first quartile, min, median.
                                var value = new BoxValue(rrdPerExchange.Value.Max, rrdPerExchange.Value.ThirdQuartile,
                                    rrdPerExchange.Value.FirstQuartile, rrdPerExchange.Value.Min,
                                    rrdPerExchange.Value.Median);

                                series = new SwChartSeries<BoxValue>
                                {
                                    Name = rrdPerExchange.Key.ToFriendlyName(),
                                    Type = SwChartSeriesType.ExchangeBalance
                                };
                                series.Add(value);

                                _seriesByEndpoint.Add(rrdPerExchange.Key, series);
                                _series.Add(series);
                                continue;
                            }

                            if (series.Data.Count == 0)
                                return;

                            // Each series holds one box, so only its first point is updated.
                            var boxValue = series.Data[0];

                            // Each statistic is written only when it differs, so unchanged fields
                            // are left as they are.
                            if (boxValue.Min != rrdPerExchange.Value.Min)
                                boxValue.Min = rrdPerExchange.Value.Min;

                            if (boxValue.FirtQuartile != rrdPerExchange.Value.FirstQuartile)
                                boxValue.FirtQuartile = rrdPerExchange.Value.FirstQuartile;

                            if (boxValue.Median != rrdPerExchange.Value.Median)
                                boxValue.Median = rrdPerExchange.Value.Median;

                            if (boxValue.ThirdQuartile != rrdPerExchange.Value.ThirdQuartile)
                                boxValue.ThirdQuartile = rrdPerExchange.Value.ThirdQuartile;

                            if (boxValue.Max != rrdPerExchange.Value.Max)
                                boxValue.Max = rrdPerExchange.Value.Max;
                        }
                    }
                    catch (Exception exception)
                    {
                        GlobalServices.Logger.Error_UI(exception);
                    }
                })
                .Subscribe();
        }
        public  Task InitializeAsync()
        {
            _restRequestDurationNanny!.SubscribeToDataUpdated(SWSubscribeType.Subscribe, OnRestRequestDurationUpdated);
            // Pushing the current snapshot right after subscribing fills the chart without waiting
            // for the next update.
            _subject.OnNext(_restRequestDurationNanny.Snapshot);
            return Task.CompletedTask;
        }

        private Task OnRestRequestDurationUpdated(RestRequestDurationSnapshot snapshot)
        {
            _subject.OnNext(snapshot);
            return Task.CompletedTask;
        }
        public Task StartAsync()
        {
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            // Unsubscribing first stops new snapshots before the pipeline and chart are disposed.
            _restRequestDurationNanny!.SubscribeToDataUpdated(SWSubscribeType.UnSubscribe, OnRestRequestDurationUpdated);
            _chartSubscription?.Dispose();
            Chart?.Dispose();
            return Task.CompletedTask;
        }
    }
}
