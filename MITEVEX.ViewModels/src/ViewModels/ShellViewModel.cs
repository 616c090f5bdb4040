/*
 * Builds the main window's shell from services resolved through the dependency-injection provider:
 * banner, help, premium button, task-manager monitor, a sidebar whose items point at their content
 * view models, and a command set. The constructor hands the commands object the finished sidebar
 * items and an observable of the sign-in state. It also points the loaded-exchanges grid's
 * instrument request at one of those commands. Sign-in state follows the credentials service
 * through an event whose handler posts updates to the UI dispatcher, while guest-or-trial status
 * is also mirrored from the premium button. Dispose detaches the event and the binding before
 * disposing the owned children.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dock.Model.Controls;
using Dock.Model.Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.Services.Toasts;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Banner;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.ViewModels.ViewModels.Help;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.ViewModels.ViewModels.Portfolio;
using MITEVEX.ViewModels.ViewModels.PremiumButton;
using MITEVEX.ViewModels.ViewModels.SideBar;
using MITEVEX.ViewModels.ViewModels.System;
using MITEVEX.ViewModels.ViewModels.TaskManager;
using MITEVEX.ViewModels.ViewModels.Trade;
using MITEVEX.ViewModels.ViewModels.User;
using MITEVEX.ViewModels.ViewModels.WelcomeGift;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels;
using ReactiveUI;

public partial class ShellViewModel : ViewModelBase, IDisposable
{

    private readonly TradeViewModel _trade;
    private readonly PortfolioViewModel _portfolio;
    private readonly IServiceProvider _provider;
    private readonly LoadedExchangesViewModel _loadedExchangesViewModel;
    private readonly ApiKeySideBarItemViewModel _apiKeysSideBarItem;
    private readonly IDisposable _premiumButtonSubscription;

    /// <summary>
    /// Written from two places, the premium button binding and the sign-in event handler, so
    /// whichever runs last decides the value.
    /// </summary>
    [ObservableProperty]
    bool isGuestOrTrial;

    [ObservableProperty]
    public partial bool IsUserSignedIn { get; private set; }

    public string SuccessfullRegisteredEmail { get; set; }

    public ShellViewModel(BannerViewModel banner, FeedbackPanelViewModel feedbackPanel, IAppUpdater appUpdater, IServiceProvider provider, ApiKeyWithExchangeSource apiKeyWithExchangeSource, HelpViewModel help, ITabManager tabManager)
    {
        Banner = banner;
        FeedbackPanel = feedbackPanel;
        Help = help;
        // Resolved once so the same instance feeds both the sidebar constructor and the debug-only
        // Dev Tools item.
        var devTools = provider.GetRequiredService<DevToolsSideBarViewModel>();
        SideBar = new SideBarViewModel(appUpdater, devTools);
        PremiumButton = new PremiumButtonViewModel();
        
        // Each monitor is resolved by its snapshot and status type pair and passed, with this
        // shell, to the task-manager monitor.
        var bufferNanny = provider.GetRequiredService<INanny<BufferSnapshots, NannyStatus>>();
        var internetNanny = provider.GetRequiredService<INanny<InternetHealthSnapshot, InternetStatus>>();
        var systemNanny = provider.GetRequiredService<INanny<SystemPerformanceSnapshot, NannyStatus>>();
        var timeNanny = provider.GetRequiredService<INanny<TimeDataSnapshot, NannyStatus>>();
        var rateNanny = provider.GetRequiredService<INanny<RateLimitSnapshot, RateLimitStatus>>();
        var stabilityNanny = provider.GetRequiredService<INanny<StabilitySnapshots, NannyStatus>>();
        TaskManagerMonitor = new TaskManagerMonitorViewModel(this, tabManager, bufferNanny, internetNanny, systemNanny, timeNanny, rateNanny, stabilityNanny);

        _provider = provider;
        _portfolio = provider.GetRequiredService<PortfolioViewModel>();
        _trade = provider.GetRequiredService<TradeViewModel>();

        _loadedExchangesViewModel = provider.GetRequiredService<LoadedExchangesViewModel>();
        
        // Kept in a field rather than added inline so Dispose can release it.
        _apiKeysSideBarItem = new ApiKeySideBarItemViewModel("API Keys", "iconKeys", _loadedExchangesViewModel, apiKeyWithExchangeSource);
        SideBar.Items.Add(_apiKeysSideBarItem);

        // The order of these Add calls is the order of the sidebar: API Keys first, then these
        // five, with Dev Tools last in debug builds.
        SideBar.Items.Add(new SideBarItemViewModel("Portfolio", "iconPortfolio", _portfolio));
        SideBar.Items.Add(new SideBarItemViewModel("Trade", "iconTrade", _trade));
        SideBar.Items.Add(new SideBarItemViewModel("User", "iconUser", provider.GetRequiredService<UserFlyoutViewModel>()));
        SideBar.Items.Add(new SideBarItemViewModel("System", "iconSystem", provider.GetRequiredService<SystemViewModel>()));
        SideBar.Items.Add(new SideBarItemViewModel("Help", "iconHelp", provider.GetRequiredService<HelpViewModel>()));

        if (BuildConfigStatics.IsDebug)
            SideBar.Items.Add(new SideBarItemViewModel("Dev Tools", "iconDevTools", devTools));

        // Created only after every item is added so the commands receive the complete list;
        // WhenAnyValue emits the current IsUserSignedIn and then each later change.
        Commands = new ShellViewModelCommands(this, tabManager, SideBar.Items, this.WhenAnyValue(x=>x.IsUserSignedIn), provider.GetRequiredService<IToastService>());

        // Needs Commands to exist already; Dispose clears this reference before disposing the
        // exchanges view model.
        _loadedExchangesViewModel.RequestInstrumentCommand = Commands.AddNewDMAFromGrid;

        // Initial state is read synchronously here; later changes arrive through the event
        // subscribed at the end of the constructor.
        IsUserSignedIn = DesktopServices.Credentials.SignedInUser != null;

        _premiumButtonSubscription = this.PremiumButton.WhenAnyValue(x => x.IsGuestOrTrial)
                                                       .BindTo(this, x => x.IsGuestOrTrial);

        DesktopServices.Credentials.OnSignedInUserChanged += Credentials_OnSignedInUserChanged;
    }

    [ObservableProperty]
    public partial DocumentDock? Document { get; protected set; }

    public void SetDocumentDock(IDocumentDock documentDock)
    {
        // The as cast yields null for any dock that is not a DocumentDock, which clears Document
        // instead of throwing.
        Document = documentDock as DocumentDock;
    }

    private void Credentials_OnSignedInUserChanged(object? sender, EventArgs e)
    {
        try
        {
            // Post queues the update so property-change notifications are raised on the UI thread;
            // the catch covers only failures while posting, not exceptions thrown later inside the
            // queued lambda.
            PlatformServices.Dispatcher.Post(() =>
            {
                IsUserSignedIn = DesktopServices.Credentials.SignedInUser != null;
                // The null-conditional makes a signed-out state count as not guest: null compared
                // with true gives false.
                IsGuestOrTrial = DesktopServices.Credentials.SignedInUser?.IsGuest() == true;
            });

        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, "Credentials_OnSignedInUserChanged");
        }
    }

    /// <summary>
    /// Passes SuccessfullRegisteredEmail, so that property must be set before this runs.
    /// </summary>
    protected async Task ShowWelcomeGiftDialog()
        => await WelcomeGiftViewModel.Show(_provider, SuccessfullRegisteredEmail);

    public BannerViewModel Banner { get; }
    public FeedbackPanelViewModel FeedbackPanel { get; }
    public SideBarViewModel SideBar { get; }
    public HelpViewModel Help { get; }
    public ShellViewModelCommands Commands { get; }
    public PremiumButtonViewModel PremiumButton { get; }
    public TaskManagerMonitorViewModel TaskManagerMonitor { get; }

    public void SetContextAsHostWindow()
    {
        Commands.IsHost = true;
        SideBar.IsHostWindow = true;
        // Matches by title text; if no item is titled Trade, the current selection is left
        // unchanged.
        var trade = SideBar.Items.FirstOrDefault(x => x.Title == "Trade");
        if (trade != null)
            SideBar.SelectedItem = trade;
    }

    bool _disposed;

    public virtual void Dispose()
    {
        // The flag turns repeated calls into no-ops, so children are never disposed twice.
        if (_disposed)
            return;
        _disposed = true;

        // Detaching the event and the binding first stops callbacks from touching children that
        // are about to be disposed.
        DesktopServices.Credentials.OnSignedInUserChanged -= Credentials_OnSignedInUserChanged;
        _premiumButtonSubscription.Dispose();

        _loadedExchangesViewModel.RequestInstrumentCommand = null;
        _apiKeysSideBarItem.Dispose();
        _loadedExchangesViewModel.Dispose();

        ((IDisposable)_trade).Dispose();
        ((IDisposable)_portfolio).Dispose();

        Commands.Dispose();
        SideBar.Dispose();
        PremiumButton.Dispose();
        TaskManagerMonitor.Dispose();
    }
}
