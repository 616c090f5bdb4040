/*
 * Backs the portfolio side-bar panel. It mirrors the dashboard manager's instrument-link
 * dashboards as view models, creates uniquely named dashboards, opens or selects document tabs,
 * and opens wallet-transfer dialogs. The constructor builds a DynamicData pipeline that fills the
 * read-only Dashboards collection. Tab-manager events recompute five flags that say which document
 * types are open. All dashboard wrappers share one EditScope, which is active only while this
 * content is active. Dispose removes the tab-manager handlers and ends the dashboard subscription.
 */
using System.Collections.ObjectModel;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Core.Events;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Core.ViewModels.ViewModels.Editing;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Balances;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.Exposures;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.ViewModels.ViewModels.Positions;
using MITEVEX.ViewModels.ViewModels.SideBar;
using MITEVEX.ViewModels.ViewModels.WalletTransfers;
using MITEVEX.Utilities;
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.Portfolio;

public partial class PortfolioViewModel :
    SideBarItemContentBase, IDisposable
{
    private readonly MITEVEX.Core.ViewModels.ViewModels.Documents.ITabManager _tabManager;
    private readonly DashboardManager _dashboardManager;
    /// <summary>
    /// Keeps the dashboard pipeline alive. Disposing it stops updates to Dashboards, and
    /// DisposeMany then disposes the wrappers.
    /// </summary>
    private readonly IDisposable? _dashboardSubscription;
    private readonly ITheCurrencyConverter _currencyConverter;

    
    /// <summary>
    /// New dashboard name needs to be in the edit mode after creation
    /// </summary>
    private EditScope DashboardNameEditScope { get; } = new EditScope(false);

    public PortfolioViewModel(IServiceProvider provider,
        MITEVEX.Core.ViewModels.ViewModels.Documents.ITabManager tabManager,
        DashboardManager dashboardManager,
        ITheCurrencyConverter currencyConverter)
    {
        _tabManager = tabManager;
        _dashboardManager = dashboardManager;
        _currencyConverter = currencyConverter;

        // Keeps only InstrumentLinkDashboardInfo items and wraps each in a view model that shares
        // DashboardNameEditScope. DisposeMany disposes a wrapper when its source info leaves the
        // manager's collection. Bind reflects the changes into the collection returned through
        // out.
        _dashboardSubscription = _dashboardManager.Dashboards
            .ToObservableChangeSet()
            .Filter(x => x is InstrumentLinkDashboardInfo)
            .Transform(x => (DashboardInfoViewModel)new InstrumentLinkDashboardInfoViewModel(provider, _tabManager, _dashboardManager,
                (InstrumentLinkDashboardInfo)x, DashboardNameEditScope))
            .DisposeMany()
            .Bind(out var dashboards)
            .Subscribe();

        Dashboards = dashboards;

        // Both commands create a dashboard. Only this one puts the new dashboard's name straight
        // into edit mode.
        NewDashboardInEditCommand = ReactiveCommand.Create<object>(dockContext => NewDashboard(dockContext,inEdit: true));
        NewDashboardCommand = ReactiveCommand.Create<object>(NewDashboard);

        // Any document or window change reruns OnDocumentCountChanged, so the IsXxxOpen flags stay
        // current. Every handler added here is removed again in Dispose.
        _tabManager.DocumentAdded += OnDocumentCountChanged;
        _tabManager.DocumentRemoved += OnDocumentCountChanged;
        _tabManager.DocumentInitialised += OnDocumentCountChanged;
        _tabManager.WindowRemoved += OnDocumentCountChanged;
        _tabManager.WindowAdded += OnDocumentCountChanged;
    }

    public ReadOnlyObservableCollection<DashboardInfoViewModel> Dashboards { get; }

    public override void OnContentActivated()
    {
        // Name editing in the dashboard wrappers follows this scope, so it is possible only while
        // the panel is activated.
        DashboardNameEditScope.SetActive(true);
    }

    public override void OnContentDeactivated()
    {
        DashboardNameEditScope.SetActive(false);
    }

    #region IsOpen properties

    /// <summary>
    /// The toolkit generates a public property for each of these fields; OnDocumentCountChanged
    /// sets each one.
    /// </summary>
    [ObservableProperty] private bool _isOrdersOpen;
    [ObservableProperty] private bool _isBalancesOpen;
    [ObservableProperty] private bool _isPositionsOpen;
    [ObservableProperty] private bool _isExposuresOpen;
    [ObservableProperty] private bool _isCompletedOrdersOpen;

    #endregion

    public ICommand NewDashboardInEditCommand { get; }
    public ICommand NewDashboardCommand { get; }

    public void NewDashboard(object dockContext)
    {
        NewDashboard(dockContext, inEdit: false);
    }

    /// <summary>
    /// Ignores which event fired and queries the tab manager again for each document type, so every
    /// flag matches the current tabs.
    /// </summary>
    private void OnDocumentCountChanged(object? sender, EventArgs e)
    {
        IsOrdersOpen = _tabManager.TabExists<OrdersDocumentViewModel>();
        IsBalancesOpen = _tabManager.TabExists<BalancesDocumentViewModel>();
        IsPositionsOpen = _tabManager.TabExists<PositionsDocumentViewModel>();
        IsExposuresOpen = _tabManager.TabExists<ExposuresDocumentViewModel>();
        IsCompletedOrdersOpen = _tabManager.TabExists<CompletedOrdersDocumentViewModel>();
    }

    private void NewDashboard(object dockContext, bool inEdit)
    {
        // Wrappers that are not InstrumentLinkDashboardInfoViewModel add an empty string, which
        // never equals a candidate name.
        var existingTitles = Dashboards.Select(x =>
                x is InstrumentLinkDashboardInfoViewModel info ? info.Title : "")
            .ToList();
        var baseName = "New Dashboard";
        var candidateName = baseName;
        var counter = 2;

        // Tries numbered suffixes starting at 2. With "New Dashboard" and "New Dashboard (2)"
        // already taken, the loop stops at "New Dashboard (3)".
        while (existingTitles.Contains(candidateName))
        {
            candidateName = $"{baseName} ({counter})";
            counter++;
        }

        var newDashboardInfo = new InstrumentLinkDashboardInfo {Title = candidateName};

        _dashboardManager.Add(newDashboardInfo);

        // Expects the constructor's pipeline to have already added a wrapper for the new info,
        // matched by LayoutId. First throws if none matches.
        var newDashboard = Dashboards.First(x => x.LayoutId == newDashboardInfo.LayoutId);

        newDashboard.OpenOrSelectDashboardTab(dockContext);

        // Opens the tab before entering edit mode, so edit mode starts on a dashboard that is
        // already shown.
        if (inEdit)
        {
            if (newDashboard is InstrumentLinkDashboardInfoViewModel linkInfo)
            {
                linkInfo.EnterEditMode();
            }
        }

    }

    [RelayCommand]
    private void OpenOrSelectTab(OpenTabCommandParameters parameters)
    {
        // A MainViewModel uses its Layout as the root dock, and a bare IRootDock is used as it is.
        // A null parameter, null TabType or any other context opens nothing.
        switch (parameters?.DockContext)
        {
            case MainViewModel mainVm when mainVm.Layout is {} root && parameters.TabType is {} mainViewTab:
                _tabManager.SelectOrCreateTab(root, mainViewTab);
                break;
            case IRootDock root when parameters.TabType is {} tabType:
                _tabManager.SelectOrCreateTab(root, tabType);
                break;
        }
        // Runs in every case, so the menu closes even when no tab was opened.
        TriggerMenuClosure();
    }

    [RelayCommand]
    private async Task OpenInternalTransfer()
    {
        try
        {
            TriggerMenuClosure();
            var walletTransfer = new InternalTransferViewModel(_currencyConverter);
            // Passes the dialog the view model's own CancellationToken, and Dispose is called only
            // after the awaited dialog completes.
            await DesktopServices.WindowDialogService.ShowDialog(
                new WindowDialogConfig
                {
                    Title = "Internal Transfer",
                    Content = walletTransfer,
                    InitialSize = _walletTransferSize,
                    CancellationToken = walletTransfer.CancellationToken
                });
            walletTransfer.Dispose();
        }
        catch (Exception ex)
        {
            // Logs the error under the command's name instead of rethrowing it from the command.
            await GlobalServices.Logger.Error(ex, nameof(OpenInternalTransfer));
        }
    }

    [RelayCommand]
    private async Task OpenSubAccountTransfer()
    {
        try
        {
            TriggerMenuClosure();
            var walletTransfer = new SubAccountTransferViewModel(_currencyConverter);
            await DesktopServices.WindowDialogService.ShowDialog(
                new WindowDialogConfig
                {
                    Title = "Sub Account Transfer",
                    Content = walletTransfer,
                    InitialSize = _walletTransferSize,
                    CancellationToken = walletTransfer.CancellationToken
                });
            walletTransfer.Dispose();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(OpenSubAccountTransfer));
        }
    }

    /// <summary>
    /// Shared initial size for both the internal and the sub-account transfer dialogs.
    /// </summary>
    private readonly DialogSize _walletTransferSize = new DialogSize(400, 500);
    void IDisposable.Dispose()
    {
        _tabManager.DocumentAdded -= OnDocumentCountChanged;
        _tabManager.DocumentRemoved -= OnDocumentCountChanged;
        _tabManager.DocumentInitialised -= OnDocumentCountChanged;
        _tabManager.WindowRemoved -= OnDocumentCountChanged;
        _tabManager.WindowAdded -= OnDocumentCountChanged;
        // The null-conditional covers the nullable field declaration, but the constructor always
        // assigns the field.
        _dashboardSubscription?.Dispose();
    }
}
