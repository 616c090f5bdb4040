/*
 * Turns the docking framework's layout events into lifecycle callbacks on dockables, and saves the
 * layout. Layout mutations feed a throttled subject that queues saves for the current layout id.
 * Three tracking sets follow, for each document dock, which tab is selected and whether that tab
 * has already received OnSelected. With them, OnSelected and OnDeselected calls come in pairs
 * across activation, initial load, and undock/redock moves. Helpers built on reflection and
 * recursive tree walks produce a text summary of windows, tabs and widgets for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Core.Events;
using Dock.Model.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.Services.Platform;

namespace MITEVEX.Core.ViewModels.ViewModels.Docking;

/// <summary>
/// Subclasses supply the concrete root through CreateRootLayout. Everything else, including event
/// wiring and save throttling, is set up in the constructor and works on whatever LayoutRoot
/// currently holds.
/// </summary>
public abstract class DockFactoryBase : Factory
{
    private readonly IServiceProvider _provider;
    /// <summary>
    /// Supplies the id of the layout that counts as current. It is read again on each save check,
    /// each layout creation and each load, so changes to it take effect without rebuilding the
    /// factory.
    /// </summary>
    private readonly Func<Guid> _getLayoutId;
    /// <summary>
    /// Each layout mutation, plus each auto-save tick, pushes a Unit here. The throttled pipeline
    /// built in the constructor turns these into QueueSave calls.
    /// </summary>
    private readonly Subject<Unit> _layoutChanged;
    private readonly DockLayoutManager _saveManager;
    /// <summary>
    /// Maps each tracked document dock to the handler last recorded as its selection; null means
    /// nothing is recorded. A dock that is absent from this map is ignored by
    /// OnActiveDockableChanged.
    /// </summary>
    private readonly Dictionary<IDocumentDock, IDockableEventHandlers?> _documentDockSelections = new();
    /// <summary>
    /// Docks absent from this set silently absorb their next active change as the baseline, with no
    /// callbacks fired. This keeps spurious selection notifications from firing while a layout is
    /// being built.
    /// </summary>
    private readonly HashSet<IDocumentDock> _documentDockHasInitialSelection = new();
    /// <summary>
    /// A dock is in this set only while its recorded selection has received OnSelected.
    /// OnDeselected is therefore sent only to a handler that was actually selected.
    /// </summary>
    private readonly HashSet<IDocumentDock> _documentDockSelectionNotified = new();
    /// <summary>
    /// Records the document dock each undocked dockable belonged to before the move, so
    /// OnDockableDocked can refresh the old owner's selection once the move completes.
    /// </summary>
    private readonly Dictionary<IDockable, IDocumentDock?> _pendingUndockOwners = new();

    /// <summary>
    /// Holds the handler that last received OnFocused, so it can be told OnLostFocus when focus
    /// moves elsewhere.
    /// </summary>
    private IDockableEventHandlers? _currentFocusedDockable;
    private bool _isInitializingLayout;
    /// <summary>
    /// Counter rather than flag: each undock increments it and each dock decrements it, and
    /// active-change tracking is skipped while it is above zero.
    /// </summary>
    private int _suppressSelectionChanges;
    
    /// <summary>
    /// Only gates QueueSave; the explicit SaveLayout methods save regardless of this setting.
    /// </summary>
    public bool AutoSaveEnabled { get; set; } = true;
    
    public DockFactoryBase(IServiceProvider provider, Func<Guid> getLayoutId)
    {
        _provider = provider;
        _getLayoutId = getLayoutId;
        _saveManager = provider.GetRequiredService<DockLayoutManager>();
        _layoutChanged = new Subject<Unit>();
        // Throttle waits for 40 ms with no new signal before emitting, so a burst of
        // add/move/activate events during one drag yields a single QueueSave, which then runs on
        // the UI scheduler.
        _layoutChanged.Throttle(TimeSpan.FromMilliseconds(40)).ObserveOn(ReactiveUI.RxApp.MainThreadScheduler).Do(_ =>
        {
            QueueSave();
        }).Subscribe();
        FocusedDockableChanged += OnFocusedDockableChanged;
        DockableClosing += OnDockableClosing;
        DockableClosed += OnDockableClosed;
        DockableInit += OnDockableInit;
        DockableAdded += OnDockableAdded;
        // Handlers on one event run in subscription order, so for an added dockable the lifecycle
        // callbacks in OnDockableAdded run before the save signal and count refresh.
        DockableAdded += OnLayoutChanged;
        DockableRemoved += OnLayoutChanged;
        DockableMoved += OnLayoutChanged;
        DockableDocked += OnDockableDocked;
        DockableUndocked += OnDockableUndocked;
        ActiveDockableChanged += OnLayoutChanged;
        ActiveDockableChanged += OnActiveDockableChanged;
    }

    /// <summary>
    /// Keeps per-dock selection callbacks in step with activation. Example: dock D shows tabs A and
    /// B, A is recorded and notified; activating B calls A.OnDeselected, records B, calls
    /// B.OnSelected and keeps D notified. If the new tab is not among D's visible dockables, it is
    /// recorded but not told, and D is marked not notified.
    /// </summary>
    private void OnActiveDockableChanged(object? sender, ActiveDockableChangedEventArgs e)
    {
        // While InitLayout runs, or while an undock/dock move is in flight, activation changes are
        // transient; the selection is settled afterwards by seeding or by ApplySelectionForDock.
        if (_isInitializingLayout)
            return;

        if (_suppressSelectionChanges > 0)
            return;

        var documentDock = FindOwnerDocumentDock(e.Dockable);
        if (documentDock is null)
            return;

        if (!_documentDockSelections.TryGetValue(documentDock, out var previous))
            return;

        // The first change after a dock is registered during initialisation only sets the
        // baseline. No callback fires, and the dock is marked not notified so no later
        // OnDeselected goes to this baseline.
        if (!_documentDockHasInitialSelection.Contains(documentDock))
        {
            _documentDockSelections[documentDock] = e.Dockable as IDockableEventHandlers;
            _documentDockHasInitialSelection.Add(documentDock);
            _documentDockSelectionNotified.Remove(documentDock);
            return;
        }

        var next = e.Dockable as IDockableEventHandlers;
        if (next is null)
            return;

        // Both visibility checks run against the dock's current VisibleDockables, so a previous
        // tab that has already been removed from the dock gets no OnDeselected.
        bool wasInsideActiveLayout = previous is IDockable previousDockable &&
                                     documentDock.VisibleDockables?.Contains(previousDockable) == true;
        bool isInsideActiveLayout = next is IDockable nextDockable &&
                                    documentDock.VisibleDockables?.Contains(nextDockable) == true;

        if (ReferenceEquals(previous, next))
            return;

        if (wasInsideActiveLayout &&
            _documentDockSelectionNotified.Contains(documentDock) &&
            previous is not null)
            previous.OnDeselected();

        _documentDockSelections[documentDock] = next;

        if (isInsideActiveLayout)
        {
            next.OnSelected();
            _documentDockSelectionNotified.Add(documentDock);
        }
        else
        {
            _documentDockSelectionNotified.Remove(documentDock);
        }
    }

    /// <summary>
    /// New document docks are registered for selection tracking. Inside InitLayout they start
    /// without a baseline so their first activation is absorbed; outside it they count as baselined
    /// so the next activation fires callbacks right away.
    /// </summary>
    private void OnDockableAdded(object? sender, DockableAddedEventArgs e)
    {
        if (e.Dockable is IDocumentDock documentDock)
        {
            _documentDockSelections.TryAdd(documentDock, null);
            if (_isInitializingLayout)
            {
                _documentDockHasInitialSelection.Remove(documentDock);
                _documentDockSelectionNotified.Remove(documentDock);
            }
            else
            {
                _documentDockHasInitialSelection.Add(documentDock);
                _documentDockSelectionNotified.Remove(documentDock);
            }
        }

        // Any added dockable that implements the handler interface is told OnOpened here,
        // independent of the init-time OnOpened in OnDockableInit.
        if (e.Dockable is IDockableEventHandlers d)
        {
            d.OnOpened();
        }
    }

    /// <summary>
    /// Completes the move begun in OnDockableUndocked: releases one level of suppression, then
    /// refreshes selection on the dock the item left and on the dock it landed in. Either may be
    /// null and is then skipped.
    /// </summary>
    private void OnDockableDocked(object? sender, DockableDockedEventArgs e)
    {
        if (_suppressSelectionChanges > 0)
            _suppressSelectionChanges--;

        IDocumentDock? oldOwner = null;
        if (e.Dockable is not null && _pendingUndockOwners.TryGetValue(e.Dockable, out var recordedOwner))
        {
            oldOwner = recordedOwner;
            _pendingUndockOwners.Remove(e.Dockable);
        }

        var newOwner = FindOwnerDocumentDock(e.Dockable);

        // The old owner goes first, so its newly exposed active tab is selected before the moved
        // item is selected in its new dock.
        ApplySelectionForDock(oldOwner);
        ApplySelectionForDock(newOwner);
    }

    /// <summary>
    /// Starts a move. The owner is looked up while the dockable still sits in its old tree, and if
    /// it was that dock's recorded selection the record is cleared without OnDeselected. The
    /// suppression counter is raised even when no owner is found, and OnDockableDocked lowers it
    /// again.
    /// </summary>
    private void OnDockableUndocked(object? sender, DockableUndockedEventArgs e)
    {
        if (e.Dockable is null)
            return;

        _suppressSelectionChanges++;
        _pendingUndockOwners[e.Dockable] = FindOwnerDocumentDock(e.Dockable);

        var d = e.Dockable as IDockableEventHandlers;
        if (d is not null)
        {
            var documentDock = FindOwnerDocumentDock(e.Dockable);
            if (documentDock is null)
                return;

            if (_documentDockSelections.TryGetValue(documentDock, out var active) &&
                ReferenceEquals(active, d))
            {
                _documentDockSelections[documentDock] = null;
                _documentDockSelectionNotified.Remove(documentDock);
            }
        }
    }

    public IRootDock? LayoutRoot { get; set; }

    /// <summary>
    /// Cached value kept by UpdateDockableCount; reading it does not walk the layout.
    /// </summary>
    public int DocumentCount => _documentCount;

    /// <summary>
    /// Raised only when the recomputed count differs from the cached one, with the new count as
    /// argument.
    /// </summary>
    public event EventHandler<int>? DockableCountChanged;

    protected DockLayoutManager SaveManager => _saveManager;
    /// <summary>
    /// Only queues a save when the root's Id matches the current layout id. A root that carries
    /// another Id, such as one loaded from a template, is not written over the current layout by
    /// automatic saves.
    /// </summary>
    public void QueueSave()
    {
        if (LayoutRoot is not null && AutoSaveEnabled)
        {
            var currentId = _getLayoutId();
            if (currentId.ToString() == LayoutRoot.Id)
                _saveManager.QueueSave(LayoutRoot);
        }
    }
    
    /// <summary>
    /// Queues the root and then awaits the manager's SaveAsync, so the write completes even when
    /// AutoSaveEnabled is false or the root Id differs from the current id.
    /// </summary>
    public async Task SaveLayout()
    {
        if (LayoutRoot is null)
            return;

        _saveManager.QueueSave(LayoutRoot);
        await _saveManager.SaveAsync();
    }
    
    /// <summary>
    /// When a different target guid is given, the root is saved once under that guid and once under
    /// its own Id. The Id is restored in finally, so a failed first save does not leave the root
    /// relabelled. A null guid, or one equal to the current Id, gives a single save.
    /// </summary>
    public async Task SaveLayoutAndTemplate(Guid? saveAsGuid)
    {
        if (LayoutRoot is null)
            return;

        if (saveAsGuid is not null && saveAsGuid.ToString()! != LayoutRoot.Id)
        {
            var originalId = LayoutRoot.Id;
            LayoutRoot.Id = saveAsGuid.Value.ToString();
            try
            {
                await SaveLayout();
            }
            finally
            {
                LayoutRoot.Id = originalId;
            }
        }

        await SaveLayout();
    }

    /// <summary>
    /// The created root is stamped with the current layout id, which lets QueueSave accept it.
    /// </summary>
    public override IRootDock? CreateLayout()
    {
        LayoutRoot = CreateRootLayout();
        LayoutRoot.Id = _getLayoutId().ToString();
        return LayoutRoot;
    }

    /// <summary>
    /// The flag is visible to OnDockableRemoved during the base split and is reset in finally, so
    /// an exception does not leave later removals flushing the dispatcher.
    /// </summary>
    public override void SplitToWindow(IDock? dock, IDockable? dockable, double x, double y, double width, double height)
    {
        _isSplittingToWindow = true;
        try
        {
            base.SplitToWindow(dock, dockable, x, y, width, height);
        }
        finally
        {
            _isSplittingToWindow = false;
        }
    }

    /// <summary>
    /// During a split to a new window, queued dispatcher jobs run synchronously before the base
    /// removal continues; at other times removal goes straight to the base.
    /// </summary>
    public override void OnDockableRemoved(IDockable dockable)
    {
        if (_isSplittingToWindow)
        {
            PlatformServices.Dispatcher.RunJobs();
        }

        base.OnDockableRemoved(dockable);
    }

    /// <summary>
    /// The base init fires DockableInit and DockableAdded for the whole tree while the flag is set.
    /// Seeding then discards that state and records each dock's actual ActiveDockable, and
    /// TriggerInitialSelections sends the first OnSelected calls. The order matters, since seeding
    /// needs the initialised tree.
    /// </summary>
    public override void InitLayout(IDockable layout)
    {
        _isInitializingLayout = true;
        try
        {
            base.InitLayout(layout);
            SeedDocumentDockSelections(layout);
            TriggerInitialSelections();
        }
        finally
        {
            _isInitializingLayout = false;
        }
    }

    /// <summary>
    /// Loads the requested layout, or the current one when no id is given. The root is relabelled
    /// with the current id after OnLayoutLoaded and the count refresh, so a layout loaded from
    /// another id is afterwards treated as, and saved as, the current layout.
    /// </summary>
    public virtual async Task<IRootDock?> LoadLayoutAsync(Guid? layoutId = null)
    {
        var root = await SaveManager.LoadAsync(layoutId ?? _getLayoutId(), _provider);
        if (root is not null)
        {
            var id = _getLayoutId();
            LayoutRoot = root;
            OnLayoutLoaded();
            UpdateDockableCount();
            root.Id = id.ToString();
            return root;
        }

        return null;
    }

    /// <summary>
    /// Builds the text report. The main window comes first, then each host window numbered from 1,
    /// each listing the distinct tabs of its own document docks, with '*' marking the active tab
    /// and dashboard widgets listed by title or type name. A recursive hierarchy dump follows.
    /// </summary>
    public string GetDockStateSummary(IRootDock? layout = null)
    {
        var root = layout ?? LayoutRoot;
        if (root is null)
            return "No dock layout loaded.";

        var windows = new List<(string Title, IDockable? Layout)> { ("MainWindow", root) };
        var hostIndex = 1;
        foreach (var hostWindowLayout in EnumerateHostWindowLayouts(root))
            windows.Add(($"HostWindow {hostIndex++}", hostWindowLayout));

        var sb = new StringBuilder();
        sb.AppendLine($"Windows ({windows.Count}):");

        for (var w = 0; w < windows.Count; w++)
        {
            var (title, windowDockable) = windows[w];
            // The per-window walk does not enter floating windows, so a tab appears under the
            // window that actually hosts it; Distinct removes a dockable reachable through more
            // than one dock.
            var tabs = EnumerateDocumentDocksForWindow(windowDockable)
                .SelectMany(documentDock => documentDock.VisibleDockables ?? Array.Empty<IDockable>())
                .Distinct()
                .ToList();

            sb.AppendLine(title);
            sb.AppendLine($"   Tabs ({tabs.Count}):");

            foreach (var tab in tabs)
            {
                var isActive = tab.Owner is IDocumentDock ownerDock &&
                               ownerDock.ActiveDockable == tab;
                var tabTitle = GetDiagnosticTabTitle(tab, withWidgets: false);
                sb.AppendLine($"   {tabTitle}{(isActive ? "*" : string.Empty)}");
                if (tab is DashboardViewModel dashboardTab)
                {
                    var widgets = dashboardTab.GetWidgets().ToList();
                    sb.AppendLine($"      Widgets ({widgets.Count}):");
                    foreach (var widget in widgets)
                    {
                        var widgetTitle = string.IsNullOrWhiteSpace(widget.Title)
                            ? widget.GetType().Name
                            : widget.Title;
                        sb.AppendLine($"      {widgetTitle}");
                    }
                }
            }

            if (w < windows.Count - 1)
                sb.AppendLine();
        }

        // Deep dump with DockGroup information
        sb.AppendLine();
        sb.AppendLine("Detailed Dockable Hierarchy with DockGroups:");
        DumpDockable(root, sb, "");

        return sb.ToString();
    }

    /// <summary>
    /// Writes one line per dockable and indents two spaces per level. Children come from
    /// VisibleDockables only; a root's floating windows are listed after its children, with their
    /// layouts indented one level further.
    /// </summary>
    private static void DumpDockable(IDockable dockable, StringBuilder sb, string indent)
    {
        var type = dockable.GetType().Name;
        var title = dockable.Title ?? string.Empty;
        var id = dockable.Id ?? string.Empty;
        var dockGroup = dockable.DockGroup ?? "<null>";
        
        sb.AppendLine($"{indent}- {type} [Title='{title}', Id='{id}', DockGroup='{dockGroup}']");

        // If it's a dock, recurse into visible dockables.
        if (dockable is IDock dock && dock.VisibleDockables is not null)
        {
            foreach (var child in dock.VisibleDockables)
            {
                DumpDockable(child, sb, indent + "  ");
            }
        }

        if (dockable is IRootDock root && root.Windows is not null)
        {
            foreach (var window in root.Windows)
            {
                sb.AppendLine($"{indent}  [Window: '{window.Title ?? string.Empty}']");
                if (window.Layout is not null)
                {
                    DumpDockable(window.Layout, sb, indent + "    ");
                }
            }
        }
    }

    protected virtual void OnLayoutLoaded()
    {

    }
    
    private int _documentCount;
    private bool _isSplittingToWindow;

    /// <summary>
    /// Counts only the visible dockables of the first document dock FindDockable returns, so
    /// documents in other document docks or floating windows are not included; no root or no
    /// document dock gives 0.
    /// </summary>
    private int GetDocumentCount()
    {
        if (LayoutRoot is not null)
        {
            if (this.FindDockable(LayoutRoot,
                    x => x is IDocumentDock) is IDocumentDock documentDock)
            {
                return documentDock.VisibleDockables?.Count ?? 0;
            }
        }

        return 0;
    }
    
    protected void UpdateDockableCount()
    {
        var documentCount = GetDocumentCount();

        if (documentCount != _documentCount)
        {
            _documentCount = documentCount;
            DockableCountChanged?.Invoke(this, DocumentCount);
        }
    }
    
    protected abstract IRootDock CreateRootLayout();
    
    /// <summary>
    /// Hook for subclasses, called once per view model, right after its OnInitialized and only
    /// while IsInitialized was false.
    /// </summary>
    protected virtual void OnDockableInitialise(DockableViewModel dockable)
    {
    }
    
    /// <summary>
    /// Registers document docks in the same way as OnDockableAdded. For view models, IsInitialized
    /// is read before OnInitialized runs, so both the init callbacks and OnOpened fire only on the
    /// first init of a given instance.
    /// </summary>
    private void OnDockableInit(object? sender, DockableInitEventArgs e)
    {
        if (e.Dockable is IDocumentDock documentDock)
        {
            _documentDockSelections.TryAdd(documentDock, null);
            if (_isInitializingLayout)
            {
                _documentDockHasInitialSelection.Remove(documentDock);
                _documentDockSelectionNotified.Remove(documentDock);
            }
            else
            {
                _documentDockHasInitialSelection.Add(documentDock);
                _documentDockSelectionNotified.Remove(documentDock);
            }
        }

        if (e.Dockable is DockableViewModel model)
        {
            if (model is IDockableEventHandlers d)
            {
                bool wasInitialized = model.IsInitialized;
                if (!model.IsInitialized)
                {
                    d.OnInitialized();
                    OnDockableInitialise(model);
                }

                if (!wasInitialized)
                    d.OnOpened();
            }
        }
    }

    /// <summary>
    /// A closed dock is dropped from all selection tracking. Every visible child that implements
    /// the handler interface also gets OnClosed, then the document count is refreshed.
    /// </summary>
    private void OnDockableClosed(object? sender, DockableClosedEventArgs e)
    {
        if (e.Dockable is IDockableEventHandlers d)
        {
            d.OnClosed();
        }

        if (e.Dockable is IDocumentDock documentDock)
        {
            _documentDockSelections.Remove(documentDock);
            _documentDockHasInitialSelection.Remove(documentDock);
            _documentDockSelectionNotified.Remove(documentDock);
        }

        if (e.Dockable is IDock { VisibleDockables: { } visibleDockables })
        {
            foreach (var visibleDockable in visibleDockables)
            {
                if (visibleDockable is IDockableEventHandlers closeable)
                {
                    closeable.OnClosed();
                }
            }
        }

        UpdateDockableCount();
    }

    /// <summary>
    /// A focused dockable that is closing is cleared from the focus reference, so a later focus
    /// change does not send it OnLostFocus; this happens even if the close is then cancelled. The
    /// handler's Cancel decision is copied back to the docking event.
    /// </summary>
    private void OnDockableClosing(object? sender, DockableClosingEventArgs e)
    {
        if (e.Dockable is IDockableEventHandlers d)
        {
            if (ReferenceEquals(_currentFocusedDockable, e.Dockable))
            {
                _currentFocusedDockable = null;
            }

            CancelEventArgs args = new CancelEventArgs();
            d.OnClosing(args);
            e.Cancel = args.Cancel;
        }
    }

    /// <summary>
    /// OnLostFocus goes to the previous holder only when focus actually moves to a different
    /// dockable, while OnFocused is sent again even when the same dockable is refocused.
    /// </summary>
    private void OnFocusedDockableChanged(object? sender, FocusedDockableChangedEventArgs e)
    {
        if (!ReferenceEquals(_currentFocusedDockable, e.Dockable))
        {
            _currentFocusedDockable?.OnLostFocus();
        }

        if (e.Dockable is IDockableEventHandlers d)
        {
            d.OnFocused();
        }

        _currentFocusedDockable = e.Dockable as IDockableEventHandlers;
    }

    /// <summary>
    /// Shared by add, remove, move and activate events: it signals the throttled save pipeline and
    /// refreshes the document count immediately.
    /// </summary>
    private void OnLayoutChanged(object? sender, EventArgs e)
    {
        _layoutChanged.OnNext(Unit.Default);
        UpdateDockableCount();
    }

    /// <summary>
    /// Rebuilds all three tracking collections from the tree. Every dock is marked baselined and
    /// none as notified, so TriggerInitialSelections decides which selections get OnSelected.
    /// </summary>
    private void SeedDocumentDockSelections(IDockable? layout)
    {
        _documentDockSelections.Clear();
        _documentDockHasInitialSelection.Clear();
        _documentDockSelectionNotified.Clear();
        foreach (var documentDock in EnumerateDocumentDocks(layout))
        {
            _documentDockSelections[documentDock] = documentDock.ActiveDockable as IDockableEventHandlers;
            _documentDockHasInitialSelection.Add(documentDock);
        }
    }

    private void TriggerInitialSelections()
    {
        foreach (var (documentDock, selected) in _documentDockSelections)
        {
            // Only docks whose recorded selection is still their active dockable are notified;
            // docks whose active dockable lacks the handler interface stay unnotified.
            if (selected is not null && documentDock.ActiveDockable == selected)
            {
                selected.OnSelected();
                _documentDockSelectionNotified.Add(documentDock);
            }
        }
    }

    /// <summary>
    /// Walks Owner links starting at the parent, so a document dock passed in is not returned as
    /// its own owner; null when no ancestor is a document dock.
    /// </summary>
    private static IDocumentDock? FindOwnerDocumentDock(IDockable? dockable)
    {
        IDockable? current = dockable?.Owner;
        while (current is not null)
        {
            if (current is IDocumentDock documentDock)
                return documentDock;

            current = current.Owner;
        }

        return null;
    }

    /// <summary>
    /// Registers the dock if needed, marks it baselined, and makes its current ActiveDockable the
    /// notified selection. Repeating the call with an unchanged active tab sends nothing, and a
    /// dock whose active dockable lacks the handler interface keeps its old record.
    /// </summary>
    private void ApplySelectionForDock(IDocumentDock? owner)
    {
        if (owner is null)
            return;

        _documentDockSelections.TryAdd(owner, null);
        _documentDockHasInitialSelection.Add(owner);

        var active = owner.ActiveDockable as IDockableEventHandlers;
        if (active is null)
            return;

        if (_documentDockSelections.TryGetValue(owner, out var previous) && ReferenceEquals(previous, active))
            return;

        if (_documentDockSelectionNotified.Contains(owner) && previous is not null)
            previous.OnDeselected();

        _documentDockSelections[owner] = active;
        active.OnSelected();
        _documentDockSelectionNotified.Add(owner);
    }

    /// <summary>
    /// Depth-first over visible children and then floating window layouts. The visited set ensures
    /// each dockable is entered once even if it is reachable from more than one place.
    /// </summary>
    private static IEnumerable<IDocumentDock> EnumerateDocumentDocks(IDockable? layout)
    {
        var visited = new HashSet<IDockable>();
        return EnumerateDocumentDocksCore(layout, visited);

        static IEnumerable<IDocumentDock> EnumerateDocumentDocksCore(
            IDockable? dockable,
            HashSet<IDockable> visited)
        {
            if (!visited.Add(dockable!))
                yield break;

            if (dockable is IDocumentDock documentDock)
                yield return documentDock;

            if (dockable is not IDock dockContainer)
                yield break;
 
            if (dockContainer.VisibleDockables is not null)
            {
                foreach (var child in dockContainer.VisibleDockables)
                {
                    foreach (var nested in EnumerateDocumentDocksCore(child, visited))
                        yield return nested;
                }
            }

            if (dockContainer is IRootDock rootDock && rootDock.Windows is not null)
            {
                foreach (var window in rootDock.Windows)
                {
                    if (window.Layout is null)
                        continue;

                    foreach (var nested in EnumerateDocumentDocksCore(window.Layout, visited))
                        yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// Same walk as EnumerateDocumentDocks but without entering a root's floating windows, which
    /// confines the result to one window's own tree.
    /// </summary>
    private static IEnumerable<IDocumentDock> EnumerateDocumentDocksForWindow(IDockable? layout)
    {
        var visited = new HashSet<IDockable>();
        return EnumerateDocumentDocksForWindowCore(layout, visited);

        static IEnumerable<IDocumentDock> EnumerateDocumentDocksForWindowCore(
            IDockable? dockable,
            HashSet<IDockable> visited)
        {
            if (!visited.Add(dockable!))
                yield break;

            if (dockable is IDocumentDock documentDock)
                yield return documentDock;

            if (dockable is not IDock dockContainer)
                yield break;

            if (dockContainer.VisibleDockables is null)
                yield break;

            foreach (var child in dockContainer.VisibleDockables)
            {
                foreach (var nested in EnumerateDocumentDocksForWindowCore(child, visited))
                    yield return nested;
            }
        }
    }

    /// <summary>
    /// Prefers a symbol-style header found through reflection. Example: a header text of 'AB CD' on
    /// a tab titled 'dma' gives 'DMA: AB CD'. Without a header the result falls back to Title, then
    /// Id, then the type name.
    /// </summary>
    private static string GetDiagnosticTabTitle(IDockable tab, bool withWidgets = true)
    {
        var rawTitle = TryGetDiagnosticHeaderTitle(tab);
        if (!string.IsNullOrWhiteSpace(rawTitle))
        {
            if (string.Equals(tab.Title, "DMA", StringComparison.OrdinalIgnoreCase))
                return $"DMA: {rawTitle}";

            return rawTitle;
        }

        return !string.IsNullOrWhiteSpace(tab.Title)
            ? tab.Title
            : !string.IsNullOrWhiteSpace(tab.Id)
                ? tab.Id
                : tab.GetType().Name;
    }

    /// <summary>
    /// Tries the tab itself first, then a fixed set of nested property paths under Symbol and
    /// HeaderContent; the first path that yields a display string wins.
    /// </summary>
    private static string? TryGetDiagnosticHeaderTitle(object? source)
    {
        if (source is null)
            return null;

        return TryBuildSymbolDisplay(source) ??
               TryBuildSymbolDisplay(GetPropertyValue(source, "Symbol")) ??
               TryBuildSymbolDisplay(GetPropertyValue(source, "HeaderContent")) ??
               TryBuildSymbolDisplay(GetPropertyValue(GetPropertyValue(source, "HeaderContent"), "InstrumentSelectionButton")) ??
               TryBuildSymbolDisplay(GetPropertyValue(GetPropertyValue(source, "HeaderContent"), "SelectedInstrument")) ??
               TryBuildSymbolDisplay(GetPropertyValue(GetPropertyValue(GetPropertyValue(source, "HeaderContent"), "InstrumentSelectionButton"), "SelectedInstrument"));
    }

    /// <summary>
    /// Example: SymbolMainText 'AB', SymbolSubText 'CD', Exchange 'XY' gives 'AB CD (XY)'. An
    /// Exchange that is blank or 'None' in any casing gives 'AB CD'. Without main text, nested
    /// symbol or instrument properties are tried recursively in a fixed order.
    /// </summary>
    private static string? TryBuildSymbolDisplay(object? source)
    {
        if (source is null)
            return null;

        var main = TryGetPropertyString(source, "SymbolMainText");
        if (!string.IsNullOrWhiteSpace(main))
        {
            var sub = TryGetPropertyString(source, "SymbolSubText");
            var exchange = GetPropertyValue(source, "Exchange")?.ToString();
            bool hasExchange = !string.IsNullOrWhiteSpace(exchange) &&
                               !string.Equals(exchange, "None", StringComparison.OrdinalIgnoreCase);

            var display = string.IsNullOrWhiteSpace(sub) ? main : $"{main} {sub}";
            return hasExchange ? $"{display} ({exchange})" : display;
        }

        return TryBuildSymbolDisplay(GetPropertyValue(source, "SymbolDisplay")) ??
               TryBuildSymbolDisplay(GetPropertyValue(source, "AccountSymbolDisplay")) ??
               TryBuildSymbolDisplay(GetPropertyValue(source, "SelectedInstrument")) ??
               TryBuildSymbolDisplay(GetPropertyValue(source, "Instrument")) ??
               TryBuildSymbolDisplay(GetPropertyValue(source, "TickerInformation")) ??
               TryBuildSymbolDisplay(GetPropertyValue(source, "InstrumentSelectionButton"));
    }

    private static string? TryGetPropertyString(object source, string propertyName)
    {
        return GetPropertyValue(source, propertyName) as string;
    }

    /// <summary>
    /// Reads a public instance property by name; null when the source is null or the type has no
    /// such property.
    /// </summary>
    private static object? GetPropertyValue(object? source, string propertyName)
    {
        if (source is null)
            return null;

        return source.GetType()
            .GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)
            ?.GetValue(source);
    }

    /// <summary>
    /// Yields each floating window layout once, including windows nested inside other windows'
    /// layouts. The first set guards the walk itself and the second guards against emitting the
    /// same window layout twice.
    /// </summary>
    private static IEnumerable<IDockable> EnumerateHostWindowLayouts(IDockable? layout)
    {
        var visitedDockables = new HashSet<IDockable>();
        var yieldedWindows = new HashSet<IDockable>();
        return EnumerateHostWindowLayoutsCore(layout, visitedDockables, yieldedWindows);

        static IEnumerable<IDockable> EnumerateHostWindowLayoutsCore(
            IDockable? dockable,
            HashSet<IDockable> visitedDockables,
            HashSet<IDockable> yieldedWindows)
        {
            if (!visitedDockables.Add(dockable!))
                yield break;

            if (dockable is IRootDock rootDock && rootDock.Windows is not null)
            {
                foreach (var window in rootDock.Windows)
                {
                    var windowLayout = window.Layout;
                    if (windowLayout is null)
                        continue;

                    if (yieldedWindows.Add(windowLayout))
                        yield return windowLayout;

                    foreach (var nested in EnumerateHostWindowLayoutsCore(windowLayout, visitedDockables, yieldedWindows))
                        yield return nested;
                }
            }

            if (dockable is not IDock dockContainer || dockContainer.VisibleDockables is null)
                yield break;

            foreach (var child in dockContainer.VisibleDockables)
            {
                foreach (var nested in EnumerateHostWindowLayoutsCore(child, visitedDockables, yieldedWindows))
                    yield return nested;
            }
        }
    }

    /// <summary>
    /// Every 60 seconds the timer pushes into the same throttled subject as layout events, so the
    /// periodic save still goes through QueueSave's id and AutoSaveEnabled checks. Disposing the
    /// returned handle stops the timer.
    /// </summary>
    public IDisposable StartAutoSave()
    {
        return Observable.Interval(TimeSpan.FromSeconds(60))
            .Do(_ => _layoutChanged.OnNext(Unit.Default))
            .Subscribe();
    }
}
