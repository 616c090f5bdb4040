/*
 * Starts an algo manager view model inside a desk scope and shows it through the program's view
 * locator. It then creates and starts a WickCatcher algo on the loaded account and waits until the
 * grid has a row naming the algo and BTC/USDT. The view model goes through InitializeAsync,
 * StartAsync and ResumeAsync before the window shows, and the algo is created afterwards, so its
 * row has to arrive as a live update. The algo is stopped at the end.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.Tests;
using MITEVEX.ViewModels.Trading.Tests;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.Views.DataGrid.Cells;

namespace MITEVEX.Views.Trading.Tests;

[Collection(TradingDeskCollection.Name)]
public class AlgoManagerViewTests(TradingDesk desk)
{
    [AvaloniaFact]
    public async Task The_algo_manager_shows_a_started_algo_in_its_grid()
    {
        // Posted UI work runs on the window's thread, as in the program, not inline on the engine's.
        MITEVEX.Core.Views.Services.Platform.AvaloniaPlatformServices.Initialize();
        var account = await desk.LoadAccount();
        using var scope = desk.CreateScope();
        var provider = scope.ServiceProvider;
        var algos = ActivatorUtilities.CreateInstance<UIAlgoRepresentationSource>(provider);
        // ActivatorUtilities fills the remaining constructor parameters from the scope's provider;
        // the dashboard manager, the algo source and a stubbed tab manager are passed explicitly.
        var manager = ActivatorUtilities.CreateInstance<AlgoManagerViewModel>(provider,
            new DashboardManager(provider), algos, Stub<ITabManager>.Create());
        // As the algo manager document starts its content when it opens and shows.
        await manager.InitializeAsync();
        await manager.StartAsync();
        await manager.ResumeAsync();
        // The view is the one the program's view locator pairs with the view model.
        var window = new Window { Width = 1600, Height = 600 };
        window.DataTemplates.Add(BriveZa.ViewLocator.Instance);
        window.Content = manager;
        window.Show();

        var key = account.SWExchangeInfo.KeyDTO;
        // Of the three returned values only the algo is used; it is nullable, hence the
        // null-forgiving operator below.
        var (_, algo, _) = await desk.Get<IExecutionAlgoHelper>().InstantiateSessionAlgo(ExecutionAlgoName.WickCatcher, key.UniqueId);
        var created = await algo!.Create(new WickCatcherParams
        {
            ApiKeyDTO = key, SymbolSW = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW,
            OrderSide = OrderSide.Buy, TotalOrderQuantity = 0.01m, StalkDistance = 0.01m, PriceSensitivity = 0.001m, TimeIntervalSeconds = 30,
        }, OrderCreationSource.Manual);
        // If creation fails, its ErrorMessage becomes the assertion's failure message.
        Assert.True(created.Success, created.ErrorMessage);
        await algo.Start();

        // The texts shown in each of the grid's rows.
        string[][] Rows() => window.GetVisualDescendants().OfType<CustomTreeDataGridRow>().Select(row => row.GetVisualDescendants()
            .OfType<TextBlock>().Where(t => t.IsEffectivelyVisible && !string.IsNullOrEmpty(t.Text)).Select(t => t.Text!).ToArray()).ToArray();
        // SingleOrDefault throws if two rows match, so the started algo must appear exactly once.
        string[]? Row() => Rows().SingleOrDefault(texts => texts.Contains(ExecutionAlgoName.WickCatcher.ToString()) && texts.Contains("BTC/USDT"));
        await TradingDesk.Eventually(() =>
        {
            // The UI jobs run inside each poll so posted grid updates are applied between checks;
            // the wait allows up to 30 seconds.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            return Row() is not null;
        }, "The algo manager's grid does not show the started algo's row.", seconds: 30);
        // A live algo's row, every cell drawn by its view.
        Assert.DoesNotContain("historical", Row()!);
        Assert.DoesNotContain(Row()!, t => t.StartsWith("No Cell"));
        // Stopped so the desk, which the whole collection shares, is not left with a running algo.
        await algo.Stop(AlgorithmStopReason.StoppedByManual);
    }
}
