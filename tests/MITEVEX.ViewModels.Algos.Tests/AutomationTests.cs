/*
 * These tests add, edit and restore automations and check what the automations tab shows. Each
 * editor dialog goes to fixture.Dialogs.Answer, which switches on the dialog's content type, fills
 * in fields as a user would and then presses Yes. Nested dialogs opened by the editor's Add and
 * Edit commands pass through the same Answer. Some automations are built through the editor and
 * others directly on the engine's AutomationManager. Each test finds its row with Listed, finds
 * its alert toasts in the toast presenter's window with Toasts, and finally stops and removes the
 * automation.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.Automations.Actions;
using MITEVEX.ViewModels.ViewModels.Automations.Conditions;
using MITEVEX.ViewModels.ViewModels.Automations.Notifications;
using MITEVEX.ViewModels.ViewModels.Toasts;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.Algos.Tests;

/// <summary>
/// An automation added through the automations tab's editor (its condition, action and alert dialogs),
/// run by the engine's automation manager on the simulated exchange.
/// </summary>
[Collection(ProgramCollection.Name)]
public class AutomationTests(ProgramFixture fixture)
{
    [AvaloniaFact]
    public async Task An_automation_added_with_a_last_price_condition_a_market_order_action_and_a_toast_alert_buys_and_alerts_when_a_trade_crosses_the_price()
    {
        // The editor is for signed-in users. The price conditions watch the exchange's public
        // (live site) market, so the accounts trade there.
        await fixture.SignIn();
        // Two accounts are loaded: "other" trades to move the market, and "account" is the one the
        // automation's action buys with.
        var other = await fixture.LoadAccount(ExchangeSite.Live);
        var account = await fixture.LoadAccount(ExchangeSite.Live);
        string spot = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;
        // The guid makes the name unique, so Listed finds only this test's row among automations
        // that earlier tests in the shared fixture left behind.
        var name = $"Buy the break {Guid.NewGuid():N}";

        var automations = await OpenAutomations();

        // The condition dialog's handler sets this value, and it is asserted non-null later to
        // show that the condition dialog was answered.
        decimal? conditionPrice = null;
        // Answer handles every dialog, nested ones included. Each case sets its fields and then
        // falls through to the shared Yes, and content that no case matches is simply confirmed.
        fixture.Dialogs.Answer = async dialog =>
        {
            switch (dialog.Content)
            {
                case AddEditAutomationViewModel editor:
                    editor.Name = name;
                    // Each Add command's nested dialog is awaited here, so the conditions, actions
                    // and alerts exist before the header texts are checked and the editor's Yes is
                    // pressed.
                    await editor.AddConditionCommand.ExecuteAsync(null);
                    await editor.AddActionCommand.ExecuteAsync(null);
                    await editor.AddAlertCommand.ExecuteAsync(null);
                    Assert.Equal(("CONDITIONS (1)", "ACTIONS (1)", "ALERTS (1)"), (editor.ConditionHeaderText, editor.ActionHeaderText, editor.AlertHeaderText));
                    break;
                case AddEditConditionViewModel condition:
                    var price = await PickInstrument(condition, spot);
                    price.ConditionPriceType = ConditionPriceType.LastPrice;
                    price.PriceBasedConditionOperator = PriceBasedConditionOperators.GreaterThan;
                    // The condition is "last price greater than" the price the dialog filled in,
                    // and the test keeps that price unchanged.
                    conditionPrice = price.Price;
                    break;
                case AddEditTradeActionViewModel action:
                    // Once the dialog has loaded its first pick, the user picks the instrument in
                    // their account.
                    await ProgramFixture.Eventually(() => !action.IsLoading, "The action dialog did not load.");
                    // The instrument view model is fetched with the account's key, so the ticket
                    // opens on this account rather than only on the symbol.
                    await action.InstrumentSelectionButton.SelectInstrumentCommand.ExecuteAsync(
                        await DesktopServices.InstrumentsService.GetInstrumentViewModel(spot, ExchangeName.SimExchange, account.SWExchangeInfo.KeyDTO));
                    await ProgramFixture.Eventually(() => action.Tickets.TicketData?.SelectedAccount == account
                        && action.Tickets.TicketData.SelectedInstrument?.SymbolSW == spot, "The action's ticket did not follow the pick.");
                    // Single throws unless the action's tickets contain exactly one market order
                    // ticket.
                    action.Tickets.SelectedTradeTicket = action.Tickets.TradeTickets.OfType<MarketOrderTicketViewModel>().Single();
                    action.Tickets.TicketData!.SelectedBuySell = BuySell.Buy;
                    // This quantity of 0.003 is what the filled order must show below.
                    action.Tickets.TicketData.QuantityDefault = 0.003m;
                    break;
                case AddEditNotificationViewModel alert:
                    Assert.True(alert.IsToastNotificationSelected);
                    alert.AddEditToastNotification.CustomAppFeedbackNotificationMessage = "Bought the break";
                    break;
            }
            await dialog.YesCommand.ExecuteAsync(null);
        };
        // The header content is the automations table header; the cast and "!" assume the grid has
        // one.
        await ((AutomationsTableHeaderViewModel)automations.AutomationGrid.DataGrid.HeaderContent!).AddNewAutomationCommand.ExecuteAsync(null);

        UIAutomationRepresentation? Row() => Listed(automations, name);
        await ProgramFixture.Eventually(() => Row() is { State: AutomationState.Running }, "The list does not show the automation running.");
        Assert.NotNull(conditionPrice);
        // No orders yet: the automation is running but has not acted, because no trade has crossed
        // the price.
        Assert.Empty(account.GetOrders());

        // The user clears the toasts earlier trading left ("Dismiss all"); another account's market
        // buy then trades at the ask, at or above the bid the condition took.
        fixture.Get<MITEVEX.Core.ViewModels.Services.Toasts.IToastService>().DismissAll();
        // The other account's buy of 0.002 differs from the action's 0.003, and only the
        // automation's own account's orders are checked below.
        await other.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot, Quantity = 0.002m });

        await ProgramFixture.Eventually(() => account.GetOrders().Any(o => o.OrderState == OrderState.Filled), "The automation bought nothing.");
        // Single requires exactly one order on the account: the automation's buy, fully filled at
        // 0.003.
        Assert.Equal((OrderSide.Buy, 0.003m), (account.GetOrders().Single().OrderSide, account.GetOrders().Single().FilledQuantity));
        // The toast is given up to 30 seconds, longer than the default wait.
        await ProgramFixture.Eventually(() => Toasts(name).Any(t => t.Message == "Bought the break"), "The alert's toast did not show.", seconds: 30);
        // After its action and alert the automation reaches Completed, and it stays in the list.
        await ProgramFixture.Eventually(() => Row() is { State: AutomationState.Completed }, "The list does not show the automation completed.");
        // The automation is removed from the engine so later tests in the collection do not see
        // it.
        await fixture.Get<UIAutomationRepresentationSource>().AutomationManager.TryStopAndRemoveAutomation(Row()!.AutomationId);
    }

    [AvaloniaFact]
    public async Task An_automation_added_with_a_best_bid_condition_and_a_toast_alert_alerts_when_the_bid_reaches_its_price()
    {
        await fixture.SignIn();
        var other = await fixture.LoadAccount(ExchangeSite.Live);
        // ETHUSDT is looked up on the other account, the only account this test loads.
        string eth = other.GetAccountInstruments().Single(i => i.SymbolExchange == "ETHUSDT").SymbolSW;
        var name = $"Bid is up {Guid.NewGuid():N}";
        var automations = await OpenAutomations();

        decimal target = 0;
        fixture.Dialogs.Answer = async dialog =>
        {
            switch (dialog.Content)
            {
                case AddEditAutomationViewModel editor:
                    editor.Name = name;
                    await editor.AddConditionCommand.ExecuteAsync(null);
                    await editor.AddAlertCommand.ExecuteAsync(null);
                    break;
                case AddEditConditionViewModel condition:
                    // The user asks for the bid to rise 1 USDT above the one shown, inside the spread.
                    var price = await PickInstrument(condition, eth);
                    price.ConditionPriceType = ConditionPriceType.BestBid;
                    price.PriceBasedConditionOperator = PriceBasedConditionOperators.GreaterThan;
                    // Worked example: if the dialog shows a bid of 2000.5, both the condition
                    // price and target become 2001.5, and the other account later bids at exactly
                    // 2001.5.
                    price.Price = target = price.Price!.Value + 1m;
                    break;
                case AddEditNotificationViewModel alert:
                    alert.AddEditToastNotification.CustomAppFeedbackNotificationMessage = "Bid is up";
                    break;
            }
            await dialog.YesCommand.ExecuteAsync(null);
        };
        await ((AutomationsTableHeaderViewModel)automations.AutomationGrid.DataGrid.HeaderContent!).AddNewAutomationCommand.ExecuteAsync(null);

        await ProgramFixture.Eventually(() => Listed(automations, name) is { State: AutomationState.Running }, "The list does not show the automation running.");
        fixture.Get<MITEVEX.Core.ViewModels.Services.Toasts.IToastService>().DismissAll();
        // Dismissing first and asserting empty means a toast found later can only come from this
        // automation's alert.
        Assert.Empty(Toasts(name));

        // Another account bids at that price on the halted market.
        await other.PlaceOrder(new SWPlaceLimitOrder { SymbolSW = eth, Quantity = 0.01m, Price = target, TimeInForce = TimeInForce.GoodTillCancel });

        await ProgramFixture.Eventually(() => Toasts(name).Any(t => t.Message == "Bid is up"), "The alert's toast did not show.", seconds: 30);
        await ProgramFixture.Eventually(() => Listed(automations, name) is { State: AutomationState.Completed }, "The list does not show the automation completed.");
        await fixture.Get<UIAutomationRepresentationSource>().AutomationManager.TryStopAndRemoveAutomation(Listed(automations, name)!.AutomationId);
    }

    [AvaloniaFact]
    public async Task An_automation_edited_to_a_new_best_bid_price_and_started_again_alerts_at_the_new_price()
    {
        await fixture.SignIn();
        var other = await fixture.LoadAccount(ExchangeSite.Live);
        string perpetual = other.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP").SymbolSW;
        // GetBob's result supplies the live-site BBO stream that the perpetual's bid is read from.
        var bob = await fixture.SubWay.GetBob(ExchangeName.SimExchange, ExchangeSite.Live);
        decimal? bid = null;
        // "??=" keeps only the first bid seen; later quotes leave it unchanged.
        Task OnBBO(MITEVEX.Models.DTO.Public.BBODTO bbo) { bid ??= bbo.Bid; return Task.CompletedTask; }
        // The subscription lasts only until one bid arrives, and it is removed with the same
        // handler it was added with.
        await bob.SubscribeToSWBBO(SWSubscribeType.Subscribe, perpetual, OnBBO);
        await ProgramFixture.Eventually(() => bid != null, "The perpetual has no bid.");
        await bob.SubscribeToSWBBO(SWSubscribeType.Unsubscribe, perpetual, OnBBO);
        var source = fixture.Get<UIAutomationRepresentationSource>();
        var name = $"Bid moved {Guid.NewGuid():N}";
        // This automation is built directly on the manager, not through the editor. With a first
        // bid of 60000 its target is 60020.
        var worker = await source.AutomationManager.CreateAutomation(new AutomationParameters
        {
            Name = name,
            CreationSource = OrderCreationSource.Automation,
            ConditionParameters = [new BBOPriceConditionParameters { ExchangeName = ExchangeName.SimExchange, SymbolSW = perpetual, TargetPrice = bid!.Value + 20m, PriceBasedConditionOperator = PriceBasedConditionOperators.GreaterThan, BBOSide = BBOSide.Bid }],
            NotificationParameters = [new ToastNotificationParameters { ToastMessage = "Bid moved" }],
        });
        var id = (await worker.GetLatestAutomationModel()).Id;
        // StartAutomation returns whether the start succeeded, and this automation must start.
        Assert.True(await source.AutomationManager.StartAutomation(id));
        var automations = await OpenAutomations();
        await ProgramFixture.Eventually(() => Listed(automations, name) is { State: AutomationState.Running }, "The list does not show the automation running.");

        // The row's Edit: the user moves the condition's price to 1 USDT above the bid and saves.
        fixture.Dialogs.Answer = async dialog =>
        {
            switch (dialog.Content)
            {
                case AddEditAutomationViewModel editor:
                    // Single requires the automation to have exactly one condition, and that
                    // condition is opened for editing.
                    await editor.EditConditionCommand.ExecuteAsync(editor.Conditions.Single());
                    break;
                case AddEditPriceConditionViewModel price:
                    await ProgramFixture.Eventually(() => price.SelectedInstrument?.SymbolSW == perpetual, "The condition did not open on its instrument.");
                    // The edit dialog must open on the saved values: best bid, and the first bid
                    // plus 20 (60020 in the example).
                    Assert.Equal((ConditionPriceType.BestBid, bid + 20m), (price.ConditionPriceType, price.Price));
                    // The new price is the first bid plus 1, so 60001 in the example.
                    price.Price = bid + 1m;
                    break;
            }
            await dialog.YesCommand.ExecuteAsync(null);
        };
        // clone: false edits this same worker rather than a copy, and restart: false leaves it
        // stopped.
        await source.Edit(Listed(automations, name)!.AutomationWorker, clone: false, restart: false);

        // The saved target is read back from the worker's latest model, which shows that the edit
        // was stored and not only shown in the dialog.
        var condition = Assert.IsType<BBOPriceConditionParameters>((await worker.GetLatestAutomationModel()).Parameters.ConditionParameters.Single());
        Assert.Equal(bid + 1m, condition.TargetPrice);
        // Editing stopped it. The engine leaves the edited automation's conditions uninitialised,
        // so the row offers no button to start it again; it is started as that button would.
        Assert.True(await source.AutomationManager.StartAutomation(id));
        // The same id is reused, so the row that returns to Running is the edited automation.
        await ProgramFixture.Eventually(() => Listed(automations, name) is { State: AutomationState.Running }, "The edited automation did not start again.");

        fixture.Get<MITEVEX.Core.ViewModels.Services.Toasts.IToastService>().DismissAll();
        // The other account bids at the new target price, which is the first bid plus 1.
        await other.PlaceOrder(new SWPlaceLimitOrder { SymbolSW = perpetual, Quantity = 0.001m, Price = bid.Value + 1m, TimeInForce = TimeInForce.GoodTillCancel });

        // The alert is checked against the new price only; the old target of the first bid plus 20
        // is never bid.
        await ProgramFixture.Eventually(() => Toasts(name).Any(t => t.Message == "Bid moved"), "The edited automation did not alert at its new price.", seconds: 30);
        await source.AutomationManager.TryStopAndRemoveAutomation(id);
    }

    [AvaloniaFact]
    public async Task A_monitoring_automation_loaded_at_the_next_start_shows_its_name_state_and_alert_in_the_list_and_details()
    {
        await fixture.SignIn();
        var other = await fixture.LoadAccount(ExchangeSite.Live);
        string perpetual = other.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP").SymbolSW;
        var source = fixture.Get<UIAutomationRepresentationSource>();
        var name = $"Kept {Guid.NewGuid():N}";
        // The test expects a target of 100_000_000 not to be reached, so the automation stays
        // monitoring throughout.
        var worker = await source.AutomationManager.CreateAutomation(new AutomationParameters
        {
            Name = name,
            CreationSource = OrderCreationSource.Automation,
            ConditionParameters = [new BBOPriceConditionParameters { ExchangeName = ExchangeName.SimExchange, SymbolSW = perpetual, TargetPrice = 100_000_000m, PriceBasedConditionOperator = PriceBasedConditionOperators.GreaterThan, BBOSide = BBOSide.Bid }],
            NotificationParameters = [new ToastNotificationParameters { ToastMessage = "Kept" }],
        });
        var id = (await worker.GetLatestAutomationModel()).Id;
        Assert.True(await source.AutomationManager.StartAutomation(id));

        // The next start: the engine's manager loads the saved automations, and the list and its
        // details pane open on them.
        var restarted = new MITEVEX.Engine.Automations.AutomationManager(fixture.Get<MITEVEX.Engine.ServicePackages.AutomationServicePackage>());
        // The restored list gets its own source over the restarted manager, while the remaining
        // dependencies come from the fixture.
        var automations = await OpenAutomations(new UIAutomationRepresentationSource(restarted, fixture.Get<ApiKeyWithExchangeSource>(),
            fixture.Get<MITEVEX.Models.Interfaces.ITheCurrencyConverter>(), fixture.Get<MITEVEX.Models.Interfaces.Algos.Execution.IExecutionAlgoHelper>(), fixture.Get<DataGridConfigurationManager>()));
        // "Alerts (1)" counts the single toast notification the automation was created with.
        await ProgramFixture.Eventually(() => Listed(automations, name) is { State: AutomationState.Monitoring, AlertHeaderText: "Alerts (1)" }, "The list does not show the restored automation monitoring with its alert.");
        // "using" disposes the details view model when the test ends.
        using var details = new AutomationViewModel(automations.AutomationGrid.AutomationProvider, id, Listed(automations, name)!.AutomationWorker);
        await ProgramFixture.Eventually(() => details.Name == name && details.LatestState == AutomationState.Monitoring && details.Notifications.Count == 1, "The details pane does not show the restored automation.");

        // The automation is known to both managers, so it is stopped and removed from each of
        // them.
        await restarted.TryStopAndRemoveAutomation(id);
        await source.AutomationManager.TryStopAndRemoveAutomation(id);
    }

    [AvaloniaFact]
    public async Task An_automation_restored_before_its_trade_actions_account_is_loaded_monitors_once_the_account_loads()
    {
        await fixture.SignIn();
        var other = await fixture.LoadAccount(ExchangeSite.Live);
        string perpetual = other.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP").SymbolSW;
        // The account's key is in the key file, but the user has not loaded it.
        var key = await fixture.Keys.AddKey(new ApiKeyFullDTO { ExchangeName = ExchangeName.SimExchange, Site = ExchangeSite.Live, AccountName = $"Test {Guid.NewGuid():N}"[..9], Id = "simulated", Secret = "simulated" });
        var source = fixture.Get<UIAutomationRepresentationSource>();
        // The place-order action names the key that was just added, whose account has not been
        // loaded.
        var worker = await source.AutomationManager.CreateAutomation(new AutomationParameters
        {
            Name = $"Waits {Guid.NewGuid():N}",
            CreationSource = OrderCreationSource.Automation,
            ConditionParameters = [new BBOPriceConditionParameters { ExchangeName = ExchangeName.SimExchange, SymbolSW = perpetual, TargetPrice = 100_000_000m, PriceBasedConditionOperator = PriceBasedConditionOperators.GreaterThan, BBOSide = BBOSide.Bid }],
            ActionParameters = [new PlaceOrderActionParameters { Account = key, PlaceOrder = new SWPlaceMarketOrder { SymbolSW = perpetual, Quantity = 0.001m } }],
        });
        var id = (await worker.GetLatestAutomationModel()).Id;
        // Starting must fail while the action's account is not loaded.
        Assert.False(await source.AutomationManager.StartAutomation(id));

        // The next start: the saved automation is loaded before the user loads the keys.
        var restarted = new MITEVEX.Engine.Automations.AutomationManager(fixture.Get<MITEVEX.Engine.ServicePackages.AutomationServicePackage>());
        // GetAutomationWorkers fills AutomationsWorkers with the saved automations, so the lookup
        // below can find this id.
        await restarted.GetAutomationWorkers();
        var restored = restarted.AutomationsWorkers.Single(w => w.AutomationModel.Id == id);
        // The restored automation waits in ActionsNotReady rather than failing or monitoring.
        Assert.Equal(AutomationState.ActionsNotReady, restored.State);

        // Loading the key makes the action's account available, and the restored worker must then
        // move on to Monitoring by itself.
        await fixture.SubWay.LoadKey(key);
        await ProgramFixture.Eventually(() => restored.State == AutomationState.Monitoring, "The restored automation did not start once its account loaded.");

        await restarted.TryStopAndRemoveAutomation(id);
        await source.AutomationManager.TryStopAndRemoveAutomation(id);
    }

    /// <summary>
    /// The automations tab's list, as the tab opens it.
    /// </summary>
    private async Task<AutomationsViewModel> OpenAutomations(UIAutomationRepresentationSource? source = null)
    {
        // When no source is passed, the list uses the fixture's singleton source; the restore
        // tests pass one over their restarted manager.
        var automations = new AutomationsViewModel(fixture.Get<DataGridConfigurationManager>(), source ?? fixture.Get<UIAutomationRepresentationSource>());
        await automations.InitializeAsync();
        // Rows are read only after updates are resumed, as in the algo grid tests.
        automations.AutomationGrid.DataGrid.ResumeUpdates();
        return automations;
    }

    /// <summary>
    /// SingleOrDefault returns null while the automation is not listed and throws if two rows share
    /// a name, which is why names carry a guid.
    /// </summary>
    private static UIAutomationRepresentation? Listed(AutomationsViewModel automations, string name) =>
        automations.AutomationGrid.DataGrid.Rows.OfType<VirtualGrid.Common.IRowViewModel>().Select(r => r.Model)
            .OfType<UIAutomationRepresentation>().SingleOrDefault(r => r.Name == name);

    /// <summary>
    /// Toasts are found by walking the presenter window's visual tree for content controls whose
    /// content is an automation toast with this name. The result is empty when there is no
    /// presenter or window.
    /// </summary>
    private IEnumerable<AutomationToastViewModel> Toasts(string name) => fixture.ToastPresenter?.Window?.GetVisualDescendants().OfType<ContentControl>()
        .Select(c => c.Content).OfType<AutomationToastViewModel>().Where(t => t.Name == name) ?? [];

    /// <summary>
    /// Once the condition dialog shows its first instrument, the user picks theirs; its bid comes
    /// in as the price.
    /// </summary>
    private static async Task<AddEditPriceConditionViewModel> PickInstrument(AddEditConditionViewModel condition, string symbol)
    {
        var price = condition.AddEditPriceCondition;
        // The dialog loads a first instrument by itself; the pick waits for it, so the loaded
        // instrument does not replace the user's choice.
        await ProgramFixture.Eventually(() => price.SelectedInstrument != null, "The condition showed no instrument.");
        await price.InstrumentSelectionButton.SelectInstrumentCommand.ExecuteAsync(
            await DesktopServices.InstrumentsService.GetInstrumentViewModel(symbol, ExchangeName.SimExchange));
        // Both the symbol and a non-null price are awaited, so callers can read Price as soon as
        // the helper returns.
        await ProgramFixture.Eventually(() => price.SelectedInstrument?.SymbolSW == symbol && price.Price != null, "The condition did not take the instrument's bid.");
        return price;
    }
}
