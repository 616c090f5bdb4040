/*
 * Shows the REST activity of one exchange connection in three compact read-only grids (request
 * feedback, rate limits, requestor health), with the current loading status, requestor-health
 * totals and a throttled list of JSON errors. The constructor builds one DTO source per grid from
 * the same exchange. It then starts four reactive pipelines, all of which marshal their results
 * onto the UI thread. Load-progress events arrive through a global subscription, are filtered to
 * this exchange, and pass through a subject that is sampled before LoadingStatus is updated.
 * Dispose must be called to release the sources, pipelines and global subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.RestRequestDetails
{
    public partial class RestRequestDetailsViewModel : ViewModelBase, IDisposable
    {
        private readonly ISWExchange _swExchange;
        private readonly IJsonErrors _jsonErrors;
        private readonly RestRequestFeedbackDTOSource _restRequestFeedbackDTOSource;
        private readonly RateLimitDTOSource _rateLimitDTOSource;
        private readonly RequestorHealthDTOSource _requestorHealthDTOSource;
        private IDisposable? _disposable;
        private IDisposable? _requestorHealthTotalsDisposable;
        private IDisposable? _loadProgressDisposable;
        /// <summary>
        /// Buffers load-progress events from the global callback so they can be sampled and moved
        /// to the UI thread before LoadingStatus changes.
        /// </summary>
        private readonly Subject<SWExchangeLoadProgressDTO> _loadProgressSubject = new();

        public RestRequestFeedbackGridViewModel RestRequests { get; }
        public RateLimitGridViewModel RateLimits { get; }
        public RequestorHealthGridViewModel RequestorHealth { get; }
        /// <summary>
        /// UI-bound copy of _errorCache, filled by the Bind pipeline at the end of the constructor.
        /// </summary>
        public ObservableCollectionExtended<JsonErrorViewModel> Errors { get; } = new();
        [ObservableProperty]
        public partial SWExchangeLoadingStatus LoadingStatus { get; private set; }
        public ExchangeName Exchange { get; private set; }
        public ExchangeSite Site { get; private set; }
        public string AccountName { get; private set; }
        [ObservableProperty]
        public partial int Load { get; private set; }

        [ObservableProperty]
        public partial int RequestsPerMinute { get; private set; }
        /// <summary>
        /// Keyed by JsonError.Id, so an error fetched again on a later poll updates its entry
        /// instead of adding a duplicate.
        /// </summary>
        private readonly SourceCache<JsonError, Guid> _errorCache = new(x => x.Id);

        public RestRequestDetailsViewModel(ISWExchange swExchange, IJsonErrors jsonErrors)
        {
            _swExchange = swExchange;
            _jsonErrors = jsonErrors;
            // Identity fields are copied once from the key, so they never change during this view
            // model's lifetime.
            Exchange = swExchange.SWExchangeInfo.KeyDTO.ExchangeName;
            Site = swExchange.SWExchangeInfo.KeyDTO.Site;
            AccountName = swExchange.SWExchangeInfo.KeyDTO.AccountName;
            LoadingStatus = swExchange.SWExchangeInfo.LoadingStatus;

            _restRequestFeedbackDTOSource = new RestRequestFeedbackDTOSource(swExchange);
            RestRequests = new RestRequestFeedbackGridViewModel(_restRequestFeedbackDTOSource);
            RestRequests
                .DataGrid
                .Configure(x =>
                {
                    // The three grids get identical settings that hide the header, toolbox,
                    // grouping, rearranging and column menus, making each a fixed, small-row
                    // display.
                    x.ShowHeader = false;
                    x.ShowToolbox = false;
                    x.UserCanGroupColumns = false;
                    x.UserCanArrangeColumns = false;
                    x.ColumnHeaderContextMenusEnabled = false;
                    x.IsHeaderSmall = true;
                    x.IsRowSmall = true;
                })
                .ConfigureAllColumns(x =>
                {
                    x.ColumnSettings.ShowSettingsIcon = false;
                })
                .WithColumns(SWRestRequestFeedbackGridMetaData.Columns.All, SWRestRequestFeedbackGridMetaData.Columns.Visible);

            _rateLimitDTOSource = new RateLimitDTOSource(swExchange);
            RateLimits = new RateLimitGridViewModel(_rateLimitDTOSource);
            RateLimits
                .DataGrid
                .Configure(x =>
                {
                    x.ShowHeader = false;
                    x.ShowToolbox = false;
                    x.UserCanGroupColumns = false;
                    x.UserCanArrangeColumns = false;
                    x.ColumnHeaderContextMenusEnabled = false;
                    x.IsHeaderSmall = true;
                    x.IsRowSmall = true;
                })
                .ConfigureAllColumns(x =>
                {
                    x.ColumnSettings.ShowSettingsIcon = false;
                })
                .WithColumns(SWRateLimitGridMetaData.Columns.All, SWRateLimitGridMetaData.Columns.Visible);

            _requestorHealthDTOSource = new RequestorHealthDTOSource(swExchange);
            RequestorHealth = new RequestorHealthGridViewModel(_requestorHealthDTOSource);
            RequestorHealth
                .DataGrid
                .Configure(x =>
                {
                    x.ShowHeader = false;
                    x.ShowToolbox = false;
                    x.UserCanGroupColumns = false;
                    x.UserCanArrangeColumns = false;
                    x.ColumnHeaderContextMenusEnabled = false;
                    x.IsHeaderSmall = true;
                    x.IsRowSmall = true;
                })
                .ConfigureAllColumns(x =>
                {
                    x.ColumnSettings.ShowSettingsIcon = false;
                })
                .WithColumns(SWRequestorHealthMetaData.Columns.All, SWRequestorHealthMetaData.Columns.Visible);

            // The same method reference is passed with Unsubscribe in Dispose, so the registration
            // can be matched and removed there.
            DesktopServices.Subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Subscribe, OnExchangeLoadProgress);

            // Sample emits at most one event per 250 ms, the latest one in each window, so bursts
            // of progress updates cause at most four UI updates per second.
            _loadProgressDisposable = _loadProgressSubject
                .Sample(TimeSpan.FromMilliseconds(250))
                .Where(x => x.ChangedExchange != null)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    LoadingStatus = x.ChangedExchange.SWExchangeInfo.LoadingStatus;
                })
                .Subscribe();

            // Recomputes both totals over all requestor items on every cache change; for example,
            // items with Load 3 and 5 and RequestsPerMinute 10 and 20 give Load 8 and
            // RequestsPerMinute 30. Sampling then limits the property updates to one per 250 ms.
            _requestorHealthTotalsDisposable = _requestorHealthDTOSource
                .Cache
                .Connect()
                .QueryWhenChanged(x =>
                    (Load: x.Items.Sum(y => y.Load),
                        RequestsPerMinute: x.Items.Sum(y => y.RequestsPerMinute)))
                .Sample(TimeSpan.FromMilliseconds(250))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    Load = x.Load;
                    RequestsPerMinute = x.RequestsPerMinute;
                })
                .Subscribe();

            // Polls the error store once per second and fetches the full list for this exchange
            // each time.
            _disposable = Observable
                .Interval(TimeSpan.FromSeconds(1))
                .Select(_ => GetJsonErrors())
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    // Only adds or updates entries, so an error absent from a later poll stays in
                    // the cache.
                    _errorCache.AddOrUpdate(x);
                })
                .Subscribe();

            // The empty update action keeps the existing JsonErrorViewModel when an error with the
            // same Id is updated. Bind with threshold 25 resets Errors instead of applying changes
            // one by one when a batch holds more than 25 changes. DisposeMany disposes view models
            // removed from the cache.
            _errorCache
                .Connect()
                .TransformWithInlineUpdate(json => new JsonErrorViewModel(json), (vm, json) => { })
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(Errors, 25)
                .DisposeMany()
                .Subscribe();
        }

        /// <summary>
        /// Receives progress for every exchange; events for other exchanges are dropped here before
        /// they reach the subject.
        /// </summary>
        private Task OnExchangeLoadProgress(SWExchangeLoadProgressDTO dTO)
        {
            if (dTO.ChangedExchange != _swExchange)
            {
                return Task.CompletedTask;
            }
            _loadProgressSubject.OnNext(dTO);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Looks up errors by the exchange key's UniqueId; the result feeds the once-per-second
        /// poll.
        /// </summary>
        private List<JsonError> GetJsonErrors()
        {
            return _jsonErrors.GetJsonErrors(_swExchange.SWExchangeInfo.KeyDTO.UniqueId);
        }

        /// <summary>
        /// Generates the bound command for this method; the view passes the selected error row,
        /// which may be null.
        /// </summary>
        [RelayCommand]
        private async Task ShowJsonErrorDetail(JsonErrorViewModel? jsonErrorViewModel)
        {
            try
            {
                if (jsonErrorViewModel == null)
                {
                    return;
                }
                // Builds a message with endpoint, raw JSON and exception text, separated by blank
                // lines.
                string msg = "";
                msg += $"Endpoint: {jsonErrorViewModel.Endpoint}" + Environment.NewLine + Environment.NewLine;
                msg += $"Json: {jsonErrorViewModel.Json}" + Environment.NewLine + Environment.NewLine;
                msg += $"Exception: {jsonErrorViewModel.Exception}";

                await DesktopServices
                    .WindowDialogService
                    .ShowDialog("Json Error Detail", msg, "OK");

            }
            catch (Exception ex)
            {
                // Any failure while building or showing the dialog is logged instead of rethrown,
                // so the command itself does not throw.
                await GlobalServices.Logger.Error_UI(ex, nameof(ShowJsonErrorDetail));
            }
        }

        /// <summary>
        /// Stops the polling, totals and load-progress pipelines first, then disposes the three
        /// grid sources.
        /// </summary>
        public void Dispose()
        {
            _disposable?.Dispose();
            _requestorHealthTotalsDisposable?.Dispose();
            _loadProgressDisposable?.Dispose();
            _restRequestFeedbackDTOSource.Dispose();
            _rateLimitDTOSource.Dispose();
            _requestorHealthDTOSource.Dispose();
            // Removes the global load-progress callback before the subject it feeds is disposed on
            // the next line.
            DesktopServices.Subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Unsubscribe, OnExchangeLoadProgress);
            _loadProgressSubject.Dispose();
        }
    }
}
