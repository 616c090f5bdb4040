/*
 * Shows a bot's orders in a grid by feeding a keyed cache of UI order rows into a DataGrid that is
 * sorted by date, newest first, with its header and toolbox hidden. The constructor builds and
 * connects the grid, loads the bot's current order snapshot, subscribes to order deltas, and calls
 * ResumeUpdates last. Dispose releases the grid and then cancels the delta subscription by passing
 * the same handler with the Cancel type.
 */
using System;
using DynamicData;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.ViewModels.Models;
using MITEVEX.Core.ViewModels.ViewModels;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public class BotOrdersViewModel : ViewModelBase, IDisposable
{
    private readonly IBot _bot;
    /// <summary>
    /// Rows are keyed by RowKey, so an incoming order with a key already in the cache replaces that
    /// row instead of adding a second one.
    /// </summary>
    private readonly SourceCache<UIBotOrder, string> _sourceCache = new(order => order.RowKey);

    public BotOrdersViewModel(IBot bot)
    {
        _bot = bot;

        DataGrid = UIBotOrderGridMetadata.CreateDataGrid()
                                         .Configure(x =>
                                                    {
                                                        x.ShowHeader  = false;
                                                        x.ShowToolbox = false;
                                                    })
                                         .WithSort((UIBotOrderGridMetadata.Columns.DateTime, global::System.ComponentModel.ListSortDirection.Descending))
                                         .Connect(_sourceCache);

        // Hydration
        ApplySnapshot(_bot.GetBotOrderSnapshots());

        // Subscription
        _bot.SubscribeToBotOrderDeltas(MITEVEX.Models.EngineModels.SWSubscribeType.AddUpdateRemove, OnBotOrderDeltas);
        DataGrid.ResumeUpdates();
    }

    public VirtualGrid.Avalonia.ViewModels.DataGridViewModel<UIBotOrder, string, UIBotOrderViewModel> DataGrid { get; }

    /// <summary>
    /// The cache is cleared first so the snapshot fully replaces its contents. Each order in each
    /// leg becomes one row carrying that leg's guid and name, and the whole change is applied as a
    /// single edit.
    /// </summary>
    private void ApplySnapshot(BotOrdersDTO snapshot)
    {
        _sourceCache.Edit(updater =>
                          {
                              updater.Clear();
                              foreach (var legOrders in snapshot.BotLegOrders)
                                  foreach (var dto in legOrders.Orders)
                                      updater.AddOrUpdate(new UIBotOrder(legOrders.LegGuid, legOrders.LegName, dto));
                          });
    }

    /// <summary>
    /// Deltas are merged without clearing, so rows that are absent from the delta keep their
    /// current values. The handler completes synchronously.
    /// </summary>
    private Task OnBotOrderDeltas(BotOrdersDTO delta)
    {
        _sourceCache.Edit(updater =>
                          {
                              foreach (var legOrders in delta.BotLegOrders)
                                  foreach (var dto in legOrders.Orders)
                                      updater.AddOrUpdate(new UIBotOrder(legOrders.LegGuid, legOrders.LegName, dto));
                          });
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        DataGrid.Dispose();
        // The subscription is ended by calling the subscribe method again with Cancel and the same
        // OnBotOrderDeltas method group.
        _bot.SubscribeToBotOrderDeltas(MITEVEX.Models.EngineModels.SWSubscribeType.Cancel, OnBotOrderDeltas);
    }
}
