/*
 * Wraps the dock factory to find, cycle, select, add and remove document tabs, and re-raises the
 * factory's dockable and window events with itself as sender. Lookups go through Find, which walks
 * the layout root and then the windows owned by the root dock with id "Home", including windows
 * nested in those windows' layouts. Methods that take an optional document dock fall back to the
 * dock with id "MainTabs". The constructor casts the factory to DockFactoryBase, so a factory of
 * any other type throws InvalidCastException there.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using Dock.Model.Controls;
using Dock.Model.Core;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using Dock.Model.Core.Events;

namespace MITEVEX.Core.ViewModels.ViewModels.Documents;

public class TabManager : ITabManager
{
    #region Private Fields

    private readonly IServiceProvider _provider;
    private readonly DockFactoryBase _factory;

    #endregion
    
    #region Constructors

    public TabManager(IServiceProvider provider, IFactory factory)
    {
        _provider = provider;
        _factory = (DockFactoryBase) factory;
        
        // These subscriptions last as long as the manager; each handler below forwards its event
        // to this class's matching event.
        _factory.ActiveDockableChanged += NotifyUpdatedDMASelection;
        _factory.DockableAdded += FactoryOnDockableAdded;
        _factory.DockableRemoved += FactoryOnDockableRemoved;
        _factory.DockableClosed += FactoryOnDockableClosed;
        _factory.DockableInit += FactoryOnDockableInit;
        _factory.WindowRemoved += FactoryOnWindowRemoved;
        _factory.WindowAdded += FactoryOnWindowAdded;
    }

    #endregion

    #region Public Methods

    public void CycleTab(int direction, IDocumentDock? dock)
    {
        dock ??= GetMainTabsDock();
        if (dock?.ActiveDockable == null)
            return;

        var tabs = dock.VisibleDockables?.OfType<IDockable>().ToList();
        if (tabs == null || tabs.Count < 2)
            return;

        // Adding tabs.Count keeps the sum non-negative for a step of -1. With 3 tabs and the
        // active tab at index 0, (0 - 1 + 3) % 3 = 2, so it wraps to the last tab.
        var index = (tabs.IndexOf(dock.ActiveDockable) + direction + tabs.Count) % tabs.Count;
        dock.ActiveDockable = tabs[index];
    }

    public void CycleTab(Type type, IDocumentDock? dock)
    {
        dock ??= GetMainTabsDock();
        if (dock?.ActiveDockable == null)
            return;

        var tabs = dock.VisibleDockables?.OfType<IDockable>().ToList();
        if (tabs == null || tabs.Count < 2)
            return;

        // Matching uses the runtime type, so tabs of subclasses of type also match.
        var tabsOfType = tabs.Where(type.IsInstanceOfType).ToList();
        if (tabsOfType.Count == 0)
            return;

        var currentIndex = tabsOfType.IndexOf(dock.ActiveDockable);
        // If the active tab is not of the type, selection jumps to the first matching tab.
        // Otherwise it moves to the next match and wraps: with 2 matches and current index 1, (1 +
        // 1 + 2) % 2 = 0.
        var index = currentIndex == -1
            ? 0
            : (currentIndex + 1 + tabsOfType.Count) % tabsOfType.Count;
        dock.ActiveDockable = tabsOfType[index];
    }

    public bool TabTypeExistsOnWindow(Type type, IDocumentDock? dock)
    {
        dock ??= GetMainTabsDock();
        // Unlike CycleTab, a missing dock throws instead of returning quietly.
        if (dock == null)
            throw new InvalidOperationException();

        // Only the visible dockables of this one dock are checked, not other windows.
        var tabsOfType = dock.VisibleDockables?.OfType<IDockable>().ToList()?.Where(type.IsInstanceOfType).ToList();
        return tabsOfType != null && tabsOfType.Count > 0;
    }

    #endregion
    
    #region Private Methods

    #region Event Handlers

    private void NotifyUpdatedDMASelection(object sender, ActiveDockableChangedEventArgs e)
        => DocumentActivated?.Invoke(this, e);
    
    private void FactoryOnWindowRemoved(object sender, WindowRemovedEventArgs e)
        => WindowRemoved?.Invoke(this, e);
    
    private void FactoryOnWindowAdded(object sender, WindowAddedEventArgs e)
        => WindowAdded?.Invoke(this, e);

    private void FactoryOnDockableAdded(object sender, DockableAddedEventArgs e)
        => DocumentAdded?.Invoke(this, e);

    private void FactoryOnDockableRemoved(object sender, DockableRemovedEventArgs e)
        => DocumentRemoved?.Invoke(this, e);

    private void FactoryOnDockableClosed(object sender, DockableClosedEventArgs e)
        => DocumentClosed?.Invoke(this, e);

    private void FactoryOnDockableInit(object sender, DockableInitEventArgs e)
        => DocumentInitialised?.Invoke(this, e);

    #endregion

    /// <summary>
    /// Because this goes through Find, it can also return a "MainTabs" dock inside a floating
    /// window; the first match wins.
    /// </summary>
    private IDocumentDock? GetMainTabsDock()
        => Find(x => x.Id == "MainTabs")
            .OfType<IDocumentDock>()
            .FirstOrDefault();

    /// <summary>
    /// Throws when no layout is loaded, and returns null when no root dock has id "Home".
    /// </summary>
    private IRootDock? GetHome()
    {
        if (_factory.LayoutRoot == null)
            throw new InvalidOperationException();
        
        return _factory.Find(_factory.LayoutRoot, x => x.Id == "Home")
            .OfType<IRootDock>()
            .FirstOrDefault();
    }

    void ITabManager.SelectOrCreateTab<T>()
        => ((ITabManager) this).SelectOrCreateTab(typeof(T));

    void ITabManager.SelectOrCreateTab(Type tabType)
    {
        if (GetMainTabsDock() is not { } documentDock)
            return;
        
        ((ITabManager) this).SelectOrCreateTab(documentDock, tabType);
    }

    void ITabManager.SelectOrCreateTab<T>(IDocumentDock documentDock)
        => ((ITabManager) this).SelectOrCreateTab(documentDock, typeof(T));

    void ITabManager.SelectOrCreateTab(IDocumentDock documentDock, Type tabType)
    {
        // Find the existing tab instance or create a new one
        var existingTab = Find(x => x.GetType() == tabType).FirstOrDefault();
        // A tab is matched by exact runtime type, not by subclass. A cloneable document always
        // gets a fresh instance, so each request for that type opens another tab.
        if (existingTab == null ||
            existingTab is ICloneableDocument)
        {
            // GetRequiredService throws if tabType is not registered. If the resolved service is
            // not an IDocument, the call ends without adding anything.
            existingTab = _provider.GetRequiredService(tabType) as IDocument;
            if (existingTab == null)
                return;

            documentDock.AddDocument(existingTab);
        }
        
        // Select and activate it
        _factory.SetActiveDockable(existingTab);

        // Prefers the owner of the tab's root when that owner has a window. Failing that, it uses
        // the tab's own root if it has a window; otherwise no window is activated.
        var existingRootDock = _factory.FindRoot(existingTab);
        var parentRootDock = existingRootDock?.Owner as IRootDock;
        var targetRootDock = ((parentRootDock?.Window != null)
            ? parentRootDock
            : existingRootDock?.Window != null
                ? existingRootDock
                : null);
        
        if (targetRootDock != null)
            _factory.ActivateWindow(targetRootDock);
    }

    void ITabManager.SelectOrCreateTab<T>(IRootDock rootDock)
        => ((ITabManager) this).SelectOrCreateTab(rootDock, typeof(T));

    void ITabManager.SelectOrCreateTab(IRootDock rootDock, Type tabType)
    {
        // Uses the first document dock found under the given root; a root with no factory or no
        // document dock leaves the call doing nothing.
        if (rootDock.Factory?.FindDockable(rootDock, x => x is IDocumentDock) is not IDocumentDock documentDock)
            return;
        
        ((ITabManager) this).SelectOrCreateTab(documentDock, tabType);
    }

    bool ITabManager.TabExists<T>()
        => Find(x => x is T).Any();

    /// <summary>
    /// Only DocumentViewModel tabs are passed to the predicate.
    /// </summary>
    bool ITabManager.TabExists(Func<DocumentViewModel, bool> predicate)
        => Find(x => x is DocumentViewModel doc && predicate(doc)).Any();

    DocumentViewModel? ITabManager.FindTab(Func<DocumentViewModel, bool> predicate)
        => Find(x => x is DocumentViewModel doc && predicate(doc)).FirstOrDefault() as DocumentViewModel;

    void ITabManager.SelectTab(DocumentViewModel document)
    {
        _factory.SetActiveDockable(document);
        // Besides selecting the tab, this brings the window that holds the document forward.
        _factory.ActivateWindow(document);
    }

    void ITabManager.AddTab(DocumentViewModel document)
    {
        if (GetMainTabsDock() is not { } documentDock)
            return;
        
        documentDock.AddDocument(document);
        
        _factory.SetActiveDockable(document);
        _factory.ActivateWindow(document);
    }

    void ITabManager.AddTab(IRootDock rootDock, DocumentViewModel document)
    {
        // Same lookup as SelectOrCreateTab for a root: the document is added to the first document
        // dock under that root, or nothing happens if there is none.
        if (rootDock.Factory?.FindDockable(rootDock, x => x is IDocumentDock) is not IDocumentDock documentDock)
            return;
        
        documentDock.AddDocument(document);
        
        _factory.SetActiveDockable(document);
        _factory.ActivateWindow(document);
    }

    void ITabManager.RemoveTab(DocumentViewModel document)
        => _factory.CloseDockable(document);

    /// <summary>
    /// Throws when the document belongs to no root.
    /// </summary>
    IRootDock ITabManager.GetRootDock(DocumentViewModel document)
        => _factory.FindRoot(document) ??
           throw new InvalidOperationException();

    /// <summary>
    /// Returns a lazy sequence. It yields matches in the main layout first, then, for each window
    /// of the Home root, the matches in its layout, the nested windows of that layout that are
    /// IDockable, and the matches in those nested windows' layouts.
    /// </summary>
    private IEnumerable<IDockable> Find(Func<IDockable, bool> predicate)
    {
        // Throws before any search when no layout is loaded.
        if (_factory.LayoutRoot == null)
            throw new InvalidOperationException();
        
        var home = GetHome();
        // With no Home root, or a Home root without windows, only the main layout's matches are
        // returned.
        var homeWindows = home?.Windows ?? new List<IDockWindow>();
    
        return _factory.Find(_factory.LayoutRoot, predicate)
            .Concat(homeWindows.SelectMany(x =>
            {  
                // A window without a layout adds nothing.
                if (x.Layout == null)
                    return Array.Empty<IDockable>();

                var regularDocumentTabs = _factory.Find(x.Layout, predicate);
                var windowRoot = x.Layout;
                var windowDocumentTabs = windowRoot?.Windows?.OfType<IDockable>() ?? [];
                var windowDocumentFloatingTabs = windowRoot?.Windows?.SelectMany(w => (w.Layout == null) 
                    ? Array.Empty<IDockable>()
                    : _factory.Find(w.Layout, predicate)) ?? [];

                return regularDocumentTabs
                    .Concat(windowDocumentTabs)
                    .Concat(windowDocumentFloatingTabs);
            }));
    }

    #endregion

    #region ITabManager Implementation

    /// <summary>
    /// Each of these events is raised with this manager as sender, forwarded from the factory event
    /// of the same kind.
    /// </summary>
    public event EventHandler<ActiveDockableChangedEventArgs>? DocumentActivated;
    public event EventHandler<DockableAddedEventArgs>? DocumentAdded;
    public event EventHandler<DockableRemovedEventArgs>? DocumentRemoved;
    public event EventHandler<DockableClosedEventArgs>? DocumentClosed;
    public event EventHandler<DockableInitEventArgs>? DocumentInitialised;
    public event EventHandler<WindowRemovedEventArgs>? WindowRemoved;
    public event EventHandler<WindowAddedEventArgs>? WindowAdded;

    #endregion
}
