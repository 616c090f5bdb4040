/*
 * Shows the orders of one session algo in a nested grid, tracked through a set of exchange order
 * ids. The set is seeded from the algo when the object is built and grows as the algo pushes order
 * deltas. Each delta batch emits on a subject, which makes the grid filter re-check rows against
 * the set. Initialize must run once to configure and start the grid, and Dispose must run to drop
 * the grid and the algo subscription.
 */
using Avalonia.Collections;
using ReactiveUI;
using Serilog;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.Algos;

/// <summary>
/// This is an inner table for algos that shows order state per algo
/// </summary>
public class AlgoOrdersViewModel : ViewModelBase, IDisposable
{
    private readonly ISessionAlgo _algo;

    /// <summary>
    /// Built without a header or toolbox in Initialize, so it acts as a compact per-algo panel
    /// rather than a full orders view.
    /// </summary>
    public OrdersGridViewModel Orders { get; }

    // Track order IDs directly as a HashSet
    private readonly HashSet<string> _orderIds = [];
    /// <summary>
    /// Emits once per delta batch; the grid filter uses it as the signal to re-run its predicate
    /// against _orderIds.
    /// </summary>
    private readonly Subject<Unit> _subject = new();

    public AlgoOrdersViewModel(
        OrdersDTOSource dtoSource,
        DataGridConfigurationManager dataGridConfigurationManager,
        ISessionAlgo algo,
        ApiKeyWithExchangeSource apiKeyWithExchangeSource,
        IClassificationHelper classificationHelper,
        global::System.Windows.Input.ICommand requestDMACommand)  // <-- Receive the command
    : base()
    {
        _algo = algo;

        // Seeds the set with ids the algo already holds, so orders placed before this view existed
        // still pass the filter.
        _orderIds = [.. algo.GetExchangeOrderIds()];

        Orders = new OrdersGridViewModel(dtoSource, dataGridConfigurationManager, apiKeyWithExchangeSource, classificationHelper, false);
        Orders.RequestInstrumentCommand = requestDMACommand; // Pass command to Orders

        // Passes the same method that Dispose passes with Unsubscribe, so both calls refer to an
        // equal delegate.
        algo.SubscribeToOrderDeltaNotifications(SWSubscribeType.SubscribeOnlyOnce, HandleOrderDeltaNotifications);
    }

    public void Initialize()
    {
        // Update UI settings to show only state columns.
        Orders.DataGrid.Configure(x =>
        {
            x.ShowHeader = false;
            x.ShowToolbox = false;
        })
        .WithColumns(SWOrderGridMetadata.Columns.All,
                [
                    SWOrderGridMetadata.Columns.QuantityExchange,
                    SWOrderGridMetadata.Columns.Price,
                    SWOrderGridMetadata.Columns.AveragePrice,
                    SWOrderGridMetadata.Columns.FilledQuantity,
                    SWOrderGridMetadata.Columns.OrderType,
                    SWOrderGridMetadata.Columns.OrderState,
                    SWOrderGridMetadata.Columns.LastUpdateTimeUtc,
                ])
        .WithGroups(
                [
                    SWOrderGridMetadata.Columns.OrderState
                ])
        .WithFilter(x => _orderIds.Contains(x.Id), _subject);
        Orders.InitializeAsync();

        // Updates resume only after columns, groups and filter are set, so no unfiltered rows are
        // pushed first.
        Orders.DataGrid.ResumeUpdates();

    }

    // This will be receiving notifications for orders pertaining to this algo
    private Task HandleOrderDeltaNotifications(AlgoOrders orders)
    {
        foreach (var order in orders.Orders)
        {
            // HashSet.Add ignores ids already present, so repeated deltas for the same order leave
            // the set unchanged.
            _orderIds.Add(order.Id);
        }
        // One signal per batch rather than per order, so a batch of three orders re-filters the
        // grid once.
        _subject.OnNext(Unit.Default);

        return Task.CompletedTask;
    }

    /// <summary>
    /// This must be called - otherwise there will be a memory leak
    /// </summary>
    public void Dispose()
    {
        Orders.DataGrid.Dispose();
        _algo.SubscribeToOrderDeltaNotifications(SWSubscribeType.Unsubscribe, HandleOrderDeltaNotifications);
    }
}
