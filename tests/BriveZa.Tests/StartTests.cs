using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriveZa.DevTools.ViewModels.SimExchange;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Authentication;
using MITEVEX.ViewModels.ViewModels.Authentication.Login;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.Views.Authentication;
using MITEVEX.Views.Views.Orders;
using MITEVEX.Views.VirtualDataGrid.Cells.Views;
using MITEVEX.WebService.Models;
using OtpNet;
using ReactiveUI.Binding.Builder;
using SignInService;
using VirtualGrid.Avalonia.Controls;

[assembly: AvaloniaTestApplication(typeof(BriveZa.Tests.StartTests))]
// One application for the tests: the program is started once, as it starts once.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace BriveZa.Tests;

public class StartTests
{
    private const string Email = "ada@example.com";
    private static readonly string Secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
    private static IServiceProvider _services = null!;
    private static SignInState _signIn = null!;
    private static readonly ClassicDesktopStyleApplicationLifetime Desktop = new();

    /// <summary>
    /// The program's own services and Avalonia set-up (Program.Initialize, Program.BuildAvaloniaApp)
    /// on the headless platform, pointed at the sign-in stand-in and its user as the README's start
    /// command does.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var signInService = SignInServiceApp.Build(["--port", "0", "--user", $"{Email}:{Secret}"]);
        signInService.StartAsync().GetAwaiter().GetResult();
        _signIn = signInService.Services.GetRequiredService<SignInState>();
        var url = signInService.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Environment.SetEnvironmentVariable("ONLINE_CHECK_URL", url + "/getRequiredTermsOfService");

        // As Program.Main does before it builds the services.
        MITEVEX.Engine.Settings.EngineStatics.NodeId = -1;
        var rxAppBuilder = RxBindingBuilder.CreateReactiveUIBindingBuilder();
        rxAppBuilder.WithCoreServices();
        rxAppBuilder.BuildApp();

        _services = Program.Initialize();
        var settings = _services.GetRequiredService<IEngineSettingsService>();
        settings.UpdateTo(settings.GetEngineSettingsClone() with { WebServiceBaseAddress = url });
        // Set up with the desktop lifetime, as StartWithClassicDesktopLifetime does (the headless
        // session's set-up call takes none), so App.OnFrameworkInitializationCompleted makes the
        // sign-in window its main window.
        var builder = Program.BuildAvaloniaApp(_services).UseHeadless(new AvaloniaHeadlessPlatformOptions());
        typeof(AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(builder, Desktop);
        return builder;
    }

    [AvaloniaFact]
    public async Task Start_signs_in_to_the_main_window_where_a_DMA_window_places_a_SimExchange_order_the_orders_grid_shows()
    {
        var signInWindow = Assert.IsType<AuthenticationWindow>(Desktop.MainWindow);
        signInWindow.Show();

        // This computer signed in before; the user types the address and the authenticator's code.
        var userService = _services.GetRequiredService<IUserService>();
        _signIn.AddComputer(Email, "Desk", _services.GetRequiredService<IDeviceIdBuilder>().GetCurrentDevice(await userService.GetDeviceComponents()));
        var login = Assert.IsType<LoginViewModel>(((AuthenticationViewModel)signInWindow.DataContext!).CurrentView);
        await Until(() => login.LoginData.CanLogin, "The sign-in window did not get ready.");
        login.LoginData.Email = Email;
        await ((EnterEmailViewModel)login.LoginStageViewModel).NavigateNextCommand.ExecuteAsync(null);
        var enterCode = Assert.IsType<EnterOTPViewModel>(login.LoginStageViewModel);
        ((EnterAuthenticatorCodeViewModel)enterCode.SelectedEnterOTP).RawAuthenticatorCode = new Totp(Base32Encoding.ToBytes(Secret)).ComputeTotp();
        await Until(() => Desktop.MainWindow is MainWindow { IsVisible: true } && !signInWindow.IsVisible, "Signing in did not open the main window.");
        var mainWindow = Desktop.MainWindow!;

        // A SimExchange account in a new key file (the file dialog's part), loaded as the app loads a key.
        var keys = _services.GetRequiredService<KeyFileManager>();
        await keys.New(Path.Combine(Path.GetTempPath(), $"StartTestKeys-{Guid.NewGuid():N}.json"));
        var key = await keys.AddKey(new ApiKeyFullDTO { ExchangeName = ExchangeName.SimExchange, Site = ExchangeSite.Test, AccountName = "Sim", Id = "simulated", Secret = "simulated" });
        var subway = _services.GetRequiredService<SubWay>();
        await subway.LoadKey(key);
        var spot = (await subway.GetBob(ExchangeName.SimExchange, ExchangeSite.Test)).GetSWInstruments().Single(i => i.SymbolExchange == "BTCUSDT");

        // The main window's DMA window on the SimExchange's BTC/USDT: a limit buy far below the
        // market, confirmed.
        var dma = await Until(() => DataContexts<DMAViewModel>(mainWindow).FirstOrDefault(), "The main window shows no DMA window.");
        await dma.InstrumentRequested(ExchangeName.SimExchange, spot.SymbolSW, key.UniqueId);
        var ticket = await Until(() => DataContexts<TradeTicketViewModel>(mainWindow).FirstOrDefault(t => t.Tickets.TicketData?.SelectedInstrument?.Instrument?.SymbolSW == spot.SymbolSW),
            "The DMA window's trade ticket did not take the instrument.");
        ticket.Tickets.SelectedTradeTicket = ticket.Tickets.TradeTickets.OfType<LimitOrderTicketViewModel>().Single();
        ticket.Tickets.TicketData!.SelectedBuySell = BuySell.Buy;
        ticket.Tickets.TicketData.QuantityDefault = 0.01m;
        ticket.Tickets.TicketData.LimitPrice = 1000m;
        var trade = ticket.TradeCommand.ExecuteAsync(null);
        Click(mainWindow, await Until(() => Visible<Button>(mainWindow).FirstOrDefault(b => b.Name == "YesButton"), "The trade confirmation was not shown."));
        await trade;

        // The DMA window's orders tab lists the order that the account now holds.
        subway.TryGetSWExchangeInternal(key.UniqueId, out var account);
        var placed = Assert.Single(account!.GetOrders());
        Click(mainWindow, Visible<ToolTabStripItem>(mainWindow).Single(t => t.DataContext is OrdersWidgetViewModel));
        await Until(() => Visible<OrdersGridView>(mainWindow).Any(grid => grid.GetVisualDescendants().OfType<TreeDataGridRow>()
            .Any(row => row.IsEffectivelyVisible && row.DataContext is SWOrderDTOViewModel order && order.Id == placed.Id)), "The orders grid did not show the placed order.");

        // The order's price cell draws its price, and its edit button amends the price on the exchange.
        mainWindow.Width = 4000; // wide enough for the grid to realise its price column
        var priceCell = await Until(() => Visible<EditableCurrencyCellView>(mainWindow).FirstOrDefault(), "The orders grid shows no price cell.");
        await Until(() => priceCell.GetVisualDescendants().OfType<DecimalBlock>().Single().GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.IsEffectivelyVisible && t.Text == "1000"), "The price cell does not show the order's price.");
        Click(mainWindow, Visible<Button>(priceCell).Single(b => b.Name == "PART_EditButton"));
        var edit = await Until(() => priceCell.GetVisualDescendants().OfType<Popup>().SingleOrDefault(p => p.IsOpen)?.Child, "The price cell's edit button opened no editor.");
        edit.GetVisualDescendants().OfType<NumericUpDown>().Single().Value = 1100m;
        Click(Visible<Button>(edit).Single(b => b.Name == "PART_Accept"));
        Click(await Until(() => Desktop.Windows.SelectMany(Visible<Button>).FirstOrDefault(b => b.Name == "YesButton"), "The amendment was not asked to be confirmed."));
        await Until(() => account.GetOrders().Single().Price == 1100m, "The order's price was not amended on the exchange.");

        // The DMA window's layout, saved as the program saves it, comes back: every widget in it was
        // created (a widget left as its catalogue placeholder can't be read back).
        var serializer = _services.GetRequiredService<IDockSerializer>();
        Assert.NotNull(serializer.Deserialize<IRootDock>(serializer.Serialize(dma.Layout!)));
    }

    [AvaloniaFact]
    public async Task The_Sim_Exchange_dev_tool_s_setup_tab_lists_a_new_instrument_on_the_simulated_exchange()
    {
        // The tool as the DevTools side bar makes it; its instrument picker takes the simulated
        // exchange's default instrument; the user renames the symbol and its base currency (the
        // program names an instrument by its currencies).
        var tool = _services.GetRequiredService<DevToolsSimExchangeViewModel>();
        await _services.GetRequiredService<InstrumentSelectionService>().Select(ExchangeName.SimExchange);
        await Until(() => tool.SetupTab.CanAddInstrument, "The setup tab took no instrument.");
        tool.SetupTab.SymbolExchange = "DEVUSDT";
        tool.SetupTab.InstrumentEditor.BaseCurrency = "DEV";
        tool.SetupTab.AddInstrumentCommand.Execute(null);

        var bob = await _services.GetRequiredService<SubWay>().GetBob(ExchangeName.SimExchange, ExchangeSite.Live);
        await Until(() => bob.GetSWInstruments().Any(i => i.SymbolExchange == "DEVUSDT"), "The simulated exchange does not list the added instrument.");
    }

    private static IEnumerable<T> Visible<T>(Visual root) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().Where(v => v.IsEffectivelyVisible);

    private static void Click(Control control) => Click((TopLevel)control.GetVisualRoot()!, control);

    private static void Click(TopLevel window, Control control)
    {
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static IEnumerable<T> DataContexts<T>(Visual root) =>
        root.GetVisualDescendants().OfType<StyledElement>().Select(e => e.DataContext).OfType<T>().Distinct();

    /// <summary>
    /// Lets the windows lay out and the services answer until the value is there.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> value, string what)
    {
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            if (value() is { } found && !Equals(found, false))
            {
                return found;
            }
        }
        throw new TimeoutException(what);
    }

    private static Task Until(Func<bool> condition, string what) => Until<object>(() => condition() ? true : null, what);
}
