/*
 * Builds the status-bar monitor from six nannies: each is wrapped in a monitor item, added to a
 * source list and to a menu. A reactive pipeline picks the item with the highest Status as
 * WorstItem. OverallText and OverallStatus are derived from WorstItem on the UI thread. The menu
 * ends with a separator and an entry that opens the task manager dashboard. Dispose disposes every
 * item, then the pipeline subscriptions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.TaskManager
{
    using ReactiveUI;

    public partial class TaskManagerMonitorViewModel : MITEVEX.Core.ViewModels.ViewModels.ViewModelBase, IDisposable
    {

        readonly ShellViewModel _shell;
        /// <summary>
        /// Feeds the worst-item pipeline; it is filled only in the constructor.
        /// </summary>
        readonly SourceList<TaskManagerMonitorItemViewModel> _nannies = new SourceList<TaskManagerMonitorItemViewModel>();

        public ObservableCollectionExtended<MenuItemViewModel> NannyMenuItems { get; }
           = new ObservableCollectionExtended<MenuItemViewModel>();

        /// <summary>
        /// These defaults show until the pipeline first sets WorstItem.
        /// </summary>
        [ObservableProperty] public partial string OverallText { get; private set; } = "Online";
        [ObservableProperty] public partial NannyStatusLevel OverallStatus { get; private set; } = NannyStatusLevel.Muted;
        [ObservableProperty] public partial TaskManagerMonitorItemViewModel WorstItem { get; private set; }
        public global::System.Windows.Input.ICommand OpenTaskManagerCommand { get; }
        public TaskManagerMonitorViewModel(
            ShellViewModel shell,
            ITabManager tabManager,
            INanny<BufferSnapshots, NannyStatus> buffersNanny,
            INanny<InternetHealthSnapshot, InternetStatus> internetHealthNanny,
            INanny<SystemPerformanceSnapshot, NannyStatus> systemNanny,
            INanny<TimeDataSnapshot, NannyStatus> timeSyncNanny,
            INanny<RateLimitSnapshot, RateLimitStatus> rateLimitNanny,
            INanny<StabilitySnapshots, NannyStatus> stabilityNanny            
            )
        {
            _shell = shell;

            // Opens or selects the dashboard tab inside the current document when there is one,
            // otherwise with the tab manager's default placement; any exception is logged rather
            // than thrown to the caller.
            OpenTaskManagerCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
              
                try
                {
                    if (_shell.Document is not null)
                    {
                        tabManager.SelectOrCreateTab<TaskManagerDashboardViewModel>(_shell.Document);                        
                    }
                    else
                    {
                        tabManager.SelectOrCreateTab<TaskManagerDashboardViewModel>();
                    }
                }
                catch (Exception ex)
                {
                    GlobalServices.Logger.Error_UI(ex);
                }
            });

            var item1 = new TaskManagerMonitorItemViewModel<BufferSnapshots, NannyStatus>(buffersNanny);
            var item2 = new TaskManagerMonitorItemViewModel<InternetHealthSnapshot, InternetStatus>(internetHealthNanny);
            var item3 = new TaskManagerMonitorItemViewModel<SystemPerformanceSnapshot, NannyStatus>(systemNanny);
            var item4 = new TaskManagerMonitorItemViewModel<TimeDataSnapshot, NannyStatus>(timeSyncNanny);
            var item5 = new TaskManagerMonitorItemViewModel<RateLimitSnapshot, RateLimitStatus>(rateLimitNanny);
            var item6 = new TaskManagerMonitorItemViewModel<StabilitySnapshots, NannyStatus>(stabilityNanny);

            _nannies.Add(item1);
            _nannies.Add(item2);
            _nannies.Add(item3);
            _nannies.Add(item4);
            _nannies.Add(item5);
            _nannies.Add(item6);            

            // AutoRefresh re-emits the whole list when any item's Status changes, and MaxBy picks
            // the item with the largest Status enum value. When several items tie, MaxBy returns
            // the first of them in list order, which is item1 through item6 here.
            _nannies.Connect()
                .AutoRefresh(x => x.Status)
                .ToCollection()
                .Select(items => items.MaxBy(x => x.Status))
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .BindTo(this, x => x.WorstItem)
                .DisposeWith(_disposables);
            
            // Shows "Online" when the worst item is Muted, otherwise the worst item's name.
            this.WhenAnyValue(x => x.WorstItem)
                .WhereNotNull()
                .Select(x => x.Status == NannyStatusLevel.Muted ? "Online" : x.Name)
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .BindTo(this, x => x.OverallText)
                .DisposeWith(_disposables);

            // The property chain follows both a new WorstItem and Status changes on the current
            // one.
            this.WhenAnyValue(x => x.WorstItem.Status)
                .WhereNotNull()
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .BindTo(this, x => x.OverallStatus)
                .DisposeWith(_disposables);

            // The same item instances go into the menu and into the source list, so the menu
            // entries reflect live status.
            NannyMenuItems.Add(item1);
            NannyMenuItems.Add(item2);
            NannyMenuItems.Add(item3);
            NannyMenuItems.Add(item4);            
            NannyMenuItems.Add(item5);
            NannyMenuItems.Add(item6);
            NannyMenuItems.Add(MenuItemViewModel.Separator);
            NannyMenuItems.Add(new MenuItemViewModel() { Header = "Open Task Manager", IconResourceName = "iconTaskManager", Command = OpenTaskManagerCommand });
        }



        /// <summary>
        /// As a field initializer, this is created before the constructor body runs, so the
        /// DisposeWith calls above can use it even though it is declared later.
        /// </summary>
        readonly CompositeDisposable _disposables = new CompositeDisposable();

        public void Dispose()
        {
            // Disposing each item unsubscribes it from its nanny and stops its status sampling.
            foreach (var item in _nannies.Items)
                item.Dispose();
            _disposables.Dispose();
        }
    }
}
