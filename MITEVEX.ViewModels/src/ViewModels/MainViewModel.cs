/*
 * Acts as the application shell. It loads and owns the dock layout, opens tabs through the tab
 * manager and coordinates the side bar, logs panel and feedback panel. The constructor restores
 * each panel's pinned state from the UI settings and keeps later pin changes saved. It also closes
 * unpinned panels when another panel opens. Callers must await PreInitializeAsync before calling
 * Initialize, because only PreInitializeAsync fills the layout that Initialize publishes. Dispose
 * stops the subscriptions, turns off auto-save and closes every dockable.
 */
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Dock.Model;
using Dock.Model.Controls;
using Dock.Model.Core;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Binding;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.Banner;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.Docking;
using MITEVEX.ViewModels.ViewModels.Help;
using MITEVEX.ViewModels.ViewModels.LogViewer;
using MITEVEX.ViewModels.ViewModels.SideBar;
using MITEVEX.Utilities;
using MITEVEX.Utilities.FilePathService;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.ViewModels;

public partial class MainViewModel : ShellViewModel, IDisposable
{
    private const string LegacyPortfolioDashboardTypeName = "SW.ViewModels.ViewModels.Dashboards.PortfolioDashboardViewModel";
    private const string LegacyUserDashboardTypeName = "SW.ViewModels.ViewModels.Dashboards.UserDashboardViewModel";
    /// <summary>
    /// Holds the Rx subscriptions created in the constructor so that Dispose can end them all
    /// together.
    /// </summary>
    private readonly CompositeDisposable _subscriptions = new();
    private readonly ITabManager _tabManager;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;
    private readonly IFilePathService _filePathService;
    private readonly DockLayoutManager _dockLayoutManager;
    private readonly DashboardManager _dashboardManager;
    private readonly DashboardTemplateManager _dashboardTemplateManager;
    private readonly DockFactory _factory;
    private readonly IServiceProvider _provider;

    private bool _isDisposed = false;
    /// <summary>
    /// Keeps the layout loaded by PreInitializeAsync until Initialize hands it to the factory and
    /// the Layout property.
    /// </summary>
    private IRootDock? _layout;
    public static bool IsAppInShutdownProcess { get; set; } = false;

    public MainViewModel(
        IServiceProvider provider,
        ITabManager tabManager,
        DataGridConfigurationManager dataGridConfigurationManager,
        IFilePathService filePathService,
        IFactory factory,
        IAppUpdater appUpdater,
        DockLayoutManager dockLayoutManager,
        DashboardManager dashboardManager,
        DashboardTemplateManager dashboardTemplateManager,
        BannerViewModel banner,
        FeedbackPanelViewModel feedback,
        HelpViewModel help,
        ApiKeyWithExchangeSource apiKeyWithExchangeSource)
        : base(banner, feedback, appUpdater, provider, apiKeyWithExchangeSource, help, tabManager)
    {
        _provider = provider;
        _tabManager = tabManager;
        _dataGridConfigurationManager = dataGridConfigurationManager;
        _filePathService = filePathService;
        _dockLayoutManager = dockLayoutManager;
        _dashboardManager = dashboardManager;
        _dashboardTemplateManager = dashboardTemplateManager;
        // The cast throws InvalidCastException if the registered IFactory is not a DockFactory.
        _factory = (DockFactory)factory;
        _factory.DockableCountChanged += _factory_OnDockableCountChanged;
        OpenOrSelectMainWindowTabCommand = ReactiveCommand.Create<Type>(OpenOrSelectMainWindowTab);
        Logs = provider.GetRequiredService<LogsViewModel>();
        SideBar.ToggleLogsCommand = ReactiveCommand.Create(ToggleLogs);
        // Sets the starting value here, because the count handler changes HasNoTabs only when the
        // factory raises its event.
        HasNoTabs = _factory.DocumentCount == 0;
        // Panels start open only if they were saved as pinned, so an unpinned logs or feedback
        // panel starts closed.
        var pinState = ShellPinState.FromSettings(DesktopServices.UISettingsService.GetUISettingsClone());
        SideBar.RestorePinState(pinState.IsSideBarPinned);
        Logs.IsPinned = pinState.IsLogsPanelPinned;
        Logs.IsOpen = pinState.IsLogsPanelPinned;
        FeedbackPanel.IsPinned = pinState.IsFeedbackPanelPinned;
        FeedbackPanel.IsOpen = pinState.IsFeedbackPanelPinned;
        // WhenAnyValue emits the current triple at once, and Observe skips that first value.
        // Restoring the pins above therefore does not write the settings again.
        ShellPinPersistence.Observe(
                this.WhenAnyValue(x => x.SideBar.IsPinned, x => x.Logs.IsPinned, x => x.FeedbackPanel.IsPinned,
                    (sideBar, logs, e) => new ShellPinState(sideBar, logs, e)),
                DesktopServices.UISettingsService)
            .DisposeWith(_subscriptions);

        // Opening the feedback panel closes the side bar and logs panel only if they are open and
        // unpinned. Where(x => x) ignores closing, so this does not cascade.
        this.WhenAnyValue(x => x.FeedbackPanel.IsOpen)
            .Where(x => x)
            .Do(_ =>
            {
                var sideBar = SideBar;
                if (sideBar is { IsPinned: false, IsOpen: true })
                {
                    SideBar.IsOpen = false;
                }

                var logs = Logs;
                if (logs is { IsPinned: false, IsOpen: true })
                {
                    Logs.IsOpen = false;
                }
            })
            .Subscribe()
            .DisposeWith(_subscriptions);

        // Mirrors the feedback rule: opening the side bar closes the feedback and logs panels if
        // they are open and unpinned. No subscription reacts to the logs panel, so ToggleLogs
        // applies that rule itself.
        this.WhenAnyValue(x => x.SideBar.IsOpen)
            .Where(x => x)
            .Do(_ =>
            {
                var feedback = FeedbackPanel;
                if (feedback is { IsPinned: false, IsOpen: true })
                {
                    FeedbackPanel.IsOpen = false;
                }

                var logs = Logs;
                if (logs is { IsPinned: false, IsOpen: true })
                {
                    Logs.IsOpen = false;
                }
            })
            .Subscribe()
            .DisposeWith(_subscriptions);
    }

    /// <summary>
    /// e is the new dockable count, so a count of 0 is the only case that marks the shell as empty.
    /// </summary>
    private void _factory_OnDockableCountChanged(object? sender, int e)
    {
        HasNoTabs = e == 0;
    }

    public LogsViewModel Logs { get; }

    [ObservableProperty] public partial IRootDock? Layout { get; set; }

    [ObservableProperty] public partial ViewModelBase? SelectedTab { get; set; }

    [ObservableProperty] public partial ViewModelBase? CurrentContent { get; set; }

    [ObservableProperty] public partial bool HasNoTabs { get; private set; }

    public ICommand OpenOrSelectMainWindowTabCommand { get; }

    public async Task PreInitializeAsync()
    {
        try
        {
            // The dock layout manager is initialised and the legacy aliases are registered before
            // any layout is read. The template manager is awaited next. After that, dashboards,
            // grid configuration and the layout load run at the same time.
            _dockLayoutManager.Initialise(_filePathService.GetLayoutFolder());
            RegisterLegacyDashboardTypeAliases(_dockLayoutManager);
            await _dashboardTemplateManager.Initialize(
                _filePathService.GetLayoutFolder(),
                _filePathService.GetTemplatesIndexFileName());
            var layoutTask = LoadLayoutAsync();
            await Task.WhenAll(
                _dashboardManager.InitialiseAsync(_filePathService.GetLayoutFolder(), _filePathService.GetDashboardIndexFileName()),
                _dataGridConfigurationManager.InitialiseAsync(_filePathService.GetGridLayoutFilePath()),
                layoutTask);

            // layoutTask has already finished inside WhenAll, so this await only collects its
            // result.
            _layout = await layoutTask;
            // The portfolio dashboard is ensured only when the loaded layout contains a dashboard
            // whose LayoutId is the default portfolio id.
            if (_factory.Find(_layout, dockable => dockable is InstrumentLinkDashboardViewModel dashboard
                && dashboard.LayoutId == DashboardManager.DefaultPortfolioDashboardId).Any())
            {
                await _dashboardManager.EnsurePortfolioDashboardAsync();
            }
        }
        catch (Exception e)
        {
            // Exceptions are logged and not rethrown. _layout may then stay null, and Initialize
            // leaves Layout unset.
            await GlobalServices.Logger.Error(e, "PreInitializeAsync");
        }
    }

    internal static void RegisterLegacyDashboardTypeAliases(DockLayoutManager dockLayoutManager)
    {
        // Existing saved user layouts may still point at the pre-rename dashboard view-model types.
        // Keep identifiers unchanged, then route those entries through the updated shared implementation.
        dockLayoutManager.RegisterLegacyTypeAlias(LegacyPortfolioDashboardTypeName, typeof(InstrumentLinkDashboardViewModel));
        dockLayoutManager.RegisterLegacyTypeAlias(LegacyUserDashboardTypeName, typeof(InstrumentLinkDashboardViewModel));
    }

    /// <summary>
    /// Does nothing if PreInitializeAsync has not run or produced no layout. The factory
    /// initialises the layout before it is assigned to the observable Layout property.
    /// </summary>
    public void Initialize()
    {
        if (_layout is not null)
        {
            _factory.InitLayout(_layout);
            Layout = _layout;
        }
    }

    /// <summary>
    /// Any exception from loading is discarded, and a null or failed load falls back to
    /// CreateLayout. A bad saved layout therefore yields a fresh layout instead of an error.
    /// </summary>
    private async Task<IRootDock?> LoadLayoutAsync()
    {
        IRootDock? layout = null;

        try
        {
            layout = await _factory.LoadLayoutAsync();
        }
        catch (Exception)
        {
            //if we fail to load the layout, just create a new one.
        }

        layout ??= _factory.CreateLayout();
        return layout;
    }

    public void SaveLayout()
    {
        _factory.QueueSave();
    }

    public void ToggleLogs()
    {
        // The chained assignment stores the new open state as the pinned state too. A closed logs
        // panel becomes open and pinned; an open one becomes closed and unpinned. Unpinned open
        // side bar and feedback panels are then closed.
        Logs.IsOpen = Logs.IsPinned = !Logs.IsOpen;
        if (SideBar is {IsPinned: false, IsOpen: true})
        {
            SideBar.IsOpen = false;
        }

        if (FeedbackPanel is {IsPinned: false, IsOpen: true})
        {
            FeedbackPanel.IsOpen = false;
        }
    }

    public void OpenOrSelectMainWindowTab(Type tabType)
    {
        _tabManager.SelectOrCreateTab(tabType);
    }

    /// <summary>
    /// Closes floating windows of the root first, then the windows of a nested root dock if it is
    /// the first visible dockable, and finally the main layout. ToArray snapshots each window list
    /// before the close calls run.
    /// </summary>
    private void CloseAllLayouts()
    {
        if (Layout is not null)
        {
            foreach (var window in (Layout.Windows ?? []).ToArray())
            {
                if (window.Layout is not null)
                {
                    CloseLayout(window.Layout);
                }
            }

            if (Layout.VisibleDockables?.FirstOrDefault() is IRootDock rootDock)
            {
                foreach (var window in (rootDock.Windows ?? []).ToArray())
                {
                    if (window.Layout is not null)
                    {
                        CloseLayout(window.Layout);
                    }
                }
            }
            CloseLayout(Layout);
        }
    }

    private void CloseLayout(IRootDock layout)
    {
        // The always-true predicate collects every dockable in the layout, but only
        // DockableViewModel instances are closed. Setting CanCloseLastDockable on the owner lets
        // the last dockable in each dock close as well.
        foreach (var dockable in _factory.Find(layout, _ => true).OfType<DockableViewModel>().ToArray())
        {
            if (dockable.Owner is IDock dock)
            {
                dock.CanCloseLastDockable = true;
            }

            _factory.CloseDockable(dockable);
        }
    }

    /// <summary>
    /// _isDisposed makes repeat calls do nothing. Subscriptions are disposed first, so pin changes
    /// during teardown are not persisted. Auto-save is turned off before the layouts are closed.
    /// </summary>
    public override void Dispose()
    {
        if (!_isDisposed)
        {
            _isDisposed = true;
            _subscriptions.Dispose();
            Logs.Dispose();
            _factory.AutoSaveEnabled = false;
            CloseAllLayouts();
            base.Dispose();
        }
    }

    public void ShowWelcomeGift()
    {
        ShowWelcomeGiftDialog();
    }

    /// <summary>
    /// The CommunityToolkit generator calls this hook when SelectedTab changes. It copies the new
    /// tab into CurrentContent, including null.
    /// </summary>
    partial void OnSelectedTabChanged(ViewModelBase? oldValue, ViewModelBase? newValue)
    {
        CurrentContent = newValue;
    }
}

/// <summary>
/// Being a record struct gives value equality, which ShellPinPersistence relies on in
/// DistinctUntilChanged to drop repeated states.
/// </summary>
internal readonly record struct ShellPinState(
    bool IsSideBarPinned,
    bool IsLogsPanelPinned,
    bool IsFeedbackPanelPinned)
{
    public static ShellPinState FromSettings(UISettingsDTO settings)
    {
        return new ShellPinState(
            settings.IsSideBarPinned,
            settings.IsLogsPanelPinned,
            settings.IsFeedbackPanelPinned);
    }

    /// <summary>
    /// Writes only the three pin flags and leaves the other settings on the DTO as they were.
    /// </summary>
    public void ApplyTo(UISettingsDTO settings)
    {
        settings.IsSideBarPinned = IsSideBarPinned;
        settings.IsLogsPanelPinned = IsLogsPanelPinned;
        settings.IsFeedbackPanelPinned = IsFeedbackPanelPinned;
    }
}

internal static class ShellPinPersistence
{
    /// <summary>
    /// Repeated states are dropped, then the first remaining state is skipped. For example, A, A, B
    /// saves only B. Each state becomes a deferred save on a fresh settings clone, and Concat runs
    /// these saves one at a time in order. Disposing the result ends the subscription.
    /// </summary>
    public static IDisposable Observe(
        IObservable<ShellPinState> pinStates,
        IUISettingsService settingsService)
    {
        return pinStates
            .DistinctUntilChanged()
            .Skip(1)
            .Select(state => Observable.FromAsync(async cancellationToken =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var settings = settingsService.GetUISettingsClone();
                state.ApplyTo(settings);
                await settingsService.UpdateTo(settings);
                return Unit.Default;
            }))
            .Concat()
            .Subscribe();
    }
}

/// <summary>
/// Pairs a tab type with an optional dock context; TabType is not initialised here and defaults to
/// null.
/// </summary>
public class OpenTabCommandParameters
{
    public object? DockContext { get; set; }
    public Type TabType { get; set; }
}

/// <summary>
/// GetDockContext is a delegate, so the dock context is read only when a caller invokes it, and the
/// delegate itself may be null.
/// </summary>
public sealed record ShellCommandParameter(object? Argument, Func<object?>? GetDockContext);
