/*
 * Shows one socket's subscriptions in a grid that stays in step with that socket. A private source
 * registers a change handler on the socket and fills a DynamicData cache keyed by SubscriptionId.
 * The constructor connects the grid to that cache. Disposing the view model disposes the grid
 * first, then the source, which calls the socket's registration method again with Unsubscribe and
 * the same handler.
 */
using DynamicData;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid;
using MITEVEX.Models.DTO.Socket;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using System.Runtime.Serialization;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

namespace MITEVEX.ViewModels.ViewModels.SocketSummary;

public class BosSocketSubsciptionGridViewModel : MITEVEX.ViewModels.ViewModels.DataGrid.GridViewModelBase, IDisposable
{
    private readonly BosSocketSubscriptionDTOSource _bosSocketSubscriptionDTOSource;

    public VirtualGrid.Avalonia.ViewModels.DataGridViewModel<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel> DataGrid { get; }

    protected override VirtualGrid.Avalonia.ViewModels.DataGridViewModel DataGridBase => DataGrid;

    [DataMember(IsRequired = true)]
    public Guid TableConfigId { get; set; } = Guid.NewGuid();

    public BosSocketSubsciptionGridViewModel(IBosSocket bosSocket)
    {
        _bosSocketSubscriptionDTOSource = new BosSocketSubscriptionDTOSource(bosSocket);

        // Connect binds the rows to the source cache, which already holds the socket's current
        // subscriptions because the source constructor filled it.
        DataGrid = BosSocketSubscriptionGridMetaData.CreateDataGrid()
            .WithColumnChooser()
            .Connect(_bosSocketSubscriptionDTOSource.Cache);

        DataGrid.ResumeUpdates();
    }

    public void Dispose()
    {
        DataGrid.Dispose();
        _bosSocketSubscriptionDTOSource.Dispose();
    }

    private class BosSocketSubscriptionDTOSource : IDisposable
    {
        private readonly IBosSocket _bosSocket;
        public ISourceCache<BosSocketSubscriptionDTO, string> Cache => _sourceCache;
        private readonly SourceCache<BosSocketSubscriptionDTO, string> _sourceCache = new SourceCache<BosSocketSubscriptionDTO, string>(model => model.SubscriptionId);

        public BosSocketSubscriptionDTOSource(IBosSocket bosSocket)
        {
            _bosSocket = bosSocket;
            // The handler is registered before the first fill, so a change raised between these
            // two steps still reaches the cache.
            bosSocket.SubscribeToSocketSubscriptionsChanged(SWSubscribeType.All, OnSocketSubscriptionsChanged);

            OnSocketSubscriptionsChanged(bosSocket.GetBosSocketSubscriptions());
        }

        private Task OnSocketSubscriptionsChanged(List<BosSocketSubscriptionDTO> subscriptions)
        {
            // Keeps the cache in step with the socket's current list. It snapshots the cached
            // keys, adds or updates each current subscription and strikes its key from the
            // snapshot, then removes the keys that are left. Example: the cache holds A and B and
            // the socket returns B and C, so B is updated, C is added and A is removed.
            var keys = _sourceCache.Keys.ToList();

            foreach (BosSocketSubscriptionDTO bosSocketSubscriptionDTO in _bosSocket.GetBosSocketSubscriptions())
            {
                _sourceCache.AddOrUpdate(bosSocketSubscriptionDTO);
                keys.Remove(_sourceCache.KeySelector(bosSocketSubscriptionDTO));
            }

            _sourceCache.RemoveKeys(keys);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _bosSocket.SubscribeToSocketSubscriptionsChanged(SWSubscribeType.Unsubscribe, OnSocketSubscriptionsChanged);
        }
    }
}
