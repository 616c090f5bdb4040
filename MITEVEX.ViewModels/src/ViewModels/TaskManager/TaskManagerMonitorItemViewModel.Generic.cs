/*
 * Wraps one nanny as a monitor item: it reads the nanny's name, mute state and status once at
 * construction, then subscribes to status changes. Each unmuted change pushes its level into a
 * subject, which is sampled every 100 ms and marshalled to the UI thread to set Status. Dispose
 * removes the handler from the nanny and ends the sampling binding, so it must run before the item
 * is dropped or the nanny keeps calling it.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.TaskManager
{
    using ReactiveUI;

    public class TaskManagerMonitorItemViewModel<TSnapshot, TStatus> : TaskManagerMonitorItemViewModel where TStatus : NannyStatus
    {

        readonly Subject<DateTime?> _muteSubject = new Subject<DateTime?>();
        readonly Subject<NannyStatusLevel> _statusSubject = new Subject<NannyStatusLevel>();
        readonly INanny<TSnapshot, TStatus> _nanny;
        readonly CompositeDisposable _disposable = new CompositeDisposable();

        public TaskManagerMonitorItemViewModel(INanny<TSnapshot, TStatus> nanny)
        {
            Name = nanny.Name;
            // The item is its own header, so a menu showing it renders the item itself.
            Header = this;
            _nanny = nanny;            
            // A muted nanny reports Muted here regardless of its real status level.
            Status = nanny.IsMuted() ? NannyStatusLevel.Muted : nanny.Status.StatusLevel;            
            IsMuted = nanny.IsMuted();


            // Sample forwards only the latest level in each 100 ms window, so a burst of changes
            // becomes one Status update on the main thread.
            _statusSubject.Sample(TimeSpan.FromMilliseconds(100)).ObserveOn(ReactiveUI.RxApp.MainThreadScheduler).BindTo(this, x => x.Status).DisposeWith(_disposable);
            nanny.SubscribeToStatusChanged(SWSubscribeType.Positional, OnStatusChanged);
            
        }



        Task OnStatusChanged(StatusChangedDTO<TStatus> dTO)
        {
            // While muted, changes are dropped and Status keeps its last value.
            if (_nanny.IsMuted())
                return Task.CompletedTask;
            _statusSubject.OnNext(dTO.NewStatus.StatusLevel);
            return Task.CompletedTask;
        }

        public override void Dispose()
        {                       
            // The same handler is passed with Unsubscribe so the nanny can remove this item's
            // registration.
            _nanny.SubscribeToStatusChanged(SWSubscribeType.Unsubscribe, OnStatusChanged);
            _disposable.Dispose();
        }
    }
}
