/*
 * Closes a position at market after checking that it is still the position the user chose.
 * CloseAtMarket keeps a copy of the position as a snapshot and repeatedly matches it against the
 * live positions cache, which must still hold a closable entry with the same identity, side and
 * quantity. It builds the close action, optionally asks for confirmation on the UI thread, then
 * rebuilds the action and checks once more before sending. The sized orders go out as one order or
 * a batch, and the result is Succeeded only if all are accepted.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.PositionUtilities;
using MITEVEX.ViewModels.ViewModels.Positions;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.Services;

public sealed class PositionCloseCommandService
{
    public PositionCloseCommandService(
        ISubWay subway,
        ITheCurrencyConverter currencyConverter,
        PositionsDTOSource positionsSource)
    {
        _subway = subway;
        _currencyConverter = currencyConverter;
        _positionsSource = positionsSource;
    }

    public async Task<PositionCloseCommandResult> CloseAtMarket(
        SWPositionDTO position,
        OrderCreationSource creationSource,
        Func<TradingCommandStage, Task>? onStageChanged = null)
    {
        if (CanClose(position) == false || creationSource == OrderCreationSource.None)
            return PositionCloseCommandResult.Failed;

        // Read once at the start, so changing the setting mid-command does not affect this call.
        var confirmCloseAtMarket = DesktopServices.UISettingsService.GetUISettingsClone().ConfirmCloseAtMarket;
        await ReportStageAsync(onStageChanged, TradingCommandStage.Preparing).ConfigureAwait(false);

        // The with-expression creates a separate record instance, so later comparisons measure the
        // live position against its state at this moment.
        var snapshot = position with { };
        var currentPosition = ResolveCurrentPosition(snapshot);
        if (currentPosition == null)
            return PositionCloseCommandResult.Failed;

        var action = await CreateActionAsync(currentPosition, creationSource).ConfigureAwait(false);
        if (action == null)
            return PositionCloseCommandResult.Failed;

        if (confirmCloseAtMarket)
        {
            await ReportStageAsync(onStageChanged, TradingCommandStage.AwaitingConfirmation).ConfigureAwait(false);
            // The dialog can stay open while the position changes, so after Ok the position is
            // resolved again and the action is rebuilt from current data.
            var dialogResult = await ShowConfirmationOnUIThreadAsync(action).ConfigureAwait(false);
            if (dialogResult != DialogResult.Ok)
                return PositionCloseCommandResult.Canceled;

            // Example: if the quantity went from 2 to 1.5 while the dialog was open, the snapshot
            // no longer matches and the command fails instead of closing a different amount.
            currentPosition = ResolveCurrentPosition(snapshot);
            if (currentPosition == null)
                return PositionCloseCommandResult.Failed;

            action = await CreateActionAsync(currentPosition, creationSource).ConfigureAwait(false);
            if (action == null)
                return PositionCloseCommandResult.Failed;
        }

        // A last check just before sending, covering changes made while the action was being
        // built.
        if (ResolveCurrentPosition(snapshot) == null)
            return PositionCloseCommandResult.Failed;

        await ReportStageAsync(onStageChanged, TradingCommandStage.Executing).ConfigureAwait(false);
        // Canceled is returned only when the user declines the dialog; every other stop returns
        // Failed.
        return await PlaceActionAsync(action).ConfigureAwait(false)
            ? PositionCloseCommandResult.Succeeded
            : PositionCloseCommandResult.Failed;
    }

    /// <summary>
    /// Finds the live entry by UniqueId and returns it only if it is still closable and equal to
    /// the snapshot in every field MatchesSnapshot compares; otherwise returns null.
    /// </summary>
    private SWPositionDTO? ResolveCurrentPosition(SWPositionDTO snapshot)
    {
        var currentPosition = _positionsSource.Cache.Items.FirstOrDefault(position => position.UniqueId == snapshot.UniqueId);
        if (currentPosition == null ||
            CanClose(currentPosition) == false ||
            MatchesSnapshot(snapshot, currentPosition) == false)
        {
            return null;
        }

        return currentPosition;
    }

    private async Task<ClosePositionPlaceOrderTradeAction?> CreateActionAsync(
        SWPositionDTO position,
        OrderCreationSource creationSource)
    {
        // A missing account or instrument is logged and yields null, which CloseAtMarket turns
        // into Failed.
        if (!_subway.TryGetSWExchange(position.ApiKeyUniqueId, out var swExchange) || swExchange == null)
        {
            await GlobalServices.Logger.Error($"Could not close position for account {position.ApiKeyUniqueId} because it is not loaded.");
            return null;
        }

        if (!swExchange.TryGetAccountInstrument(position.SymbolSW, out var accountInstrument))
        {
            await GlobalServices.Logger.Error($"Could not close position because instrument {position.SymbolSW} is not loaded for account {position.ApiKeyUniqueId}.");
            return null;
        }

        var action = await PositionUtils.CreateCloseAtMarketAction(
            position,
            swExchange.SWExchangeInfo.KeyDTO,
            accountInstrument,
            1.0M,
            creationSource,
            _currencyConverter,
            swExchange.IBob).ConfigureAwait(false);

        // An action with no correctly sized orders has nothing to send, so it is treated as
        // unusable.
        if (action.CorrectlySizedOrders.Count == 0)
            return null;

        // Constraints are applied after sizing, so they reach each order that will be sent.
        ApplyExecutionConstraints(action, creationSource);

        return action;
    }

    private async Task<bool> PlaceActionAsync(ClosePositionPlaceOrderTradeAction action)
    {
        if (!_subway.TryGetSWExchange(action.ApiKeyDTO.UniqueId, out var swExchange) || swExchange == null)
            return false;

        var orders = action.CorrectlySizedOrders;
        if (orders.Count == 0)
            return false;

        List<MITEVEX.Models.EngineModels.TradingFeedback.SWPlaceOrderFeedback> response;
        // A single order goes through PlaceOrder; two or more go through PlaceBatchOrder.
        if (orders.Count == 1)
        {
            response = new List<MITEVEX.Models.EngineModels.TradingFeedback.SWPlaceOrderFeedback>(1)
            {
                await swExchange.PlaceOrder(orders[0]).ConfigureAwait(false),
            };
        }
        else
        {
            response = await swExchange.PlaceBatchOrder(orders).ConfigureAwait(false);
        }

        // Each order needs its own Accepted response: a batch of 3 with 2 responses returns false.
        return response.Count == orders.Count &&
               response.All(item => item.TradeState == TradeState.Accepted);
    }

    internal static void ApplyExecutionConstraints(
        ClosePositionPlaceOrderTradeAction action,
        OrderCreationSource creationSource)
    {
        // The property pattern is false when AccountInstrument is null. Reduce-only is therefore
        // set only for an instrument that supports reduce-only market orders and is not in hedge
        // mode.
        var reduceOnly = action.AccountInstrument is { ReduceOnlyMarketSupported: true, HedgeMode: false };

        action.Order.ReduceOnly = reduceOnly;
        action.Order.OrderCreationSource = creationSource;

        foreach (var order in action.CorrectlySizedOrders)
        {
            order.ReduceOnly = reduceOnly;
            order.OrderCreationSource = creationSource;
        }
    }

    /// <summary>
    /// A position counts as closable only when it is flagged as such, has a nonzero id and
    /// quantity, a known side, and a non-blank account and symbol; a quantity of 0 returns false.
    /// </summary>
    internal static bool CanClose(SWPositionDTO position)
    {
        return position.CanCloseAtMarket &&
               position.UniqueId != 0 &&
               position.QuantityExchange != 0M &&
               position.PositionSide != PositionSide.Unknown &&
               string.IsNullOrWhiteSpace(position.ApiKeyUniqueId) == false &&
               string.IsNullOrWhiteSpace(position.SymbolSW) == false;
    }

    /// <summary>
    /// Quantity is part of the match, so any change in size between the snapshot and the send
    /// counts as a different position.
    /// </summary>
    internal static bool MatchesSnapshot(SWPositionDTO snapshot, SWPositionDTO current)
    {
        return snapshot.UniqueId == current.UniqueId &&
               snapshot.ApiKeyUniqueId == current.ApiKeyUniqueId &&
               snapshot.InstrumentHashCode == current.InstrumentHashCode &&
               snapshot.ExchangeName == current.ExchangeName &&
               snapshot.ExchangeSite == current.ExchangeSite &&
               snapshot.SymbolSW == current.SymbolSW &&
               snapshot.PositionSide == current.PositionSide &&
               snapshot.QuantityExchange == current.QuantityExchange;
    }

    /// <summary>
    /// When called off the UI thread, the dialog is posted to the dispatcher and its result
    /// returned through a TaskCompletionSource. The confirmation view model wraps only this action
    /// and is disposed once the dialog returns.
    /// </summary>
    private static async Task<DialogResult> ShowConfirmationOnUIThreadAsync(
        ClosePositionPlaceOrderTradeAction action)
    {
        if (MITEVEX.Core.ViewModels.Services.Platform.PlatformServices.Dispatcher.CheckAccess())
        {
            using var confirmation = new ClosePositionsConfirmationViewModel([], [action]);
            return await MITEVEX.Core.ViewModels.Services.Dialogs.DialogServiceExtensions.ShowDialog(DesktopServices.WindowDialogService, string.Empty, confirmation, "Confirm", "Cancel");
        }

        var completion = new TaskCompletionSource<DialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        MITEVEX.Core.ViewModels.Services.Platform.PlatformServices.Dispatcher.Post(async () =>
        {
            try
            {
                using var confirmation = new ClosePositionsConfirmationViewModel([], [action]);
                completion.SetResult(await MITEVEX.Core.ViewModels.Services.Dialogs.DialogServiceExtensions.ShowDialog(DesktopServices.WindowDialogService, string.Empty, confirmation, "Confirm", "Cancel"));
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
        return onStageChanged?.Invoke(stage) ?? Task.CompletedTask;
    }

    private readonly ISubWay _subway;
    private readonly ITheCurrencyConverter _currencyConverter;
    private readonly PositionsDTOSource _positionsSource;
}
