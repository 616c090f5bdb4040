/*
 * Keeps two DMA filter flags in sync with the shared UI settings in both directions, and builds a
 * short label from them. Settings changes arrive through OnSettingsChanged on a long-running
 * thread and are pushed into a subject. For each flag, the subject's stream keeps only distinct
 * values and binds them to the matching property on the main thread scheduler. Property changes
 * flow back by cloning the settings, changing that one flag and calling UpdateTo only when the
 * value differs. Dispose drops the bindings and unsubscribes the same handler.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Settings;
using static MITEVEX.ViewModels.Services.DesktopServices;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.DMA
{
    public partial class FilterDMAWidgetViewModel : ViewModelBase, IDisposable
    {
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Bridges the service callback into Rx so each flag can be filtered and marshalled on its
        /// own; only OnSettingsChanged feeds it.
        /// </summary>
        private Subject<UISettingsDTO> _settingsChangedSubject = new Subject<UISettingsDTO>();


        [ObservableProperty]
        public partial bool FilterOnAccount { get; set; }

        [ObservableProperty]
        public partial bool FilterOnSymbol { get; set; }

        /// <summary>
        /// The setter is private, so bindings from outside the class set it through
        /// __SWBindingSet_FilterText.
        /// </summary>
        [ObservableProperty]
        public partial string FilterText { get; private set; }

        [ObservableProperty]
        public partial bool IsVisible { get; set; }
        public FilterDMAWidgetViewModel()
        {
            var settings = UISettingsService.GetUISettingsClone();
            FilterOnAccount = settings.FilterOnAccountOnDMA;
            FilterOnSymbol = settings.FilterOnSymbolOnDMA;
            UISettingsService.SubscribeToSettingsChanged(MITEVEX.Models.EngineModels.SWSubscribeType.OnLongRunningThread, OnSettingsChanged);

            _settingsChangedSubject.Select(x => x.FilterOnAccountOnDMA).DistinctUntilChanged().ObserveOn(ReactiveUI.RxApp.MainThreadScheduler).BindTo(this, x => x.FilterOnAccount).DisposeWith(_disposables);
            _settingsChangedSubject.Select(x => x.FilterOnSymbolOnDMA).DistinctUntilChanged().ObserveOn(ReactiveUI.RxApp.MainThreadScheduler).BindTo(this, x => x.FilterOnSymbol).DisposeWith(_disposables);

            // The equality check stops a loop: when a settings change sets the property, the fresh
            // clone already holds that value, so UpdateTo is not called again. The first value,
            // emitted on subscribe, also matches the settings read above.
            this.WhenAnyValue(x => x.FilterOnAccount).Do
                (x =>
                {
                    var newSetting = UISettingsService.GetUISettingsClone();
                    if (newSetting.FilterOnAccountOnDMA != x)
                    {
                        newSetting.FilterOnAccountOnDMA = x;
                        UISettingsService.UpdateTo(newSetting);
                    }

                }).Subscribe().DisposeWith(_disposables);

            this.WhenAnyValue(x => x.FilterOnSymbol).Do
                (x =>
                {
                    var newSetting = UISettingsService.GetUISettingsClone();
                    if (newSetting.FilterOnSymbolOnDMA != x)
                    {
                        newSetting.FilterOnSymbolOnDMA = x;
                        UISettingsService.UpdateTo(newSetting);
                    }

                }).Subscribe().DisposeWith(_disposables);


            this.WhenAnyValue(x => x.FilterOnAccount, x => x.FilterOnSymbol).Select(x =>
            {
                // Example: account true and symbol false gives "(Account)"; both false gives an
                // empty label.
                if (x.Property1 && x.Property2) return "(Account, Symbol)";
                else if (x.Property1) return "(Account)";
                else if (x.Property2) return "(Symbol)";
                else return "";
            }).BindTo(this, x => x.FilterText).DisposeWith(_disposables);





        }

        private Task OnSettingsChanged(UISettingsDTO dTO)
        {
            _settingsChangedSubject.OnNext(dTO);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _disposables.Dispose();
            // Passes the same handler with Unsubscribe so the service stops calling into this
            // disposed instance.
            UISettingsService.SubscribeToSettingsChanged(MITEVEX.Models.EngineModels.SWSubscribeType.Unsubscribe, OnSettingsChanged);
        }

        internal static void __SWBindingSet_FilterText(FilterDMAWidgetViewModel host, string value)
        {
            host.FilterText = value;
        }
    }
}
