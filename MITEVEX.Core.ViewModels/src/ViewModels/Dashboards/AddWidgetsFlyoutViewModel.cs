/*
 * Runs a dashboard's "add widgets" palette: a WrapDock inside its own RootDock shows the available
 * widget descriptors, filtered by search text and category and sorted by title. When the factory
 * reports that a descriptor was initialised or moved in a dock other than the palette, a
 * materialization is posted to the dispatcher. That step resolves the real widget from the service
 * provider, puts it in the descriptor's dock and removes the descriptor. With the one-of-each
 * limit, a used descriptor goes to InUseWidgets and returns to the palette when its widget is
 * deleted; without the limit, a fresh descriptor replaces it. Call AddWidgetInfo first, bracket
 * each showing with PrepareForOpen and ReleaseAfterClose, and call Dispose to detach the factory
 * handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Core.Events;
using Dock.Model.Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.ViewModels.ViewModels.Docking;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public partial class AddWidgetsFlyoutViewModel : ViewModelBase, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly WrapDock _wrapDock;
    private readonly IFactory _factory;
    /// <summary>
    /// Set by the moved handler for any dockable and cleared when a widget removal is seen, so a
    /// posted removal callback can tell that a move followed and skip returning the descriptor.
    /// </summary>
    private bool _dockableMoveOperation;
    /// <summary>
    /// True while MaterializeWidget runs, so the removed handler ignores the removals it performs
    /// itself.
    /// </summary>
    private bool _isMaterializing;
    /// <summary>
    /// True from a widget removal until its posted callback runs; init events in that window are
    /// only counted for HasAvailableWidgets.
    /// </summary>
    private bool _isRemoving;
    /// <summary>
    /// Sorted by title; the palette shows only the subset that passes MatchesFilter.
    /// </summary>
    private readonly List<WidgetInfoViewModel> _availableWidgets = [];
    /// <summary>
    /// Holds one descriptor per widget type; later entries for the same type overwrite earlier
    /// ones.
    /// </summary>
    private readonly Dictionary<Type, WidgetInfoViewModel> _widgetCatalog = [];
    /// <summary>
    /// Keeps a second event for the same descriptor from posting another materialization before the
    /// first one runs.
    /// </summary>
    private readonly HashSet<WidgetInfoViewModel> _pendingMaterialization = [];
    /// <summary>
    /// Passed as the activate flag from the init handler, so widgets initialised before Initialise
    /// is called are not made active.
    /// </summary>
    private bool _isInitialised;
    private bool _isOpen;

    [ObservableProperty]
    private bool _showSearchAndCategories;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _selectedCategory = "All";

    /// <summary>
    /// Stops RefreshFilter from starting again while it is already rebuilding the palette.
    /// </summary>
    private bool _isRefreshingFilter;

    /// <summary>
    /// Each name except "All" matches a value that GetWidgetCategories can return.
    /// </summary>
    public List<string> Categories { get; } = ["All", "Trading", "Charts", "Portfolio"];

    /// <summary>
    /// Throws InvalidOperationException if the root dock, or the palette after InitLayout, has no
    /// factory.
    /// </summary>
    public AddWidgetsFlyoutViewModel(IRootDock rootDock, IServiceProvider serviceProvider, bool limitWidgetsToOneOfEach = true)
    {
        LimitWidgetsToOneOfEach = limitWidgetsToOneOfEach;
        _serviceProvider = serviceProvider;

        InUseWidgets = [];

        // The palette uses the dashboard's factory and dock group, so the same factory events
        // cover both layouts.
        var (layout, wrapDock) = CreateLayout(rootDock.Factory ?? throw new InvalidOperationException(), rootDock.DockGroup!);
        Layout = layout;
        _wrapDock = wrapDock;
        _factory = wrapDock.Factory ?? throw new InvalidOperationException();
        _factory.DockableRemoved += FactoryOnDockableRemoved;
        _factory.DockableMoved += FactoryOnDockableMoved;
        _factory.DockableInit += FactoryOnDockableInit;
    }

    partial void OnSearchTextChanged(string value)
    {
        RefreshFilter();
    }

    partial void OnSelectedCategoryChanged(string value)
    {
        RefreshFilter();
    }

    /// <summary>
    /// A descriptor whose owner is not the palette has been dropped elsewhere.
    /// </summary>
    private void FactoryOnDockableInit(object? sender, DockableInitEventArgs e)
    {
        if (!_isRemoving && e.Dockable is WidgetInfoViewModel init && !ReferenceEquals(init.Owner, _wrapDock))
        {
            if (LimitWidgetsToOneOfEach)
            {
                _wrapDock.VisibleDockables?.Remove(init);
                _availableWidgets.Remove(init);
                if (_isOpen && !InUseWidgets.Contains(init))
                {
                    init.IsInUse = true;
                    AddInUseAlphabetical(init);
                }
                ScheduleMaterialization(init, _isInitialised, replaceAvailableWidget: false);
            }
            else
            {
                ScheduleMaterialization(init, _isInitialised, replaceAvailableWidget: true);
            }
        }
        else if (e.Dockable is not WidgetInfoViewModel && e.Dockable is WidgetViewModel widget && widget.WidgetInfo == null)
        {
            widget.WidgetInfo = _widgetCatalog.GetValueOrDefault(widget.GetType());
        }

        InvalidateAvailable();
    }

    /// <summary>
    /// Replaces the palette, both lists and the catalog. Two items of one type both stay available,
    /// but only the last is kept in the catalog.
    /// </summary>
    public void AddWidgetInfo(IEnumerable<WidgetInfoViewModel> widgetInfo)
    {
        _wrapDock.VisibleDockables = _factory.CreateList<IDockable>();
        _availableWidgets.Clear();
        InUseWidgets.Clear();
        _widgetCatalog.Clear();

        foreach (var item in widgetInfo)
        {
            item.DockGroup = _wrapDock.DockGroup;
            item.IsInUse = false;
            _widgetCatalog[item.WidgetType] = item;
            AddAvailableWidgetAlphabetical(item);
        }

        RefreshFilter();
        _factory.InitLayout(_wrapDock);
    }

    public void Initialise()
    {
        _isInitialised = true;
    }

    public IDock Layout { get; }

    public ObservableCollection<WidgetInfoViewModel> InUseWidgets { get; }

    [ObservableProperty]
    private bool _hasAvailableWidgets;

    /// <summary>
    /// Counts only descriptors currently in the palette, so a filter that hides everything makes
    /// this false.
    /// </summary>
    private void InvalidateAvailable()
    {
        HasAvailableWidgets = _wrapDock.VisibleDockables?.OfType<WidgetInfoViewModel>().Any() ?? false;
    }

    /// <summary>
    /// The work is posted so that a Moved event raised before the callback runs can cancel it.
    /// Without the limit InUseWidgets stays empty, so the callback returns early.
    /// </summary>
    private void FactoryOnDockableRemoved(object? sender, DockableRemovedEventArgs e)
    {
        if (!_isMaterializing && e.Dockable is WidgetViewModel widget && widget.WidgetInfo is WidgetInfoViewModel widgetInfo)
        {
            _isRemoving = true;
            _dockableMoveOperation = false;
            PlatformServices.Dispatcher.Post(() =>
            {
                try
                {
                    if (_dockableMoveOperation || !InUseWidgets.Contains(widgetInfo))
                        return;

                    InUseWidgets.Remove(widgetInfo);
                    widgetInfo.IsInUse = false;
                    AddAvailableWidgetAlphabetical(widgetInfo);
                    RefreshFilter();
                }
                finally
                {
                    _isRemoving = false;
                }
            });
        }
    }

    /// <summary>
    /// Dragging a descriptor out of the palette is handled like the init case, except that the new
    /// widget is always activated.
    /// </summary>
    private void FactoryOnDockableMoved(object? sender, DockableMovedEventArgs e)
    {
        _dockableMoveOperation = true;
        if (e.Dockable is WidgetInfoViewModel widgetInfo && !ReferenceEquals(widgetInfo.Owner, _wrapDock))
        {
            if (LimitWidgetsToOneOfEach)
            {
                _availableWidgets.Remove(widgetInfo);
                if (_isOpen && !InUseWidgets.Contains(widgetInfo))
                {
                    widgetInfo.IsInUse = true;
                    AddInUseAlphabetical(widgetInfo);
                }
                ScheduleMaterialization(widgetInfo, activate: true, replaceAvailableWidget: false);
            }
            else
            {
                ScheduleMaterialization(widgetInfo, activate: true, replaceAvailableWidget: true);
            }
        }
    }

    /// <summary>
    /// HashSet.Add returns false for a descriptor already pending; the finally block clears the
    /// entry even when materialization throws.
    /// </summary>
    private void ScheduleMaterialization(WidgetInfoViewModel widgetInfo, bool activate, bool replaceAvailableWidget)
    {
        if (!_pendingMaterialization.Add(widgetInfo))
            return;

        PlatformServices.Dispatcher.Post(() =>
        {
            try
            {
                if (MaterializeWidget(widgetInfo, activate) && replaceAvailableWidget)
                    ReplaceAvailableWidgetAfterMaterialization(widgetInfo);
            }
            finally
            {
                _pendingMaterialization.Remove(widgetInfo);
            }
        });
    }

    /// <summary>
    /// Drops the dragged descriptor and any other available descriptor of the same type, then
    /// registers a new instance in the catalog so later lookups by type find it.
    /// </summary>
    private void ReplaceAvailableWidgetAfterMaterialization(WidgetInfoViewModel widgetInfo)
    {
        _wrapDock.VisibleDockables?.Remove(widgetInfo);
        var availableInstance = _availableWidgets.FirstOrDefault(x => x.WidgetType == widgetInfo.WidgetType);
        if (availableInstance is not null)
        {
            _availableWidgets.Remove(availableInstance);
            _wrapDock.VisibleDockables?.Remove(availableInstance);
        }
        else
            _availableWidgets.Remove(widgetInfo);

        var available = widgetInfo.CreateAvailableInstance();
        available.DockGroup = _wrapDock.DockGroup;
        available.Factory = widgetInfo.Factory;
        _widgetCatalog[available.WidgetType] = available;
        AddAvailableWidgetAlphabetical(available);
        RefreshFilter();
    }

    /// <summary>
    /// Returns false without changes if the descriptor no longer sits in its owner's
    /// VisibleDockables. GetRequiredService throws for an unregistered type, which is logged, and a
    /// resolved object that is not a WidgetViewModel just gives false.
    /// </summary>
    private bool MaterializeWidget(WidgetInfoViewModel widgetInfo, bool activate)
    {
        _isMaterializing = true;

        try
        {
            if (widgetInfo.Owner is IDock vm && vm.VisibleDockables?.Contains(widgetInfo) == true)
            {
                if (_serviceProvider.GetRequiredService(widgetInfo.WidgetType) is WidgetViewModel widget)
                {
                    widget.WidgetInfo = widgetInfo;
                    widget.Title = widgetInfo.Title;
                    widget.DockGroup = widgetInfo.DockGroup;

                    // The descriptor is initialised with its widget before the widget is placed in
                    // the dock.
                    widgetInfo.Initialise(widget);

                    // Add the material widget to the same location as the available widget
                    _factory.AddDockable(vm, widget);

                    // Remove the available widget
                    _factory.RemoveDockable(widgetInfo, false);

                    if (activate)
                    {
                        _factory.SetActiveDockable(widget);
                    }
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            Logger?.Log(LogLevel.Error, ex, $"Failed to initialize widget: {widgetInfo.Title}");
        }
        finally
        {
            _isMaterializing = false;
        }

        return false;
    }

    /// <summary>
    /// Lower-bound binary search: with [Alpha, Gamma] and "Beta", mid 1 sets hi to 1, mid 0 sets lo
    /// to 1, so Beta is inserted at 1. Equal titles go before existing ones.
    /// </summary>
    private void AddInUseAlphabetical(WidgetInfoViewModel widgetInfo)
    {
        var title = widgetInfo.Title;
        var comparer = StringComparer.CurrentCultureIgnoreCase;

        int lo = 0, hi = InUseWidgets.Count;
        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            var cmp = comparer.Compare(InUseWidgets[mid].Title, title);
            if (cmp < 0)
                lo = mid + 1;
            else
                hi = mid;
        }

        InUseWidgets.Insert(lo, widgetInfo);
    }

    /// <summary>
    /// The factory initialises the new root, which the constructor relies on when it reads the
    /// palette's Factory.
    /// </summary>
    private (IDock layout, WrapDock wrapDock) CreateLayout(IFactory factory, string dockGroup)
    {
        var wrapDock = new WrapDock()
        {
            DockGroup = dockGroup,
            Orientation = Orientation.Horizontal,
            IsCollapsable = false,
        };

        IDock result = new RootDock()
        {
            DockGroup = dockGroup,
            Id = "DashboardRoot",
            Title = "Home",
            ActiveDockable = wrapDock,
            VisibleDockables = factory.CreateList<IDockable>(wrapDock),
            Window = new NullWindow()
        };

        factory.InitLayout(result);

        return (result, wrapDock);
    }

    /// <summary>
    /// Clearing _isInitialised means widgets initialised later are not activated. A returned
    /// descriptor is skipped if one of its type is already available, so no type is listed twice.
    /// </summary>
    public void Reset()
    {
        _isInitialised = false;

        var inUse = InUseWidgets.ToArray();
        foreach (var widgetInfo in inUse)
        {
            InUseWidgets.Remove(widgetInfo);
            widgetInfo.IsInUse = false;
            if (_availableWidgets.Any(widget => widget.WidgetType == widgetInfo.WidgetType))
                continue;

            AddAvailableWidgetAlphabetical(widgetInfo);
        }

        RefreshFilter();
    }

    /// <summary>
    /// Only adds types not already in the catalog; existing entries are kept as they are.
    /// </summary>
    public void AddMissingAvailableWidgets(Dictionary<Type, WidgetInfoViewModel> widgets)
    {
        foreach (var widgetInfo in widgets.Values.Where(widgetInfo => !_widgetCatalog.ContainsKey(widgetInfo.WidgetType)))
        {
            _widgetCatalog[widgetInfo.WidgetType] = widgetInfo;
            AddAvailableWidgetAlphabetical(widgetInfo);
        }

        RefreshFilter();
    }

    /// <summary>
    /// Rebuilds both lists from the catalog. Without the limit the type set is empty, so every
    /// descriptor is listed as available.
    /// </summary>
    public void PrepareForOpen(IEnumerable<Type> widgetTypesInUse)
    {
        _isOpen = true;

        var inUseTypes = LimitWidgetsToOneOfEach ? widgetTypesInUse.ToHashSet() : [];

        _availableWidgets.Clear();
        InUseWidgets.Clear();

        foreach (var widgetInfo in _widgetCatalog.Values)
        {
            widgetInfo.IsInUse = inUseTypes.Contains(widgetInfo.WidgetType);
            if (widgetInfo.IsInUse)
                AddInUseAlphabetical(widgetInfo);
            else
                AddAvailableWidgetAlphabetical(widgetInfo);
        }

        RefreshFilter();
    }

    /// <summary>
    /// Leaves the available list and the palette unchanged; only in-use tracking is cleared.
    /// </summary>
    public void ReleaseAfterClose()
    {
        _isOpen = false;
        foreach (var item in InUseWidgets)
            item.IsInUse = false;
        InUseWidgets.Clear();
    }

    public bool LimitWidgetsToOneOfEach { get; }

    private void AddAvailableWidgetAlphabetical(WidgetInfoViewModel dockable)
    {
        var title = dockable.Title;
        var comparer = StringComparer.CurrentCultureIgnoreCase;

        int lo = 0, hi = _availableWidgets.Count;
        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            var cmp = comparer.Compare(_availableWidgets[mid].Title, title);
            if (cmp < 0)
                lo = mid + 1;
            else
                hi = mid;
        }

        _availableWidgets.Insert(lo, dockable);
    }

    /// <summary>
    /// Case-sensitive substring tests on the type name. "TradingViewChart" gets Trading and Charts
    /// but not Portfolio, because Trading excludes it. "PositionChart" gets Charts and Portfolio,
    /// and a name with no keyword gets Portfolio alone.
    /// </summary>
    private IEnumerable<string> GetWidgetCategories(Type type)
    {
        var categories = new List<string>();
        var name = type.Name;
        if (name.Contains("TradeTicket") || name.Contains("Orderbook") || name.Contains("Algo") ||
            name.Contains("Watchlist") || name.Contains("Link") || name.Contains("RecentTrades") || name.Contains("TradingViewChart"))
            categories.Add("Trading");

        if (name.Contains("Chart") || name.Contains("Distribution"))
            categories.Add("Charts");

        if (!categories.Contains("Trading") && (categories.Count == 0 ||
            name.Contains("Balance") || name.Contains("Position") || name.Contains("Order") ||
            name.Contains("Exposure") || name.Contains("Risk") || name.Contains("Info")))
            categories.Add("Portfolio");

        return categories;
    }

    /// <summary>
    /// Under "Portfolio", Balances, Orders and Positions come first in that order, so [Exposure,
    /// Positions, Balances] sorts to Balances, Positions, Exposure; otherwise titles are compared
    /// by culture, ignoring case.
    /// </summary>
    private int CompareWidgets(WidgetInfoViewModel x, WidgetInfoViewModel y)
    {
        if (SelectedCategory == "Portfolio")
        {
            var xIsPortfolio = x.Title is "Balances" or "Orders" or "Positions";
            var yIsPortfolio = y.Title is "Balances" or "Orders" or "Positions";
            if (xIsPortfolio && !yIsPortfolio) return -1;
            if (!xIsPortfolio && yIsPortfolio) return 1;
            if (xIsPortfolio && yIsPortfolio)
            {
                var xOrder = x.Title switch { "Balances" => 0, "Orders" => 1, "Positions" => 2, _ => 3 };
                var yOrder = y.Title switch { "Balances" => 0, "Orders" => 1, "Positions" => 2, _ => 3 };
                return xOrder.CompareTo(yOrder);
            }
        }

        return StringComparer.CurrentCultureIgnoreCase.Compare(x.Title, y.Title);
    }

    /// <summary>
    /// With search and categories hidden, every descriptor passes whatever SearchText or
    /// SelectedCategory hold.
    /// </summary>
    private bool MatchesFilter(WidgetInfoViewModel w)
    {
        if (!ShowSearchAndCategories)
            return true;

        if (SelectedCategory != "All" && !GetWidgetCategories(w.WidgetType)
            .Contains(SelectedCategory, StringComparer.OrdinalIgnoreCase))
            return false;

        // The title match is an ordinal, case-insensitive substring test, and a null title fails
        // it.
        if (!string.IsNullOrWhiteSpace(SearchText) &&
            (w.Title?.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
            return false;

        return true;
    }

    /// <summary>
    /// Does nothing if the palette has no list. Otherwise it takes every descriptor out of the
    /// palette and adds back the filtered, sorted ones, leaving other dockables where they are.
    /// </summary>
    private void RefreshFilter()
    {
        if (_isRefreshingFilter)
            return;

        if (_wrapDock.VisibleDockables == null)
            return;

        _isRefreshingFilter = true;
        try
        {
            foreach (var visible in _wrapDock.VisibleDockables.OfType<WidgetInfoViewModel>().ToList())
                _factory.RemoveDockable(visible, false);

            var filtered = _availableWidgets.Where(MatchesFilter).ToList();
            filtered.Sort(CompareWidgets);

            foreach (var widget in filtered)
                _factory.AddDockable(_wrapDock, widget);

            InvalidateAvailable();
        }
        finally
        {
            _isRefreshingFilter = false;
        }
    }

    /// <summary>
    /// Detaches the three handlers attached in the constructor.
    /// </summary>
    public void Dispose()
    {
        _factory.DockableRemoved -= FactoryOnDockableRemoved;
        _factory.DockableMoved -= FactoryOnDockableMoved;
        _factory.DockableInit -= FactoryOnDockableInit;
    }
}
