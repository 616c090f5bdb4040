/*
 * Mirrors a time-sync nanny's data and status for a dockable widget. Callbacks registered in
 * InitializeAsync push each snapshot and status into two subjects, and the pipelines built in the
 * constructor move them to the main thread. There the "IxnorenOracle" entry becomes OracleTime,
 * and every other source except local PC time goes into a keyed cache bound to Constituents. A 50
 * ms timer updates CurrentTime and projects the oracle time forward from its last server reading,
 * recomputing the delta and InSync. StopAsync re-registers the callbacks as WhileStopped and ends
 * the timer.
 */
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using static System.Environment;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync
{
    using ReactiveUI;
    [DataContract]
    public partial class TimeSyncNannyViewModel : ViewModelBase, IDockableContent
    {
        #region Fields

        private readonly INanny<TimeDataSnapshot, NannyStatus> _timeSyncNanny;
        private readonly ISystemService _systemService;
        private readonly Subject<TimeDataSnapshot> _timeDataSubject = new();
        private readonly Subject<NannyStatus> _timeStatusSubject = new();
        /// <summary>
        /// Keyed by Source, so a source seen again in a later snapshot replaces its item instead of
        /// duplicating it. Sources absent from later snapshots stay, since only AddOrUpdate is ever
        /// called.
        /// </summary>
        private readonly SourceCache<TimeDataDTO, string> _sourceCache = new(dto => dto.Source);
        private readonly IDisposable _clockSubscription;

        [ObservableProperty]
        public partial bool InSync { get; private set; }

        [ObservableProperty]
        public partial bool IsConstituentsExpanded { get; set; }

        [ObservableProperty]
        public partial DateTime CurrentTime { get; private set; }

        [ObservableProperty]
        public partial TimeSyncNannyViewModelItem? OracleTime { get; private set; }



        /// <summary>
        /// Anchor pair: the oracle's server time and the stopwatch reading when it arrived. It
        /// stays null until the first oracle entry with a ServerTimeUTC, so no projection happens
        /// before that.
        /// </summary>
        private DateTime? _oracleDisplayAnchorUtc;
        private TimeSpan _oracleDisplayAnchorElapsed;
        private readonly Stopwatch _oracleDisplayStopwatch = Stopwatch.StartNew();
        #endregion

        #region Outputs
        public ObservableCollectionExtended<TimeSyncNannyViewModelItem> Constituents { get; } = new();
        #endregion

        #region Constructor
        public TimeSyncNannyViewModel(INanny<TimeDataSnapshot, NannyStatus> timeSyncNanny,
            ISystemService systemService)
        {
            _timeSyncNanny = timeSyncNanny;
            _systemService = systemService;

            // InSync has three writers: this stream, every clock tick while an oracle exists, and
            // the constructor's initial read. Whichever writes last wins.
            _timeStatusSubject
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(x => x.StatusLevel == NannyStatusLevel.InSync)
                .BindTo(this, x => x.InSync);

            _timeDataSubject
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(x =>
                {
                    TimeDataDTO? oracle = null;
                    var others = new List<TimeDataDTO>();
                    // If a snapshot holds more than one oracle entry, only the last one is kept.
                    foreach (var t in x.TimeDataObjects)
                    {
                        switch (t.Source)
                        {
                            case "IxnorenOracle":
                                oracle = t;
                                break;
                            case "Local PC time":
                                // Skip PC time - we trust the oracles over the PC clock
                                break;
                            default:
                                others.Add(t);
                                break;
                        }
                    }

                    if (oracle != null)
                    {
                        // A fresh item replaces OracleTime on every snapshot. If the oracle has no
                        // ServerTimeUTC, the previous anchor stays in use for projection.
                        OracleTime = new TimeSyncNannyViewModelItem(oracle);

                        if (oracle.ServerTimeUTC.HasValue)
                        {
                            _oracleDisplayAnchorUtc = oracle.ServerTimeUTC.Value;
                            _oracleDisplayAnchorElapsed = _oracleDisplayStopwatch.Elapsed;
                        }
                    }
                    // The remaining constituents are handed to the cache, which updates
                    // Constituents on the main thread.
                    return others;

                })
                .Do(x => { _sourceCache.AddOrUpdate(x); })
                .Subscribe();



            // Runs every 50 ms until StopAsync. CurrentTime updates even before any oracle data
            // exists.
            _clockSubscription = Observable.Interval(TimeSpan.FromMilliseconds(50))
                .Select(_ => DateTime.UtcNow)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x => { CurrentTime = x; })
                .Where(_ => OracleTime is not null)
                .Do(x =>
                {
                    // The projected time is null until an anchor exists. The OracleTime check
                    // guards against it being cleared between the Where filter and this step.
                    var display = GetOracleDisplayTimeUtc();
                    if (display is null || OracleTime is null)
                        return;

                    OracleTime.ServerTimeUTC = display.Value;
                    // Delta equals projected oracle time minus this tick's UTC, in milliseconds.
                    // For example, an anchor of 12:00:00.000 taken at stopwatch 5.0 s, a tick at
                    // stopwatch 5.2 s and UtcNow 12:00:00.150 give 12:00:00.200 − 12:00:00.150 =
                    // 50.
                    OracleTime.UpdateSystemDelta(Convert.ToInt64((display.Value - x).TotalMilliseconds));
                    // Status is read after the delta update, so InSync follows the latest
                    // projected comparison rather than the last nanny status event.
                    InSync = OracleTime.Status == NannyStatusLevel.InSync;
                })
                .Subscribe();



            _sourceCache
            .Connect()
                .Transform(model => new TimeSyncNannyViewModelItem(model))
                .Bind(Constituents)
                .Subscribe();

            // Seeds InSync from the nanny's current status, because the status subject emits
            // nothing until a change arrives.
            InSync = _timeSyncNanny.Status.StatusLevel == NannyStatusLevel.InSync;
        }

        private DateTime? GetOracleDisplayTimeUtc()
        {
            if (_oracleDisplayAnchorUtc is null)
                return null;

            // The Stopwatch is monotonic, so wall-clock adjustments to the PC cannot shift the
            // projected time. For example, an anchor of 10:00:00 plus 3.5 s elapsed projects to
            // 10:00:03.5.
            var elapsedSinceAnchor = _oracleDisplayStopwatch.Elapsed - _oracleDisplayAnchorElapsed;
            return _oracleDisplayAnchorUtc.Value + elapsedSinceAnchor;
        }

        #endregion

        #region Startable
        public Task InitializeAsync()
        {
            // The handlers only forward into the subjects, so all filtering and thread marshalling
            // stays in the constructor pipelines.
            _timeSyncNanny.SubscribeToDataUpdated(SWSubscribeType.WhileStarted, OnDataChanged);
            _timeSyncNanny.SubscribeToStatusChanged(SWSubscribeType.WhileStarted, OnStatusChanged);

            return Task.CompletedTask;
        }
        private Task OnStatusChanged(StatusChangedDTO<NannyStatus> dto)
        {
            _timeStatusSubject.OnNext(dto.NewStatus);

            return Task.CompletedTask;
        }
        private Task OnDataChanged(TimeDataSnapshot snapshot)
        {
            _timeDataSubject.OnNext(snapshot);

            return Task.CompletedTask;
        }

        public Task StartAsync()
        {
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            _timeSyncNanny.SubscribeToDataUpdated(SWSubscribeType.WhileStopped, OnDataChanged);
            _timeSyncNanny.SubscribeToStatusChanged(SWSubscribeType.WhileStopped, OnStatusChanged);
            // After disposal, CurrentTime and the projected oracle time stop updating.
            _clockSubscription.Dispose();

            return Task.CompletedTask;
        }

        #endregion   

        /// <summary>
        /// Shows the manual directions when the process cannot adjust the clock or when the sync
        /// attempt returns false. A successful sync ends silently, and exceptions are logged
        /// instead of rethrown.
        /// </summary>
        [RelayCommand]
        private async Task TrySyncPCTime()
        {
            try
            {
                //  can't because not admin privs
                if (!_systemService.CanAdjustPCTime)
                {
                    await ShowTimeSyncHelp();
                    return;
                }

                //  it can!
                if (await _systemService.TrySyncPCTime())
                {
                    return;
                }
                //  Failed to sync - try manual sync
                await ShowTimeSyncHelp();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }

        }

        [RelayCommand]
        private async Task ShowTimeSyncHelp()
        {
            try
            {
                // The service's directions are embedded between the fixed privilege explanation
                // and the navigation question.
                string resultText = await _systemService.GetDirectionsToSyncTime();
                var message = $"In order for Ixnoren to automatically sync time it must be run with admin privileges" +
                    $"{NewLine}{NewLine}{resultText}";


                message += $"{NewLine}{NewLine}Would you like to navigate there now?";
                var result = await DesktopServices.WindowDialogService.ShowDialog("Sync PC Time", message, "Yes", "No");

                // Only DialogResult.OK opens the date and time settings. Any other result closes
                // without action.
                if (result == DialogResult.OK)
                {
                   await _systemService.TryOpenTimeAndDateSettings();
                }
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }

        }


    }
}
