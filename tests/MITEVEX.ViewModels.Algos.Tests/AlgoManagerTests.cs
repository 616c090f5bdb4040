/*
 * These tests run the algo manager's grid view model against algos that the execution algo helper
 * creates on the simulated exchange. The partial fixture hook registers the representation sources
 * as singletons and the grid as transient, so each test gets a new grid over shared sources. Each
 * test sets a new table id, initialises the grid and resumes its updates before it creates and
 * starts an algo. It then polls the grid's rows until the algo's row shows the engine's state, and
 * it stops every algo it started.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Algos.Tests;

public sealed partial class ProgramFixture
{
    /// <summary>
    /// AddSingleton makes every Get, and every grid, see the same two representation sources, while
    /// AddTransient gives each Get a new grid.
    /// </summary>
    partial void AddAlgoAndAutomationLists(ServiceCollection services)
    {
        services.AddSingleton<MITEVEX.ViewModels.Services.UIAutomationRepresentationSource>();
        services.AddSingleton<MITEVEX.ViewModels.Services.UIAlgoRepresentationSource>();
        services.AddTransient<AlgoGridViewModel>();
    }
}

/// <summary>
/// The algo manager's grid as the program creates it, over the engine's algo manager on the
/// simulated exchange.
/// </summary>
[Collection(ProgramCollection.Name)]
public class AlgoManagerTests(ProgramFixture fixture)
{
    [AvaloniaFact]
    public async Task The_algo_grid_lists_a_started_algo_with_its_state_and_volume()
    {
        // As the algo manager opens its grid.
        var grid = fixture.Get<AlgoGridViewModel>();
        // Each test sets a new table id before InitializeAsync, the order used in every test here.
        grid.SetTableId(Guid.NewGuid());
        await grid.InitializeAsync();
        // The rows below are read only after updates are resumed.
        grid.DataGrid.ResumeUpdates();
        var account = await fixture.LoadAccount();
        // Single throws if the account has no BTCUSDT instrument or more than one; the test works
        // with the program's SymbolSW from then on.
        string spot = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;
        var key = account.SWExchangeInfo.KeyDTO;
        // Only the tuple's middle item, the algo, is used, and it is nullable, so it is
        // dereferenced with "!".
        var (_, algo, _) = await fixture.Get<IExecutionAlgoHelper>().InstantiateSessionAlgo(ExecutionAlgoName.WickCatcher, key.UniqueId);
        var created = await algo!.Create(new WickCatcherParams
        {
            ApiKeyDTO = key, SymbolSW = spot, OrderSide = OrderSide.Buy, TotalOrderQuantity = 0.01m,
            StalkDistance = 0.01m, PriceSensitivity = 0.001m, TimeIntervalSeconds = 30,
        }, OrderCreationSource.Manual);
        // If creation fails, the engine's error message becomes the assertion message.
        Assert.True(created.Success, created.ErrorMessage);
        await algo.Start();

        // Row is re-evaluated on each call, so it returns null until the grid lists the algo;
        // SingleOrDefault throws if two rows share the algo's guid.
        UIAlgoRepresentation? Row() => grid.DataGrid.Rows.OfType<VirtualGrid.Common.IRowViewModel>().Select(r => r.Model)
            .OfType<UIAlgoRepresentation>().SingleOrDefault(r => r.AlgoGuid == algo.GetAlgoGuid());
        // The grid learns of the start asynchronously, so the state is polled rather than asserted
        // once.
        await ProgramFixture.Eventually(() => Row() is { LastKnownState: AlgorithmState.Running }, "The grid does not list the running algo.");
        // The row must carry the algo's name and symbol, with a TotalOrderVolume equal to the 0.01
        // TotalOrderQuantity it was created with.
        Assert.Equal((ExecutionAlgoName.WickCatcher, spot, 0.01m), (Row()!.AlgoName, Row()!.SymbolSW, Row()!.TotalOrderVolume));

        // Stopping the algo checks that the grid follows the engine's stop, and it leaves no
        // running algo in the shared fixture.
        await algo.Stop(AlgorithmStopReason.StoppedByManual);
        await ProgramFixture.Eventually(() => Row() is { LastKnownState: AlgorithmState.Stopped }, "The grid does not show the algo stopped.");
    }

    [AvaloniaFact]
    public async Task Stop_all_answered_with_cancel_leaves_the_algos_running()
    {
        var grid = fixture.Get<AlgoGridViewModel>();
        grid.SetTableId(Guid.NewGuid());
        await grid.InitializeAsync();
        grid.DataGrid.ResumeUpdates();
        // The header view model is built over this grid, so its StopAllCommand acts on this grid's
        // algos.
        var header = new MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoManagerTableHeaderViewModel(grid);
        var account = await fixture.LoadAccount();
        string spot = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;
        var key = account.SWExchangeInfo.KeyDTO;
        var (_, algo, _) = await fixture.Get<IExecutionAlgoHelper>().InstantiateSessionAlgo(ExecutionAlgoName.WickCatcher, key.UniqueId);
        var created = await algo!.Create(new WickCatcherParams
        {
            ApiKeyDTO = key, SymbolSW = spot, OrderSide = OrderSide.Buy, TotalOrderQuantity = 0.01m,
            StalkDistance = 0.01m, PriceSensitivity = 0.001m, TimeIntervalSeconds = 30,
        }, OrderCreationSource.Manual);
        Assert.True(created.Success, created.ErrorMessage);
        await algo.Start();
        await ProgramFixture.Eventually(() => grid.DataGrid.Rows.OfType<VirtualGrid.Common.IRowViewModel>().Select(r => r.Model).OfType<UIAlgoRepresentation>()
            .Any(r => r.AlgoGuid == algo.GetAlgoGuid() && r.LastKnownState == AlgorithmState.Running), "The grid does not list the running algo.");

        // The user presses the confirmation's Cancel button.
        var asked = fixture.Dialogs.Shown.Count;
        fixture.Dialogs.Answer = dialog => dialog.NoCommand.ExecuteAsync(null);
        await header.StopAllCommand.ExecuteAsync(null);

        // Single requires Stop all to have opened exactly one dialog, and that dialog is the
        // confirmation.
        Assert.Equal("Confirmation", fixture.Dialogs.Shown.Skip(asked).Single().Title);
        // The state is read from the engine's algo, not from the grid, so a row that simply lagged
        // behind cannot pass this check.
        Assert.Equal(AlgorithmState.Running, algo.GetAlgoInfo().State);
        // The algo that Cancel left running is stopped here so it does not carry over into later
        // tests.
        await algo.Stop(AlgorithmStopReason.StoppedByManual);
    }
}
