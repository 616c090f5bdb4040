/*
 * Mirrors the latest stability info per exchange, pushed by the injected stability nanny, into a
 * grid of BobInfoDTO rows. InitializeAsync connects the grid to a source cache keyed by DTO Id and
 * registers OnDataUpdated as a task-manager widget subscriber. StartAsync resumes grid updates.
 * StopAsync disposes the grid and its header content when that content is disposable, then
 * registers the same handler with the UnSubscribe type.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using DynamicData;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability
{
    [DataContract]
    public class ExchangeStabilityNannyViewModel : VirtualGrid.Common.ViewModelBase, IDockableContent
    {
        private readonly INanny<StabilitySnapshots, NannyStatus> _stabilityNanny;
        public VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Public.BobInfoDTO, int, BobInfoDTOViewModel> DataGrid { get; }
        /// <summary>
        /// Keyed by BobInfoDTO.Id, so two entries with the same Id cannot both be held; the later
        /// one replaces the earlier.
        /// </summary>
        private readonly DynamicData.SourceCache<MITEVEX.Models.DTO.Public.BobInfoDTO, int> _sourceCache =
            new SourceCache<MITEVEX.Models.DTO.Public.BobInfoDTO, int>(dto => dto.Id);

        public ExchangeStabilityNannyViewModel(INanny<StabilitySnapshots, NannyStatus> stabilityNanny)
        {
            _stabilityNanny = stabilityNanny;
            DataGrid = BobInfoDTOGridMetaData.CreateDataGrid();
        }

        public Task InitializeAsync()
        {
            DataGridExtensions.Connect(DataGrid, _sourceCache);
            _stabilityNanny.SubscribeToDataUpdated(MITEVEX.Models.EngineModels.SWSubscribeType.TaskManagerWidget, OnDataUpdated);
            return Task.CompletedTask;
        }

        public Task StartAsync()
        {
            DataGrid.ResumeUpdates();
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            DataGrid.Dispose();
            (DataGrid.HeaderContent as IDisposable)?.Dispose();
            _stabilityNanny.SubscribeToDataUpdated(MITEVEX.Models.EngineModels.SWSubscribeType.UnSubscribe, OnDataUpdated);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes the non-null values of LatestInfoPerExchange as the full current set: with Ids 1
        /// and 2 cached and values with Ids 2 and 3 plus a null, currentIds ends as {1}, so 2 is
        /// updated, 3 is added and 1 is removed.
        /// </summary>
        private async Task OnDataUpdated(StabilitySnapshots snapshots)
        {
            // Track the IDs we currently have in the source cache
            var currentIds = _sourceCache.Items.Select(s => s.Id).ToHashSet();

            // ✅ Filter out null entries to prevent crashes
            var newItems = snapshots.LatestInfoPerExchange
                                    .Select(x => x.Value)
                                    .Where(x => x != null) ?? [];

            // Keep only the IDs that are no longer present
            currentIds.ExceptWith(newItems.Select(s => s.Id));

            // Update cache
            _sourceCache.Edit(edit =>
            {
                // newItems is a deferred LINQ query, so it is evaluated again here after
                // ExceptWith has already enumerated it once.
                edit.AddOrUpdate(newItems);
                edit.Remove(currentIds);
            });

            await Task.CompletedTask;
        }

    }
}
