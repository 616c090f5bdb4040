/*
 * This test starts a LimitChase algo and opens the algo manager's clone-and-edit on it. The
 * dialog's Answer waits until the ticket shows the algo's instrument and parameters, doubles the
 * quantity and chase distance, and presses "Create & Start". The test then looks for a new row,
 * identified by a guid that differs from the original, running with the new volume, and checks the
 * new algo's parameters. Finally it stops both algos.
 */
using Avalonia.Headless.XUnit;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Algos.Tests;

/// <summary>
/// A running algo edited from the algo manager ("Clone &amp; Edit - Full Qty"): its ticket opens
/// with the algo's parameters, and the edited algo is created and started on the simulated exchange.
/// </summary>
[Collection(ProgramCollection.Name)]
public class EditAlgoTests(ProgramFixture fixture)
{
    [AvaloniaFact]
    public async Task Editing_a_running_algo_opens_its_parameters_and_starts_the_algo_with_the_changed_ones()
    {
        var grid = fixture.Get<AlgoGridViewModel>();
        grid.SetTableId(Guid.NewGuid());
        await grid.InitializeAsync();
        grid.DataGrid.ResumeUpdates();
        var account = await fixture.LoadAccount();
        string spot = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;
        var key = account.SWExchangeInfo.KeyDTO;
        // LimitChase is used here so that the edit can change a parameter of that algo type, its
        // chase distance.
        var (_, algo, _) = await fixture.Get<IExecutionAlgoHelper>().InstantiateSessionAlgo(ExecutionAlgoName.LimitChase, key.UniqueId);
        var created = await algo!.Create(new LimitChaseParams
        {
            ApiKeyDTO = key, SymbolSW = spot, OrderSide = OrderSide.Buy, TotalOrderQuantity = 0.01m, ChaseDistance = 0.01m, TimeIntervalSeconds = 30,
        }, OrderCreationSource.Manual);
        Assert.True(created.Success, created.ErrorMessage);
        await algo.Start();
        // Rows keeps only rows for this account's key, so algos on other keys in the shared
        // fixture do not affect the checks.
        IEnumerable<UIAlgoRepresentation> Rows() => grid.DataGrid.Rows.OfType<VirtualGrid.Common.IRowViewModel>().Select(r => r.Model)
            .OfType<UIAlgoRepresentation>().Where(r => r.ApiKeyUniqueId == key.UniqueId);
        await ProgramFixture.Eventually(() => Rows().Any(r => r.LastKnownState == AlgorithmState.Running), "The grid does not list the running algo.");

        fixture.Dialogs.Answer = async dialog =>
        {
            // IsType fails the test unless clone-and-edit opens a dialog whose content is the edit
            // view model.
            var edit = Assert.IsType<EditAlgoViewModel>(dialog.Content);
            // The ticket fills in once it has seen the market's bid, offer and a trade (another
            // account trades on the halted market).
            await ProgramFixture.Eventually(() => edit.Tickets.TicketData?.SelectedInstrument?.SymbolSW == spot, "The ticket did not open on the algo's instrument.");
            await (await fixture.LoadAccount()).PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot, Quantity = 0.001m });
            // The ticket must show the algo's 0.01 chase distance and 0.01 quantity before
            // anything is changed, which proves it was filled from the algo.
            await ProgramFixture.Eventually(() => edit.Tickets.SelectedTradeTicket is LimitChaseTicketViewModel { ChaseDistance: 0.01m }
                && edit.Tickets.TicketData?.QuantityDefault == 0.01m, "The ticket did not open with the algo's parameters.");
            // Both values change from 0.01 to 0.02, so the new algo's parameters can be told apart
            // from the original's.
            edit.Tickets.TicketData!.QuantityDefault = 0.02m;
            ((LimitChaseTicketViewModel)edit.Tickets.SelectedTradeTicket!).ChaseDistance = 0.02m;
            Assert.Equal("Create & Start", dialog.YesText);
            await dialog.YesCommand.ExecuteAsync(null);
        };
        // outstandingVolumeOnly: false clones the full quantity, matching "Full Qty" in the
        // summary.
        await grid.AlgoProvider.CloneAndEdit(algo, outstandingVolumeOnly: false);

        // The original algo keeps its own row, so the edited algo is found by a guid that differs
        // from the original's and by its new volume of 0.02.
        await ProgramFixture.Eventually(() => Rows().Any(r => r.AlgoGuid != algo.GetAlgoGuid() && r is { LastKnownState: AlgorithmState.Running, TotalOrderVolume: 0.02m }),
            "The grid does not list the edited algo running.");
        // Single requires exactly one new row on this key, and its SessionAlgo is assumed
        // non-null.
        var edited = Rows().Single(r => r.AlgoGuid != algo.GetAlgoGuid()).SessionAlgo!;
        var parameters = Assert.IsType<LimitChaseParams>(edited.GetParamsBase());
        // The symbol, side and 30-second interval carry over unchanged, while the quantity and
        // chase distance show the edit; the interval is compared as a long.
        Assert.Equal((spot, OrderSide.Buy, 0.02m, 0.02m, 30L), (parameters.SymbolSW, parameters.OrderSide, parameters.TotalOrderQuantity, parameters.ChaseDistance, parameters.TimeIntervalSeconds));

        // Both algos are stopped, the edited one and the original one that cloning left running.
        await edited.Stop(AlgorithmStopReason.StoppedByManual);
        await algo.Stop(AlgorithmStopReason.StoppedByManual);
    }
}
