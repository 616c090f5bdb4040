/*
 * Lists recent REST request feedback from every loaded exchange in a grid. InitializeAsync
 * subscribes to each exchange that is already loaded and to load-progress events, which add or
 * drop exchanges as they load or unload. Each feedback item goes into a cache keyed by its Id that
 * feeds the grid. A queue records arrival order so that the oldest entries can be trimmed once
 * there are more than 300. StopAsync disposes the grid and removes the subscriptions it made.
 */
using DynamicData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.RestRequestDetails;
using MITEVEX.Core.ViewModels.ViewModels;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;


namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests
{
    [DataContract]
    public class RestRequestsViewModel : ViewModelBase , IDockableContent
    {
        private readonly SourceCache<RestRequestFeedbackDTO, long> _sourceCache = new SourceCache<RestRequestFeedbackDTO, long>(status => status.Id);
        /// <summary>
        /// Holds feedback in arrival order so the oldest entries can be found for trimming, since
        /// the cache is keyed by Id and keeps no order.
        /// </summary>
        private readonly ConcurrentQueue<RestRequestFeedbackDTO> _history = new ConcurrentQueue<RestRequestFeedbackDTO>();
        /// <summary>
        /// Exchanges currently subscribed to, keyed by unique id; StopAsync unsubscribes exactly
        /// these.
        /// </summary>
        private ConcurrentDictionary<string, ISWExchange> _accounts = new ConcurrentDictionary<string, ISWExchange>();

        public RestRequestsViewModel()
        {
            DataGrid = SWRestRequestFeedbackGridMetaData.CreateDataGrid();
        }
        public async Task InitializeAsync()
        {
            foreach (var swExchange in Subway.GetLoadedSWExchanges())
            {
                // Recording the exchange here lets OnAccountLoadProgressChanged skip it later
                // instead of subscribing twice.
                _accounts.TryAdd(swExchange.SWExchangeInfo.KeyDTO.UniqueId, swExchange);
                await swExchange.SubscribeToRestRequestFeedback(SWSubscribeType.Subscribe, OnRestRequestFeedback);
            }
            Subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Subscribe, OnAccountLoadProgressChanged);
            // Newest requests appear first. The header, toolbox, column grouping and settings
            // icons are hidden, and only the exchange, endpoint and start time columns are shown.
            // Connect binds the grid to the cache.
            DataGrid.WithSort((SWRestRequestFeedbackGridMetaData.Columns.StartTime, ListSortDirection.Descending))
                    .Configure(x =>
                    {
                        x.ShowHeader = false;
                        x.ShowToolbox = false;
                        x.UserCanGroupColumns = false;
                        x.IsHeaderSmall = true;
                        x.IsRowSmall = true;
                    })
                    .ConfigureAllColumns(y => y.ColumnSettings.ShowSettingsIcon = false)
                    .WithColumns(SWRestRequestFeedbackGridMetaData.Columns.All,
                        [
                            SWRestRequestFeedbackGridMetaData.Columns.Exchange,
                            SWRestRequestFeedbackGridMetaData.Columns.EndPoint,
                            SWRestRequestFeedbackGridMetaData.Columns.StartTime
                        ])
                    .Connect(_sourceCache);
        }

        public Task StartAsync()
        {
            DataGrid.ResumeUpdates();
            return Task.CompletedTask;
        }
        public async Task StopAsync()
        {
            DataGrid.Dispose();
            if (DataGrid.HeaderContent is IDisposable disposable)
                disposable.Dispose();

            Subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.UnSubscribe, OnAccountLoadProgressChanged);
            foreach (var swExchange in _accounts.Values)
            {
                await swExchange.SubscribeToRestRequestFeedback(SWSubscribeType.UnSubscribe, OnRestRequestFeedback);
            }
        }

        private async Task OnAccountLoadProgressChanged(SWExchangeLoadProgressDTO dto)
        {
            // A loading event for an unknown exchange subscribes it, and an unloading event for a
            // known one removes and unsubscribes it. Events with no exchange, or that repeat the
            // state already recorded, do nothing.
            if (dto.IsLoading && dto.ChangedExchange != null && !_accounts.ContainsKey(dto.ChangedExchange.SWExchangeInfo.KeyDTO.UniqueId))
            {
                _accounts.TryAdd(dto.ChangedExchange.SWExchangeInfo.KeyDTO.UniqueId, dto.ChangedExchange);
                await dto.ChangedExchange.SubscribeToRestRequestFeedback(SWSubscribeType.Subscribe, OnRestRequestFeedback);
            }
            else if (!dto.IsLoading && dto.ChangedExchange != null && _accounts.ContainsKey(dto.ChangedExchange.SWExchangeInfo.KeyDTO.UniqueId))
            {
                _accounts.TryRemove(dto.ChangedExchange.SWExchangeInfo.KeyDTO.UniqueId, out var _);
                await dto.ChangedExchange.SubscribeToRestRequestFeedback(SWSubscribeType.UnSubscribe, OnRestRequestFeedback);
            }
        }
        private Task OnRestRequestFeedback(RestRequestFeedbackDTO dto)
        {
            _history.Enqueue(dto);
            // Adding and trimming run in one edit, so the grid gets a single change set for each
            // item.
            _sourceCache.Edit(edit =>
            {
                edit.AddOrUpdate(dto);

                var toRemove = new List<long>();

                // Trims the queue to 300: when the 301st item arrives the count is 301, so the
                // oldest item is dequeued and its Id removed, and the loop stops at 300.
                while (_history.Count > 300 && _history.TryDequeue(out var item))
                {
                    toRemove.Add(item.Id);
                }

                edit.Remove(toRemove);
            });
            return Task.CompletedTask;
        }
        public VirtualGrid.Avalonia.ViewModels.DataGridViewModel<RestRequestFeedbackDTO, long, RestRequestFeedbackDTOViewModel> DataGrid { get; }
   }
}
