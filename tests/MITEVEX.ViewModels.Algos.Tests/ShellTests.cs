/*
 * Adds the shell's view models to the shared program fixture, then drives the main window's view
 * model through its hotkeys, its saved layout and its dashboards. The first test to call Start
 * builds and initialises the one MainViewModel and keeps it in a static field, so every later test
 * here works on the same layout and sees the tabs earlier tests opened. Press looks up a key
 * binding by its shortcut, waits until its CanExecute matches what the test expects, and runs it
 * only when it should run. Tabs finds the "MainTabs" document dock in whichever layout it is
 * given.
 */
using Avalonia.Headless.XUnit;
using Dock.Model.Controls;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.Balances;
using MITEVEX.ViewModels.ViewModels.Banner;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.Docking;
using MITEVEX.ViewModels.ViewModels.Feedback;
using MITEVEX.ViewModels.ViewModels.Help;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.ViewModels.ViewModels.LogViewer;
using MITEVEX.ViewModels.ViewModels.Portfolio;
using MITEVEX.ViewModels.ViewModels.Servers;
using MITEVEX.ViewModels.ViewModels.System;
using MITEVEX.ViewModels.ViewModels.Trade;
using MITEVEX.ViewModels.ViewModels.User;
using MITEVEX.ViewModels.ViewModels.Watchlist;

namespace MITEVEX.ViewModels.Algos.Tests;

public sealed partial class ProgramFixture
{
    /// <summary>
    /// Fills the partial method the fixture calls inside Start, so these registrations exist before
    /// the provider is built.
    /// </summary>
    partial void AddShell(ServiceCollection services)
    {
        // IBillingCredentials is forwarded to the CredentialsManager registration instead of
        // getting a type of its own, so both names resolve through that one registration.
        services.AddSingleton<IBillingCredentials>(provider => provider.GetRequiredService<MITEVEX.Engine.Credentials.CredentialsManager>());
        // As a singleton, MainViewModel is the same object every time fixture.Get is called. The
        // transient document view models below give a new instance for each tab that is opened.
        services.AddSingleton<MainViewModel>();
        services.AddTransient<ShellViewModel>();
        services.AddSingleton<BannerViewModel>();
        services.AddTransient<FeedbackPanelViewModel>();
        services.AddSingleton<FeedbackViewModel>();
        services.AddSingleton<DevToolsSideBarViewModel>();
        services.AddSingleton<HelpViewModel>();
        services.AddTransient<LogsViewModel>();
        services.AddTransient<SystemViewModel>();
        services.AddTransient<ServersViewModel>();
        services.AddTransient<UserFlyoutViewModel>();
        services.AddTransient<TradeViewModel>();
        services.AddTransient<PortfolioViewModel>();
        services.AddTransient<LoadedExchangesViewModel>();
        services.AddSingleton<DashboardManager>();
        services.AddSingleton<DashboardTemplateManager>();
        // Scoped, but resolved here from the root provider, so it acts as one instance for the
        // provider's whole life.
        services.AddScoped<InstrumentLinkManager>();
        services.AddTransient<InstrumentLinkDashboardViewModel>();
        services.AddTransient<DmaDashboardInfoViewModel>();
        services.AddTransient<DMAViewModel>();
        services.AddTransient<BalancesDocumentViewModel>();
        services.AddTransient<BalancesGridViewModel>();
        services.AddSingleton<BalancesDTOSource>();
        services.AddTransient<AlgoManagerDocumentViewModel>();
        services.AddTransient<AlgoManagerViewModel>();
        services.AddTransient<AutomationsDocumentViewModel>();
        services.AddTransient<AutomationsViewModel>();
        services.AddTransient<WatchlistDocumentViewModel>();
    }
}

/// <summary>
/// The main window's shell as the program starts it (its layout loaded through the program's dock
/// factory), driven by its hotkeys, sidebar and dashboards.
/// </summary>
[Collection(ProgramCollection.Name)]
public class ShellTests(ProgramFixture fixture)
{
    /// <summary>
    /// Static because xUnit makes a new ShellTests for each test. An instance field would start a
    /// second shell in every test.
    /// </summary>
    private static MainViewModel? _main;

    /// <summary>
    /// The main window's view model as the program starts it, once for these tests.
    /// </summary>
    private async Task<MainViewModel> Start()
    {
        // Tests in one collection run one after another, so no two tests reach this check at the
        // same time.
        if (_main == null)
        {
            var main = fixture.Get<MainViewModel>();
            await main.PreInitializeAsync();
            main.Initialize();
            // The layout can be set by work posted to the dispatcher. Eventually runs those jobs
            // and checks every 20 ms, so one second gives it 50 tries.
            await ProgramFixture.Eventually(() => main.Layout != null, "The main window's layout did not load.", seconds: 1);
            _main = main;
        }
        return _main;
    }

    /// <summary>
    /// Distinct removes the same dock found more than once. Single then throws if there is no
    /// MainTabs dock or more than one distinct one.
    /// </summary>
    private IDocumentDock Tabs(IRootDock layout) =>
        fixture.Get<DockFactory>().Find(layout, d => d?.Id == "MainTabs").OfType<IDocumentDock>().Distinct().Single();

    /// <summary>
    /// As the main window's key bindings press a shortcut (a binding whose command can't run does nothing).
    /// </summary>
    private static async Task Press(MainViewModel main, ShellShortcut shortcut, bool enabled = true)
    {
        // Single throws unless exactly one binding carries this shortcut.
        var info = main.Commands.KeyBindingInfos.Single(k => k.Shortcut == shortcut);
        var parameter = new ShellCommandParameter(info.CommandParameter, () => main);
        // With enabled false, this waits until the command refuses the parameter and nothing is
        // executed. The call fails after the default 10 seconds if CanExecute never matches.
        await ProgramFixture.Eventually(() => info.Command.CanExecute(parameter) == enabled, $"The {shortcut} hotkey is not {(enabled ? "on" : "off")}.");
        if (enabled)
            info.Command.Execute(parameter);
    }

    [AvaloniaFact]
    public async Task Hotkeys_open_or_select_tabs_and_cycle_them_and_do_nothing_when_turned_off()
    {
        var main = await Start();
        var tabs = Tabs(main.Layout!);

        await Press(main, ShellShortcut.Algos);
        await ProgramFixture.Eventually(() => tabs.ActiveDockable is AlgoManagerDocumentViewModel, "The algos hotkey did not open the algo manager.");
        // The count is taken once the algo manager is open. The count is the same again after
        // Balances and after Algos a second time, which shows both hotkeys selected tabs already
        // open instead of adding new ones.
        int count = tabs.VisibleDockables!.Count;
        await Press(main, ShellShortcut.Balances);
        await ProgramFixture.Eventually(() => tabs.ActiveDockable is BalancesDocumentViewModel, "The balances hotkey did not select the balances tab.");
        await Press(main, ShellShortcut.Algos);
        await ProgramFixture.Eventually(() => tabs.ActiveDockable is AlgoManagerDocumentViewModel, "The algos hotkey did not select the open algo manager.");
        Assert.Equal(count, tabs.VisibleDockables!.Count);

        // Takes the tab after the active one and wraps around at the end. With 4 tabs and the
        // active one at index 3, (3 + 1) % 4 = 0 gives the first tab.
        var next = tabs.VisibleDockables[(tabs.VisibleDockables.IndexOf(tabs.ActiveDockable!) + 1) % count];
        await Press(main, ShellShortcut.NextTab);
        await ProgramFixture.Eventually(() => tabs.ActiveDockable == next, "The next-tab hotkey did not move to the next tab.");

        // Turned off in settings, the hotkeys open nothing.
        var settings = fixture.Get<IUISettingsService>();
        // The try/finally turns hotkeys back on even if the check fails, because later tests share
        // the static shell and press hotkeys.
        settings.UpdateTo(settings.GetUISettingsClone() with { HotKeysEnabled = false });
        try
        {
            await Press(main, ShellShortcut.Watchlist, enabled: false);
        }
        finally
        {
            settings.UpdateTo(settings.GetUISettingsClone() with { HotKeysEnabled = true });
        }
    }

    [AvaloniaFact]
    public async Task A_saved_layout_comes_back_with_its_tabs()
    {
        var main = await Start();
        await Press(main, ShellShortcut.Automations);
        await ProgramFixture.Eventually(() => Tabs(main.Layout!).ActiveDockable is AutomationsDocumentViewModel, "The automations hotkey did not open its tab.");
        var factory = fixture.Get<DockFactory>();

        // Writes the live layout so that LoadLayoutAsync reads it back as a separate root object.
        await factory.SaveLayout();
        // As the program's start loads it.
        var restored = await factory.LoadLayoutAsync();

        Assert.NotNull(restored);
        Assert.NotSame(main.Layout, restored);
        // Compares the sequence of tab types, in order, between the live MainTabs dock and the
        // restored one.
        Assert.Equal(Tabs(main.Layout!).VisibleDockables!.Select(d => d.GetType()), Tabs(restored).VisibleDockables!.Select(d => d.GetType()));
        Assert.Contains(Tabs(restored).VisibleDockables!, d => d is AutomationsDocumentViewModel);
        // Points the factory back at the shell's live layout, whatever the load left there, so
        // later tests act on main.Layout.
        factory.LayoutRoot = main.Layout;
    }

    [AvaloniaFact]
    public async Task A_new_dashboard_opens_in_its_tab_is_kept_and_reopens_from_the_trade_menu()
    {
        var main = await Start();
        // Single throws unless the sidebar has exactly one item titled "Trade"; its content is
        // cast to the trade menu.
        var trade = (TradeViewModel)main.SideBar.Items.Single(i => i.Title == "Trade").Content;
        var before = trade.Dashboards.ToList();

        trade.NewDashboardCommand.Execute(main);

        // Except against the earlier snapshot leaves only dashboards added by the command, and the
        // test expects exactly one.
        await ProgramFixture.Eventually(() => trade.Dashboards.Except(before).Count() == 1, "The trade menu does not list the new dashboard.");
        var dashboard = trade.Dashboards.Except(before).Single();
        var tabs = Tabs(main.Layout!);
        // Matches the tab to the new dashboard by its LayoutId.
        await ProgramFixture.Eventually(() => tabs.ActiveDockable is DMAViewModel dma && dma.LayoutId == dashboard.LayoutId, "The new dashboard did not open in its tab.");
        var tab = tabs.ActiveDockable;

        // The user goes elsewhere, then opens the dashboard from the trade menu.
        await Press(main, ShellShortcut.Balances);
        await ProgramFixture.Eventually(() => tabs.ActiveDockable is BalancesDocumentViewModel, "The balances hotkey did not select the balances tab.");
        dashboard.OpenCommand.Execute(main);
        await ProgramFixture.Eventually(() => tabs.ActiveDockable == tab, "The trade menu did not reopen the dashboard's tab.");

        // Kept for the next start, once the save the new dashboard started has been written.
        async Task<bool> Kept()
        {
            // A fresh DashboardManager reads the dashboard index from disk, as the next start
            // would. It sees the dashboard only after the save has been written.
            var kept = new DashboardManager(fixture.Get<IServiceProvider>());
            await kept.InitialiseAsync(MITEVEX.Utilities.FilePathService.FilePathService.GetLayoutFolder(), fixture.Get<MITEVEX.Utilities.FilePathService.IFilePathService>().GetDashboardIndexFileName());
            return kept.Dashboards.Any(d => d.LayoutId == dashboard.LayoutId);
        }
        // Tries up to 50 times, 100 ms apart (about 5 seconds), before the final assertion.
        for (int i = 0; i < 50 && !await Kept(); i++)
            await Task.Delay(100);
        Assert.True(await Kept(), "The new dashboard was not kept for the next start.");
    }
}
