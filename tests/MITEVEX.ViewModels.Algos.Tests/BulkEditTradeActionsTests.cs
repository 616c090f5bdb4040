/*
 * This test builds two trade action view models for one account, a spot buy of 0.01 and a
 * perpetual sell given as -0.02. It waits until their account instruments load and then hands them
 * to the bulk editor with the side set to reverse. It checks that CreateAllActionParameters
 * returns each action with its side flipped and its signed volume negated.
 */
using System.Collections.ObjectModel;
using Avalonia.Headless.XUnit;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.ViewModels.ViewModels.Automations.Actions;

namespace MITEVEX.ViewModels.Algos.Tests;

/// <summary>
/// An automation's trade actions edited together, as the automation editor hands its action list
/// to the bulk editor, for an account's instruments on the simulated exchange.
/// </summary>
[Collection(ProgramCollection.Name)]
public class BulkEditTradeActionsTests(ProgramFixture fixture)
{
    [AvaloniaFact]
    public async Task Reversing_the_side_of_all_trade_actions_turns_buys_into_sells_and_back_with_their_volumes()
    {
        var account = await fixture.LoadAccount();
        var key = account.SWExchangeInfo.KeyDTO;
        var spot = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT");
        var perpetual = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP");
        var converter = fixture.Get<ITheCurrencyConverter>();
        // In this list a sell carries a negative quantity, so the perpetual action is written as
        // Sell with -0.02.
        ObservableCollection<ActionParametersViewModelBase> actions =
        [
            new TradeActionParametersViewModel(new PlaceOrderTradeAction(key, spot, new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m, OrderSide = OrderSide.Buy }), converter),
            new TradeActionParametersViewModel(new PlaceOrderTradeAction(key, perpetual, new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = -0.02m, OrderSide = OrderSide.Sell }), converter),
        ];

        // The actions know their account's instruments once the instrument service has loaded them.
        await ProgramFixture.Eventually(() => actions.Cast<TradeActionParametersViewModel>().All(a => a.SymbolDisplay is { } shown && shown.AccountName == key.AccountName), "The actions' account instruments did not load.");

        // Side editing must be switched on for the Reverse choice to be set on the bulk editor.
        var bulkEdit = new BulkEditTradeActionsViewModel(actions, converter, fixture.Get<IExecutionAlgoHelper>())
        {
            EditOrderSideEnabled = true,
            EditTradeActionSide = TradeActionSide.Reverse,
        };
        // The result is nullable, and the check below requires the editor to return a list.
        var edited = await bulkEdit.CreateAllActionParameters();

        Assert.NotNull(edited);
        // Worked example: the spot Buy of 0.01 becomes a Sell of -0.01, and the perpetual Sell of
        // -0.02 becomes a Buy of 0.02, with the order of the actions kept.
        Assert.Equal([(spot.SymbolSW, BuySell.Sell, -0.01m), (perpetual.SymbolSW, BuySell.Buy, 0.02m)],
            edited.Cast<TradeActionParametersViewModel>().Select(a => (a.SymbolSW, a.BuySell, a.OrderVolume)));
        // The bulk editor is disposed asynchronously once the test has read its result.
        await bulkEdit.DisposeAsync();
    }
}
