/*
 * Mirrors the engine's full order stream into a keyed cache and carries out user order commands
 * (cancellation and price amendment) against the engine. OnOrders applies incoming notifications.
 * The two static id sets record which orders the user has cleared from the open-orders and
 * completed-orders views, and marking an order pushes it into the cache again so observers receive
 * a change. The command methods report Preparing, optional AwaitingConfirmation and Executing
 * stages through a callback, show any confirmation dialog on the UI thread, and return true only
 * when the engine accepts the request.
 */
using DynamicData;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Logging;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.Services;

public class OrdersDTOSource
{
    /// <summary>
    /// Static, so cleared ids are shared by every instance for the life of the process. This class
    /// only ever adds to these sets.
    /// </summary>
    public static HashSet<int> ClearedFromOrders { get; } = new();
    public static HashSet<int> ClearedFromCompletedOrders { get; } = new();

    public ISourceCache<SWOrderDTO, int> Cache => _sourceCache;
    private readonly MITEVEX.Models.Interfaces.ISWFunnel _swFunnel;
    /// <summary>
    /// Orders are keyed by UniqueId, so an AddOrUpdate with the same id replaces the earlier entry.
    /// </summary>
    private readonly SourceCache<SWOrderDTO, int> _sourceCache = new(dto => dto.UniqueId);

    public OrdersDTOSource(MITEVEX.Models.Interfaces.ISWFunnel swFunnel)
    {
        _swFunnel = swFunnel;

        Cache
            .Connect()
            .Publish()
            .RefCount();

        swFunnel.SubscribeToOrders(SWSubscribeType.Full, OnOrders);
    }

    public void MarkAsClearedFromOrders(SWOrderDTO order)
    {
        // Active orders can't be cleared; they are ignored without error.
        if (order.OrderState == OrderState.Active)
            return;

        ClearedFromOrders.Add(order.UniqueId);
        // Adding the same order again emits a change for its key, so observers of the cache see it
        // even though the order itself is unchanged.
        _sourceCache.AddOrUpdate(order);
    }

    /// <summary>
    /// Applies the single-order rule to each entry, so active orders in the list are skipped one by
    /// one.
    /// </summary>
    public void MarkAsClearedFromOrders(List<SWOrderDTO> order)
    {
        foreach (var o in order)
        {
            MarkAsClearedFromOrders(o);
        }
    }

    public void MarkAsClearedFromCompletedOrders(SWOrderDTO order)
    {
        if (order.OrderState == OrderState.Active)
            return;

        // Same rule as clearing from orders, but recorded in the completed-orders set.
        ClearedFromCompletedOrders.Add(order.UniqueId);
        _sourceCache.AddOrUpdate(order);
    }

    public void MarkAsClearedFromCompletedOrders(List<SWOrderDTO> order)
    {
        foreach (var o in order)
        {
            MarkAsClearedFromCompletedOrders(o);
        }
    }

    /// <summary>
    /// Request to cancel orders. The user is only asked for confirmation if there is more than one order
    /// included in the selection and if the ui setting 'Confirm CancelOrder' is true.
    /// </summary>
    /// <param name="ordersToCancel">List of orders to cancel.</param>
    /// <param name="commandSource">Describes the type of command source that originated the cancel order command.</param>
    /// <returns>Returns whether the request to cancel order(s) succeeded.</returns>
    public async Task<bool> CancelOrders(List<SWOrderDTO> ordersToCancel, OrderCreationSource commandSource, Func<TradingCommandStage, Task>? onStageChanged = null)
    {
        // Make sure order count is > 0 and it's a known command source.
        if (ordersToCancel.Count == 0 || commandSource == OrderCreationSource.None)
            return false;

        await ReportStageAsync(onStageChanged, TradingCommandStage.Preparing).ConfigureAwait(false);

        // One cancel command per order, in the same order as the input list.
        List<SWCancelOrder> cancelAccountOrders = new();
        foreach (var order in ordersToCancel)
        {
            cancelAccountOrders.Add(CreateCancelCommand(order, commandSource));
        }
        DialogResult dialogResult;
        // Confirmation depends only on this setting, and the dialog lets the user switch it off.
        if (DesktopServices.UISettingsService.GetUISettingsClone().ConfirmOrderCancellation)
        {
            await ReportStageAsync(onStageChanged, TradingCommandStage.AwaitingConfirmation).ConfigureAwait(false);
            dialogResult = await ShowConfirmationOnUIThreadAsync(() =>
                DesktopServices.WindowDialogService.ShowOptionalConfirmationDialog(
                    string.Empty,
                    new CancelOrdersConfirmationViewModel(ordersToCancel),
                    "ConfirmOrderCancellation",
                    "Don't show on order cancellation again.")).ConfigureAwait(false);
            // Any result other than Ok aborts before anything is sent.
            if (dialogResult != DialogResult.Ok)
            {
                return false;
            }
        }

        await ReportStageAsync(onStageChanged, TradingCommandStage.Executing).ConfigureAwait(false);
        var responses = await _swFunnel.CancelOrders(cancelAccountOrders).ConfigureAwait(false);
        // Success needs one response per command, all Accepted. Cancelling 3 orders returns false
        // if one of 3 responses is rejected, or if only 2 responses come back.
        return responses.Count == cancelAccountOrders.Count &&
               responses.All(item => item.TradeState == TradeState.Accepted);
    }

    public async Task<bool> AmendOrderPrice(
        SWOrderDTO order,
        decimal newPrice,
        OrderCreationSource commandSource,
        Func<TradingCommandStage, Task>? onStageChanged = null)
    {
        // A zero, negative or unchanged price is rejected before any stage is reported; for
        // example, an order at 100 amended to 100 returns false.
        if (newPrice <= 0 || order.Price == newPrice || commandSource == OrderCreationSource.None)
            return false;
        if (!order.CanAmendOrder || order.ExecutionAlgoOrder == true || !order.IsActive) // This can happen when an order is requested to be closed and orders being displayed are not refreshed often enough.
        {
            return false;
        }

        await ReportStageAsync(onStageChanged, TradingCommandStage.Preparing).ConfigureAwait(false);

        // The exchange is looked up by the order's account. A missing account is reported to the
        // user as a warning notification rather than thrown.
        if (!DesktopServices.Subway.TryGetSWExchange(order.ApiKeyUniqueId, out var swExchange) || swExchange == null)
        {
            DesktopServices.NotificationService.PushManualNotification(LoggerLevel.Warning, order.ExchangeName, "Amend Order Failed", "Could not amend order because its account is not loaded.", DateTime.Now);
            return false;
        }

        // The dialog needs the current price, so an order without a price skips confirmation even
        // when the setting is on.
        if (DesktopServices.UISettingsService.GetUISettingsClone().ConfirmOrderAmendment && order.Price != null)
        {
            await ReportStageAsync(onStageChanged, TradingCommandStage.AwaitingConfirmation).ConfigureAwait(false);
            var dialogResult = await ShowConfirmationOnUIThreadAsync(() =>
                DesktopServices.WindowDialogService.ShowOptionalConfirmationDialog(
                    null,
                    new AmendOrderConfirmationViewModel(order, order.Price.Value, null, newPrice),
                    "ConfirmOrderAmendment",
                    "Don't show on order amendment again.")).ConfigureAwait(false);
            if (dialogResult != DialogResult.Ok)
            {
                return false;
            }
        }

        // Now amend the order.
        var amendment = CreatePriceAmendment(order, newPrice, commandSource);

        await ReportStageAsync(onStageChanged, TradingCommandStage.Executing).ConfigureAwait(false);
        var response = await swExchange.AmendOrder(amendment).ConfigureAwait(false);
        return response.TradeState == TradeState.Accepted;
    }

    /// <summary>
    /// Pure mapping from the order to the engine command; no cache or setting is read.
    /// </summary>
    internal static SWCancelOrder CreateCancelCommand(
        SWOrderDTO order,
        OrderCreationSource commandSource)
    {
        return new SWCancelOrder
        {
            ApiKeyUniqueId = order.ApiKeyUniqueId,
            OrderId = order.Id,
            OrderCreationSource = commandSource,
        };
    }

    internal static SWAmendOrder CreatePriceAmendment(
        SWOrderDTO order,
        decimal newPrice,
        OrderCreationSource commandSource)
    {
        return new SWAmendOrder
        {
            OrderId = order.Id,
            SourceGuid = order.SourceGuid,
            Price = newPrice,
            OrderCreationSource = commandSource,
        };
    }

    /// <summary>
    /// Runs the dialog on the UI thread and returns its result to the calling thread. When already
    /// on the UI thread, the dialog is awaited directly. Otherwise it is posted to the dispatcher,
    /// and the result or exception comes back through a TaskCompletionSource.
    /// </summary>
    private static async Task<DialogResult> ShowConfirmationOnUIThreadAsync(
        Func<Task<DialogResult>> showDialog)
    {
        if (PlatformServices.Dispatcher.CheckAccess())
        {
            return await showDialog();
        }

        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on the UI
        // thread inside SetResult.
        var completion = new TaskCompletionSource<DialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        PlatformServices.Dispatcher.Post(async () =>
        {
            try
            {
                completion.SetResult(await showDialog());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });

        return await completion.Task.ConfigureAwait(false);
    }

    private static Task ReportStageAsync(Func<TradingCommandStage, Task>? onStageChanged, TradingCommandStage stage)
    {
        // A null callback yields a completed task, so stage reporting is optional.
        return onStageChanged?.Invoke(stage) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Applies adds and updates, then deletions, in one edit. If the setting to acknowledge orders
    /// on completion is on, every inactive order in this notification is then marked as cleared
    /// from the orders view and pushed again.
    /// </summary>
    private Task OnOrders(SWOrderNotification deltaNotification)
    {
        _sourceCache.Edit(edit =>
        {
            edit.AddOrUpdate(deltaNotification.AddedOrUpdated);
            edit.Remove(deltaNotification.Deleted);
        });

        if (DesktopServices.UISettingsService.GetUISettingsClone().AcknowledgedOrdersOnCompletion)
        {
            // Clear any orders that are complete:
            var newlyCompleted = deltaNotification.AddedOrUpdated.Where(x => x.IsActive == false);
            foreach (var c in newlyCompleted)
            {
                ClearedFromOrders.Add(c.UniqueId);
                _sourceCache.AddOrUpdate(c);
            }
        }

        return Task.CompletedTask;
    }
}
