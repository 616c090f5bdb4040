/*
 * Builds the application's default docking layout and wires floating-window creation to the
 * injected dock factory service. CreateRootLayout nests the layout in this order: an outer root
 * dock, a "Home" root dock, a horizontal proportional dock, and one document dock. The document
 * dock holds three tabs: the portfolio dashboard, the balances document and the DMA view, which
 * opens as the active tab. Building the DMA tab also registers a Nasdaq DMA dashboard entry with
 * the dashboard manager under that view's layout id. Every dock here shares the "Documents" dock
 * group.
 */
#region

using BalancesDoc = MITEVEX.ViewModels.ViewModels.Balances.BalancesDocumentViewModel;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Avalonia;
using Dock.Model.Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.ViewModels.ViewModels.Balances;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using System.Collections.Concurrent;

#region

#endregion

#endregion

namespace MITEVEX.ViewModels.ViewModels.Docking;

public class DockFactory : DockFactoryBase
{
    /// <summary>
    /// Supplied to the base through a lambda and also used, as a string, for the outer root dock's
    /// Id.
    /// </summary>
    public static readonly Guid MainLayoutId = new("565B6B4C-FB31-441E-A769-EC5C5B2993EA");
    private IDockFactoryService _dockFactoryService;
    private DashboardManager _dashboardManager;
    private readonly IServiceProvider _provider;

    public DockFactory(IServiceProvider provider, IDockFactoryService dockFactoryService, DashboardManager dashboardManager)
        : base(provider, () => MainLayoutId)
    {
        _provider = provider;
        _dockFactoryService = dockFactoryService;
        _dashboardManager = dashboardManager;
    }

    protected override IRootDock CreateRootLayout()
    {
        // Created first so the same instance can be both a tab and the document dock's
        // ActiveDockable.
        var dmaViewModel = CreateDMADashboard();
        var portfolioDashboard = _provider.GetRequiredService<InstrumentLinkDashboardViewModel>();
        portfolioDashboard.Title = "Portfolio Dashboard";
        portfolioDashboard.SetLayoutId(DashboardManager.DefaultPortfolioDashboardId);
        var visibleDockables = CreateList<IDockable>(
            portfolioDashboard,
            _provider.GetRequiredService<BalancesDoc>(),
            dmaViewModel
        );
        // CanCloseLastDockable lets every tab be closed, while CanClose and IsCollapsable being
        // false keep the empty tab strip in the layout.
        var docDock = new DocumentDock
        {
            Id = "MainTabs",
            DockGroup = "Documents",
            CanCloseLastDockable = true,
            VisibleDockables = visibleDockables,
            EnableWindowDrag = true,
            CanCreateDocument = true,
            CanClose = false, 
            IsCollapsable = false,
            ActiveDockable = dmaViewModel
        
        } ;
        var proportionalDock = new ProportionalDock
        {
            DockGroup = "Documents", Orientation = Orientation.Horizontal,
            VisibleDockables = CreateList<IDockable>(docDock)
        };
        var homeRoot = new RootDock
        {
            Id = "Home", Title = "Home", DockGroup = "Documents", EnableGlobalDocking = false,
            ActiveDockable = proportionalDock,
            VisibleDockables = CreateList<IDockable>(proportionalDock)
        };
        // Dispatches to the override below, so the group and global-docking settings are already
        // applied here.
        var rootLayout = CreateRootDock();
        rootLayout.DockGroup = "Documents";
        rootLayout.Id = MainLayoutId.ToString();
        rootLayout.IsCollapsable = false;
        rootLayout.VisibleDockables = CreateList<IDockable>(homeRoot);
        // Points at homeRoot, the only child.
        rootLayout.DefaultDockable = rootLayout.VisibleDockables[0];
        return rootLayout;
    }
    public override void InitLayout(IDockable layout)
    {
        // Assigned before base.InitLayout runs, and replaced on each call.
        HostWindowLocator = new Dictionary<string, Func<IHostWindow>>
        {
            [nameof(IDockWindow)] = _dockFactoryService.CreateHostWindow
        };
        base.InitLayout(layout);
    }
    public override IRootDock CreateRootDock()
    {
        var rootDock = base.CreateRootDock();
        rootDock.DockGroup = "Documents";
        rootDock.EnableGlobalDocking = false;
        return rootDock;
    }
    /// <summary>
    /// Each call adds another DmaDashboardInfo entry to the dashboard manager.
    /// </summary>
    private  DMAViewModel CreateDMADashboard()
    {
        var dmaViewModel = _provider.GetRequiredService<DMAViewModel>();
        _dashboardManager.Add(
            new DmaDashboardInfo
            {
                ExchangeName = WebService.Models.ExchangeName.Nasdaq,
                LayoutId = dmaViewModel.LayoutId
            });
        return dmaViewModel;
    }
}
