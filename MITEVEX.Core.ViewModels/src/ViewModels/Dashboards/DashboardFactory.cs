/*
 * Builds and maintains the dock layout for one dashboard, and keeps every visible dockable in a
 * single dock group derived from the layout id. The constructor hooks the add, remove, move, dock
 * and undock events, so each structural change re-stamps the whole visible tree through
 * NormalizeDockGroups. CreateRootLayout wraps a fixed "Home" dock in a root dock and stores it as
 * _widgetRoot. CreateDefaultLayout passes that dock to the configuration callback. After a saved
 * layout loads, OnLayoutLoaded looks up the widget dock again by id.
 */
using Dock.Model.Core;
using Dock.Model.Core.Events;
using Dock.Model.Controls;
using Dock.Model.Avalonia.Controls;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using Microsoft.Extensions.DependencyInjection;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public class DashboardFactory : DockFactoryBase
{
    private readonly IServiceProvider _hostServices;
    /// <summary>
    /// Called with the widget dock and the widget catalog to fill in a default arrangement, and
    /// only when _widgetRoot is set.
    /// </summary>
    private readonly Action<IDock, IReadOnlyDictionary<Type, WidgetInfoViewModel>> _configureDefaultLayout;
    private readonly Action<DockableViewModel> _initialiseAction;

    protected readonly Func<Guid> _getLayoutId;
    /// <summary>
    /// The dock that receives widgets. It is set by CreateRootLayout and found again in
    /// OnLayoutLoaded, and stays null until one of them runs.
    /// </summary>
    private IDock? _widgetRoot;

    public DashboardFactory(
        IServiceProvider provider,
        Func<Guid> getLayoutId,
        Action<IDock, IReadOnlyDictionary<Type, WidgetInfoViewModel>> configureDefaultLayout,
        Action<DockableViewModel> initialiseAction)
        : base(provider, getLayoutId)
    {
        _hostServices = provider;
        _getLayoutId = getLayoutId;
        _configureDefaultLayout = configureDefaultLayout;
        _initialiseAction = initialiseAction;
        // Re-stamping after every change means a dockable that arrives from elsewhere takes on
        // this dashboard's group.
        DockableAdded += (sender, args) => NormalizeDockGroups();
        DockableRemoved += (sender, args) => NormalizeDockGroups();
        DockableMoved += (sender, args) => NormalizeDockGroups();
        DockableDocked += (sender, args) => NormalizeDockGroups();
        DockableUndocked += (sender, args) => NormalizeDockGroups();
    }

    /// <summary>
    /// Format N writes the Guid as 32 hex digits with no hyphens, so the result is "Widgets:"
    /// followed by those digits, and different layout ids give different groups.
    /// </summary>
    public static string CreateDockGroup(Guid layoutId) => $"Widgets:{layoutId:N}";

    /// <summary>
    /// Recomputed on each read, so it follows whatever id _getLayoutId returns at that moment.
    /// </summary>
    public string DockGroup => CreateDockGroup(_getLayoutId());

    public IRootDock CreateDefaultLayout(IReadOnlyDictionary<Type, WidgetInfoViewModel> widgetCatalog)
    {
        var root = CreateLayout();

        if (_widgetRoot is not null)
        {
            _configureDefaultLayout(_widgetRoot, widgetCatalog);
        }

        // Runs after the callback, so widgets the callback added also carry the group.
        NormalizeDockGroups(root, DockGroup);
        return root;
    }

    protected override void OnDockableInitialise(DockableViewModel dockable)
    {
        // The group is set before the base and the callback run, so both see the final value.
        dockable.DockGroup = DockGroup;
        base.OnDockableInitialise(dockable);
        _initialiseAction(dockable);
    }

    public IEnumerable<WidgetViewModel> GetAllWidgets()
    {
        // Searches from LayoutRoot and keeps only WidgetViewModel matches. Returns an empty
        // sequence when no layout is loaded.
        return LayoutRoot is not null
            ? Find(LayoutRoot, x => x is WidgetViewModel).OfType<WidgetViewModel>()
            : [];
    }

    protected override IRootDock CreateRootLayout()
    {
        // The fixed id "Home" lets OnLayoutLoaded find this dock again after a layout is restored.
        // It can't be closed or collapsed.
        var rootWidgetDock = new RootDock
        {
            Id = "Home",
            Title = "Home",
            DockGroup = DockGroup,
            IsCollapsable = false,
            CanDrop = true,
            CanClose = false,
            ActiveDockable = null,
            VisibleDockables = CreateList<IDockable>()
        };

        var result = CreateRootDock();
        result.IsCollapsable = false;
        result.CanDrop = true;
        result.VisibleDockables = CreateList<IDockable>();
        result.Factory = this;

        result.VisibleDockables?.Add(rootWidgetDock);
        rootWidgetDock.Owner = result;
        _widgetRoot = rootWidgetDock;

        return result;
    }

    public override void InitLayout(IDockable layout)
    {
        // The host window factory is fetched from the service provider each time a floating window
        // is needed, not when the layout is initialised.
        HostWindowLocator = new Dictionary<string, Func<IHostWindow?>>
        {
            [nameof(IDockWindow)] = () => _hostServices.GetRequiredService<IDashboardHostWindowFactory>().CreateHostWindow()
        };

        // Normalizing before base initialisation means the base sees every dockable already in
        // this group.
        NormalizeDockGroups(layout, DockGroup);
        base.InitLayout(layout);
    }

    protected override void OnLayoutLoaded()
    {
        base.OnLayoutLoaded();
        NormalizeDockGroups();

        if (LayoutRoot is not null)
        {
            // Prefers a dock with id "MainLayout" and falls back to "Home". If neither exists,
            // _widgetRoot becomes null and CreateDefaultLayout skips its callback.
            _widgetRoot = FindDockable(LayoutRoot, x => x.Id == "MainLayout") as IDock
                ?? FindDockable(LayoutRoot, x => x.Id == "Home") as IDock;
        }
    }

    public override IRootDock CreateRootDock()
    {
        var result = base.CreateRootDock();
        result.DockGroup = DockGroup;
        result.Window = new NullWindow();
        return result;
    }

    public void NormalizeDockGroups()
    {
        if (LayoutRoot is null)
        {
            return;
        }

        NormalizeDockGroups(LayoutRoot, DockGroup);
    }

    public static void NormalizeDockGroups(IDockable dockable, string dockGroup)
    {
        dockable.DockGroup = dockGroup;

        // Recurses only through VisibleDockables, so dockables kept in other collections keep
        // their old group.
        if (dockable is IDock dock && dock.VisibleDockables is not null)
        {
            foreach (var child in dock.VisibleDockables)
            {
                NormalizeDockGroups(child, dockGroup);
            }
        }
    }
}
