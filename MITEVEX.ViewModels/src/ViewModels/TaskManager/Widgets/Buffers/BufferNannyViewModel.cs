/*
 * Mirrors the buffer statuses pushed by the injected buffer nanny into a data grid. The
 * constructor builds the grid. InitializeAsync connects the grid to a source cache keyed by status
 * Id and registers OnDataUpdated as a task-manager widget subscriber. After that, each snapshot
 * makes the cache hold exactly that snapshot's statuses. StartAsync resumes grid updates, and
 * StopAsync disposes the grid together with its header content when that content is disposable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using DynamicData;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers
{
    [DataContract]
    public class BufferNannyViewModel : ViewModelBase, IDockableContent
    {
        private readonly INanny<BufferSnapshots, NannyStatus> _bufferNanny;
        public VirtualGrid.Avalonia.ViewModels.DataGridViewModel<BufferStatus, Guid, BufferStatusViewModel> DataGrid { get; }
        /// <summary>
        /// Keyed by BufferStatus.Id, so a status whose Id is already cached replaces the old entry
        /// instead of adding a second row.
        /// </summary>
        private readonly DynamicData.SourceCache<BufferStatus, Guid> _sourceCache =
            new SourceCache<BufferStatus, Guid>(status => status.Id);

        public BufferNannyViewModel(INanny<BufferSnapshots, NannyStatus> bufferNanny)
        {
            _bufferNanny = bufferNanny;
            DataGrid = BufferStatusGridMetaData.CreateDataGrid();
        }

        /// <summary>
        /// Treats each snapshot as the full set: with A, B and C cached and a snapshot of B, C and
        /// D, currentIds ends as {A}, so B and C are updated, D is added and A is removed.
        /// </summary>
        private Task OnDataUpdated(BufferSnapshots snapshots)
        {
            var currentIds = _sourceCache.Items.Select(s => s.Id).ToHashSet();

            // Remove the processed ones from the set
            currentIds.ExceptWith(snapshots.BufferStatuses.Select(s => s.Id));

            // Both changes go into one Edit, so the grid receives them as a single change set
            // rather than as a separate add and remove.
            _sourceCache.Edit(edit =>
            {
                edit.AddOrUpdate(snapshots.BufferStatuses);
                edit.Remove(currentIds);
            });
            return Task.CompletedTask;
        }

        public Task InitializeAsync()
        {
            DataGridExtensions.Connect(DataGrid, _sourceCache);
            _bufferNanny.SubscribeToDataUpdated(SWSubscribeType.TaskManagerWidget, OnDataUpdated);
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
            _bufferNanny.SubscribeToDataUpdated(SWSubscribeType.PublicSocket, OnDataUpdated);
            return Task.CompletedTask;
        }
    }
}
