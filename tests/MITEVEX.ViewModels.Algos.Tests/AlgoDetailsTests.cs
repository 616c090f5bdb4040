/*
 * Starts a WickCatcher execution algo on the simulated exchange through the shared program
 * fixture, then builds the metrics, feedback and orders view models over it. The test checks that
 * these show the algo's parameters, its one resting buy and a trade feedback entry, and, after a
 * manual stop, the order as cancelled. Checks against the running program poll with
 * ProgramFixture.Eventually because updates arrive asynchronously. Checks on the view models alone
 * are asserted directly.
 */
using Avalonia.Headless.XUnit;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities.Buffers;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Algos.Tests;

/// <summary>
/// An algo's details (its parameters, orders and metrics, and its feedback log) as the details view
/// makes them, over an algo the engine's helper starts on the simulated exchange.
/// </summary>
[Collection(ProgramCollection.Name)]
public class AlgoDetailsTests(ProgramFixture fixture)
{
    [AvaloniaFact]
    public async Task The_details_of_a_started_algo_show_its_parameters_open_order_metrics_and_feedback()
    {
        var account = await fixture.LoadAccount();
        // Picks the account's spot instrument by its exchange symbol.
        string spot = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;
        var key = account.SWExchangeInfo.KeyDTO;
        var (instantiated, algo, _) = await fixture.Get<IExecutionAlgoHelper>().InstantiateSessionAlgo(ExecutionAlgoName.WickCatcher, key.UniqueId);
        Assert.True(instantiated);
        // The expected parameter view shows 30 seconds as "30s", the stalk distance as the chase
        // distance, and the minimum order size of -0.002 as the clip size 0.002.
        var created = await algo!.Create(new WickCatcherParams
        {
            ApiKeyDTO = key, SymbolSW = spot, OrderSide = OrderSide.Buy, TotalOrderQuantity = 0.01m,
            StalkDistance = 0.01m, PriceSensitivity = 0.001m, TimeIntervalSeconds = 30, MinOrderSize = -0.002m,
        }, OrderCreationSource.Manual);
        Assert.True(created.Success, created.ErrorMessage);
        await algo.Start();

        using var metrics = new AlgoMetricsViewModel(fixture.Get<IExecutionAlgoManager>(), algo, fixture.Get<IBufferManager>());
        using var feedback = new AlgoFeedbackViewModel(algo, true);
        using var orders = new AlgoOrdersViewModel(fixture.Get<OrdersDTOSource>(), fixture.Get<DataGridConfigurationManager>(), algo,
            fixture.Get<ApiKeyWithExchangeSource>(), fixture.Get<IClassificationHelper>(), new CommunityToolkit.Mvvm.Input.RelayCommand(() => { }));
        // The orders view model is initialized before its grid is read.
        orders.Initialize();

        var parameters = Assert.IsType<WickCatcherParametersViewModel>(metrics.Parameters);
        Assert.Equal(("30s", 0.01m, 0.002m), (parameters.TimeInterval, parameters.ChaseDistance, parameters.MinClipSize));
        // The volume is shown in the user's currency once the book's bid moves (another account
        // trades on the halted market).
        var other = await fixture.LoadAccount();
        // A small market buy from the second account moves the book for the algo's market.
        await other.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot, Quantity = 0.001m });
        await ProgramFixture.Eventually(() => parameters.TotalOrderVolumeUserCurrency > 0, "The algo's volume was not priced in the user's currency.");

        // Allows 8 seconds for the placement to be counted.
        await ProgramFixture.Eventually(() => metrics.OrdersPlaced == 1 && metrics.OrdersOpen == 1, "The metrics do not count the algo's resting order.", seconds: 8);
        Assert.NotEqual("-", metrics.RunningTimeDuration);
        // Reads the SWOrderDTO models behind the orders grid rows.
        IEnumerable<SWOrderDTO> Orders() => orders.Orders.DataGrid.Rows.OfType<VirtualGrid.Common.IRowViewModel>().Select(row => row.Model).OfType<SWOrderDTO>();
        await ProgramFixture.Eventually(() => Orders().Any(o => o.SourceGuid == algo.GetAlgoGuid() && o.OrderState == OrderState.Open), "The algo's orders do not list its resting order.");
        IEnumerable<AlgoLogEntryDTO> Shown() => feedback.DataGrid.Rows.Select(row => (AlgoLogEntryDTO)((VirtualGrid.Common.IRowViewModel)row).Model);
        await ProgramFixture.Eventually(() => Shown().Any(l => l.AlgoEventType == AlgoEventType.TradeFeedback), "The placement did not reach the feedback log.");

        // The manual stop is expected to cancel the resting order. Single then requires the grid
        // to list exactly that one order.
        await algo.Stop(AlgorithmStopReason.StoppedByManual);
        await ProgramFixture.Eventually(() => metrics.OrdersOpen == 0 && metrics.OrdersCancelled == 1, "The metrics do not show the order cancelled by the stop.", seconds: 8);
        await ProgramFixture.Eventually(() => Orders().Single().OrderState == OrderState.Cancelled, "The algo's orders do not show the cancelled order.");
    }
}
