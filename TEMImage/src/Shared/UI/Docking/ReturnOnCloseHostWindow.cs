/*
 * A floating dock host window closes itself once its dock content holds no real dockable. When the
 * user closes it, it hands that content back to the factory instead of closing. On open and on
 * every DataContext change it runs DetachAll and then re-attaches, subscribing to change events of
 * a root dock, that root's first child dock, or a single dockable; the detach step keeps handlers
 * from piling up. Emptiness checks and active-dockable restores are posted to the UI dispatcher at
 * background priority, and flags keep at most one check pending. RequestClose sets a latch so
 * OnClosing lets programmatic closes through. The window draws its own chrome, wires caption
 * buttons and resize handles found in the visual tree by timed retries, and arms a drag-parking
 * mode on grip presses, notifying the factory when parking begins and ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Avalonia.Controls;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.UI.Settings;
using TEMImage.Shared.UI.Shortcuts;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Shared.UI.Docking
{
    public class ReturnOnCloseHostWindow : HostWindow
    {
        /// <summary>
        /// When null, OnClosing closes normally and drag parking never arms.
        /// </summary>
        private readonly DockFactory? _factory;
        private readonly ILogger<ReturnOnCloseHostWindow> _logger;
        private readonly ISettingReader<KeyboardShortcutSettings>? _shortcutSettings;
        private readonly IMainDockLayoutResetter? _mainLayoutResetter;
        /// <summary>
        /// Created first in the constructor and disposed in OnClosed.
        /// </summary>
        private readonly IDisposable _nativeWindowStylesRegistration;

        /// <summary>
        /// Maps template part names to edges; used both to attach handlers and to look up the edge
        /// on a press.
        /// </summary>
        private static readonly (string Name, WindowEdge Edge)[] ResizeHandles =
        [
            ("PART_ResizeTop", WindowEdge.North),
            ("PART_ResizeBottom", WindowEdge.South),
            ("PART_ResizeLeft", WindowEdge.West),
            ("PART_ResizeRight", WindowEdge.East),
            ("PART_ResizeTopLeft", WindowEdge.NorthWest),
            ("PART_ResizeTopRight", WindowEdge.NorthEast),
            ("PART_ResizeBottomLeft", WindowEdge.SouthWest),
            ("PART_ResizeBottomRight", WindowEdge.SouthEast)
        ];

        /// <summary>
        /// Set only when the DataContext is a plain dockable rather than a root or dock window.
        /// </summary>
        private IDockable? _dockable;
        private INotifyPropertyChanged? _dockableInpc;
        private IRootDock? _rootDock;
        private INotifyCollectionChanged? _visibleDockablesColl;
        /// <summary>
        /// The first non-null Owner seen for _dockable; any later change away from it closes the
        /// window.
        /// </summary>
        private IDockable? _floatingOwner;
        /// <summary>
        /// One-way latch set by RequestClose; once true, OnClosing skips the dock-home path and no
        /// further empty checks are queued.
        /// </summary>
        private bool _closeRequested;
        /// <summary>
        /// True while an empty check is posted and not yet run, so bursts of change events queue
        /// only one check.
        /// </summary>
        private bool _emptyCheckQueued;
        /// <summary>
        /// True between the factory's BeginFloatingHostDockDrag and EndFloatingHostDockDrag calls
        /// for this window.
        /// </summary>
        private bool _floatingDockDragParkingActive;
        private IDock? _childDock;
        private INotifyCollectionChanged? _childVisibleColl;
        private INotifyPropertyChanged? _childInpc;
        /// <summary>
        /// Parking starts once the pointer moves at least this far on either axis from the press
        /// point. Press at (100,20): moving to (107,27) keeps waiting, while (108,20) starts
        /// parking.
        /// </summary>
        private const double DragParkingThresholdPx = 8d;

        public IRootDock? FloatingRoot { get; private set; }
        /// <summary>
        /// Set when a resize drag starts from a custom handle; nothing here resets it.
        /// </summary>
        public bool HasBeenResizedByUser { get; private set; }

        /// <summary>
        /// Chains to the main constructor with default DockManagerOptions.
        /// </summary>
        public ReturnOnCloseHostWindow(
            DockFactory? factory = null,
            ILogger<ReturnOnCloseHostWindow>? logger = null,
            ISettingReader<KeyboardShortcutSettings>? shortcutSettings = null,
            IMainDockLayoutResetter? mainLayoutResetter = null)
            : this(new DockManagerOptions(), factory, logger, shortcutSettings, mainLayoutResetter)
        {
        }

        public ReturnOnCloseHostWindow(DockManagerOptions dockManagerOptions,
            DockFactory? factory = null,
            ILogger<ReturnOnCloseHostWindow>? logger = null,
            ISettingReader<KeyboardShortcutSettings>? shortcutSettings = null,
            IMainDockLayoutResetter? mainLayoutResetter = null)
            : base(dockManagerOptions)
        {
            _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
            _factory = factory;
            _logger = logger ?? NullLogger<ReturnOnCloseHostWindow>.Instance;
            _shortcutSettings = shortcutSettings;
            _mainLayoutResetter = mainLayoutResetter;
            CanResize = true;
            // Tunnel routing lets the reset-layout shortcut be seen before child controls handle
            // the key.
            AddHandler(InputElement.KeyDownEvent, OnShortcutKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
            // handledEventsToo is true so grip presses, moves and releases are still seen when
            // dock controls mark them handled.
            AddHandler(PointerPressedEvent, OnFloatingHostPointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
            AddHandler(PointerMovedEvent, OnFloatingHostPointerMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
            AddHandler(PointerReleasedEvent, OnFloatingHostPointerReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
            // A window move while armed also starts parking. If the window moves along with the
            // pointer, the pointer position relative to the window may never pass the threshold.
            PositionChanged += OnFloatingHostPositionChanged;
            // A missing or unreadable icon is only logged; the window still opens.
            try
            {
                using var stream = AssetLoader.Open(new Uri("avares://FluentThemeAvalonia/Assets/temimage.ico"));
                Icon = new WindowIcon(stream);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load window icon");
            }
        }

        /// <summary>
        /// DetachAll runs first because OnDataContextChanged may already have attached before the
        /// window opened; re-attaching now also finds the chrome parts in the applied template.
        /// </summary>
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            DetachAll();
            AttachFromDataContext();
            UpdateWindowStateClasses();
        }

        /// <summary>
        /// Keeps the "maximized" classes and the maximize icon in step however the window state
        /// changes, not only through the caption button.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == WindowStateProperty)
            {
                UpdateWindowStateClasses();
                UpdateMaximizeRestoreIconFromVisualTree();
            }
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            DetachAll();
            AttachFromDataContext();
        }

        /// <summary>
        /// Parking is ended first so the factory receives its end call before handlers and
        /// subscriptions are torn down.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            EndFloatingDockDragSuppression();
            RemoveHandler(InputElement.KeyDownEvent, OnShortcutKeyDown);
            RemoveHandler(PointerPressedEvent, OnFloatingHostPointerPressed);
            RemoveHandler(PointerMovedEvent, OnFloatingHostPointerMoved);
            RemoveHandler(PointerReleasedEvent, OnFloatingHostPointerReleased);
            PositionChanged -= OnFloatingHostPositionChanged;
            _nativeWindowStylesRegistration.Dispose();
            DetachAll();
            base.OnClosed(e);
        }

        /// <summary>
        /// Does nothing unless both reset dependencies were supplied; the shortcut handler decides
        /// whether the key matches and runs the reset callback.
        /// </summary>
        private void OnShortcutKeyDown(object? sender, KeyEventArgs e)
        {
            if (_mainLayoutResetter is null || _shortcutSettings is null)
                return;

            KeyboardShortcutHandler.TryHandleResetLayoutShortcut(
                e,
                _shortcutSettings.Value,
                () => _mainLayoutResetter.TryResetMainLayout());
        }

        /// <summary>
        /// An IDockWindow counts only when its Layout is non-null; otherwise it falls through to
        /// the other cases. Any other DataContext, including null, closes the window at once.
        /// </summary>
        private void AttachFromDataContext()
        {
            switch (DataContext)
            {
                case IDockWindow { Layout: { } rootFromWindow }:
                    FloatingRoot = rootFromWindow;
                    ApplyCustomChrome();
                    AttachCaptionButtons();
                    AttachResizeHandles();
                    AttachToRoot(rootFromWindow);
                    break;

                case IRootDock root:
                    FloatingRoot = root;
                    ApplyCustomChrome();
                    AttachCaptionButtons();
                    AttachResizeHandles();
                    AttachToRoot(root);
                    break;

                // No root is attached in this case, so emptiness checks never run; closing is
                // driven by owner changes in DockableOnPropertyChanged.
                case IDockable dockable:
                    ApplyCustomChrome();
                    AttachCaptionButtons();
                    AttachResizeHandles();
                    _dockable = dockable;

                    _dockableInpc = dockable as INotifyPropertyChanged;
                    if (_dockableInpc is not null)
                        _dockableInpc.PropertyChanged += DockableOnPropertyChanged;
                    break;

                default:
                    RequestClose();
                    break;
            }
        }

        /// <summary>
        /// Root and child subscriptions are stored in fields so DetachAll can remove them. The
        /// trailing CloseIfEmpty makes a window that opens with no tools close itself.
        /// </summary>
        private void AttachToRoot(IRootDock root)
        {
            _rootDock = root;
            if (_rootDock is INotifyPropertyChanged rootInpc)
                rootInpc.PropertyChanged += RootOnPropertyChanged;

            if (((IDock)_rootDock).VisibleDockables is INotifyCollectionChanged coll)
            {
                _visibleDockablesColl = coll;
                _visibleDockablesColl.CollectionChanged += VisibleDockablesOnCollectionChanged;
            }

            // Takes the first visible IDock child. Only if there is none does it use the root's
            // ActiveDockable, and only when that is itself a dock.
            _childDock = ((IDock)_rootDock).VisibleDockables?.OfType<IDock>().FirstOrDefault()
                         ?? ((IDock)_rootDock).ActiveDockable as IDock;

            if (_childDock is INotifyPropertyChanged childInpc)
            {
                _childInpc = childInpc;
                _childInpc.PropertyChanged += ChildDockOnPropertyChanged;
            }

            if (_childDock?.VisibleDockables is INotifyCollectionChanged childVisibleColl)
            {
                _childVisibleColl = childVisibleColl;
                _childVisibleColl.CollectionChanged += ChildVisibleOnCollectionChanged;
            }

            CloseIfEmpty();
        }

        /// <summary>
        /// When the child's active dockable is cleared, the code first tries to re-activate a
        /// visible dockable. Only when none is visible does it queue an emptiness check.
        /// </summary>
        private void ChildDockOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IDock.ActiveDockable) || _childDock is null)
                return;

            if (_childDock.ActiveDockable is not null)
                return;

            if (TryRestoreChildActiveDockable())
                return;

            CloseIfEmpty();
        }

        private void ChildVisibleOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            CloseIfEmpty();
        }

        /// <summary>
        /// Undoes every subscription made by AttachFromDataContext and AttachToRoot and clears the
        /// tracked references, so a later attach starts from a clean state.
        /// </summary>
        private void DetachAll()
        {
            if (_dockableInpc is not null)
                _dockableInpc.PropertyChanged -= DockableOnPropertyChanged;

            if (_rootDock is INotifyPropertyChanged rootInpc)
                rootInpc.PropertyChanged -= RootOnPropertyChanged;

            if (_visibleDockablesColl is not null)
                _visibleDockablesColl.CollectionChanged -= VisibleDockablesOnCollectionChanged;

            if (_childInpc is not null)
                _childInpc.PropertyChanged -= ChildDockOnPropertyChanged;

            if (_childVisibleColl is not null)
                _childVisibleColl.CollectionChanged -= ChildVisibleOnCollectionChanged;

            _dockableInpc = null;
            _rootDock = null;
            _visibleDockablesColl = null;
            _childDock = null;
            _childInpc = null;
            _childVisibleColl = null;
            _floatingOwner = null;
            FloatingRoot = null;
        }

        /// <summary>
        /// Example: Owner going null→A records A. A later change A→B, or A→null, requests a close,
        /// since the dockable has left this window's owner.
        /// </summary>
        private void DockableOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IDockable.Owner) || _dockable is null)
                return;

            var owner = _dockable.Owner;

            if (_floatingOwner is null && owner is not null)
            {
                _floatingOwner = owner;
                return;
            }

            if (_floatingOwner is not null && !ReferenceEquals(_floatingOwner, owner))
                RequestClose();
        }

        /// <summary>
        /// Mirrors ChildDockOnPropertyChanged for the root dock's own ActiveDockable.
        /// </summary>
        private void RootOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_rootDock is null)
                return;

            if (e.PropertyName == nameof(IDock.ActiveDockable))
            {
                if (((IDock)_rootDock).ActiveDockable is not null)
                    return;

                if (TryRestoreRootActiveDockable())
                    return;

                CloseIfEmpty();
            }
        }

        private void VisibleDockablesOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (_rootDock is null)
                return;

            CloseIfEmpty();
        }

        /// <summary>
        /// Running at background priority lets pending layout changes settle before the tree is
        /// inspected. The posted action rechecks _closeRequested because a close may have been
        /// requested while it waited.
        /// </summary>
        private void CloseIfEmpty()
        {
            if (_emptyCheckQueued || _closeRequested)
                return;

            _emptyCheckQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                _emptyCheckQueued = false;

                if (_closeRequested)
                    return;

                if (!RootHasAnyTool())
                    RequestClose();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// If the root was detached before a posted check runs, this returns false and the window
        /// closes.
        /// </summary>
        private bool RootHasAnyTool()
        {
            if (_rootDock is null)
                return false;

            return HasAnyTool(_rootDock);
        }

        /// <summary>
        /// Any dockable that is neither a dock nor a splitter counts as a tool. Docks count only
        /// through their visible children; ActiveDockable is not consulted. Example: a root holding
        /// only a splitter and a tool dock with no visible items yields false.
        /// </summary>
        private static bool HasAnyTool(IDockable dockable)
        {
            if (dockable is null)
                return false;

            if (dockable is ProportionalDockSplitter)
                return false;

            if (dockable is not IDock dock)
                return true;

            if (dock.VisibleDockables is not null)
            {
                foreach (var child in dock.VisibleDockables)
                {
                    if (HasAnyTool(child))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only closes that do not go through RequestClose, with a factory present, are
        /// intercepted. The close is cancelled and the found dockable is passed to the factory: a
        /// SoundingPlotDock is hidden, and anything else is docked home. If nothing is found, the
        /// window closes normally.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (!_closeRequested && _factory is not null)
            {
                var dockToDock = FindDockableToDockHome();
                if (dockToDock is SoundingPlotDock)
                {
                    e.Cancel = true;
                    _factory.HideSoundingPlot(dockToDock);
                    return;
                }

                if (dockToDock is not null)
                {
                    e.Cancel = true;
                    _factory.DockHome(dockToDock);
                    return;
                }
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// The plain dockable takes precedence; otherwise the child dock is searched before the
        /// root.
        /// </summary>
        private IDockable? FindDockableToDockHome()
        {
            if (_dockable is not null)
                return _dockable;

            return FindFirstNonDockDockable(_childDock)
                ?? FindFirstNonDockDockable(_rootDock);
        }

        /// <summary>
        /// Depth-first through visible children, skipping splitters, and then falls back to
        /// ActiveDockable. Unlike HasAnyTool, this can find an active dockable that is missing from
        /// the visible list.
        /// </summary>
        private static IDockable? FindFirstNonDockDockable(IDockable? dockable)
        {
            if (dockable is null or ProportionalDockSplitter)
                return null;

            if (dockable is not IDock dock)
                return dockable;

            if (dock.VisibleDockables is not null)
            {
                foreach (var child in dock.VisibleDockables)
                {
                    var found = FindFirstNonDockDockable(child);
                    if (found is not null)
                        return found;
                }
            }

            return FindFirstNonDockDockable(dock.ActiveDockable);
        }

        /// <summary>
        /// Setting the close latch makes OnClosing pass straight to the base close, with no
        /// dock-home step.
        /// </summary>
        public void CloseWithoutDockHome()
        {
            RequestClose();
        }

        /// <summary>
        /// Repeat calls are no-ops. Close runs directly on the UI thread and is posted from any
        /// other thread. A failing Close is logged at debug level and swallowed.
        /// </summary>
        private void RequestClose()
        {
            if (_closeRequested)
                return;

            _closeRequested = true;

            if (Dispatcher.UIThread.CheckAccess())
                DoClose();
            else
                Dispatcher.UIThread.Post(DoClose);

            return;

            void DoClose()
            {
                try
                {
                    Close();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Ignoring close failure: the floating host may already be closing or disposed during dock layout shutdown");
                }
            }
        }

        /// <summary>
        /// Returns true whenever a fallback exists, even though activation happens later. That
        /// return suppresses the empty check, so emptiness is then left to collection change
        /// events. The posted action applies the fallback only if this child is still attached,
        /// still has no active dockable and still contains the fallback, so a detach or newer
        /// activation wins.
        /// </summary>
        private bool TryRestoreChildActiveDockable()
        {
            var childDock = _childDock;
            var fallback = childDock?.VisibleDockables?.FirstOrDefault();
            if (childDock is null || fallback is null)
                return false;

            Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(_childDock, childDock))
                    return;

                if (childDock.ActiveDockable is null
                    && (childDock.VisibleDockables?.Contains(fallback) ?? false))
                {
                    childDock.ActiveDockable = fallback;
                }
            }, DispatcherPriority.Background);

            return true;
        }

        /// <summary>
        /// Same deferred restore as TryRestoreChildActiveDockable, applied to the root dock.
        /// </summary>
        private bool TryRestoreRootActiveDockable()
        {
            var rootDock = _rootDock;
            var fallback = rootDock?.VisibleDockables?.FirstOrDefault();
            if (rootDock is null || fallback is null)
                return false;

            Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(_rootDock, rootDock))
                    return;

                if (((IDock)rootDock).ActiveDockable is null
                    && (((IDock)rootDock).VisibleDockables?.Contains(fallback) ?? false))
                {
                    ((IDock)rootDock).ActiveDockable = fallback;
                }
            }, DispatcherPriority.Background);

            return true;
        }

        private void AttachCaptionButtons()
        {
            TryAttachButtons(attempt: 0);
        }

        private void AttachResizeHandles()
        {
            TryAttachResizeHandles(attempt: 0);
        }

        /// <summary>
        /// Passes run at background priority so the template can be applied first, then retry every
        /// 100 ms until attempt exceeds 10. Handles found on a failed pass keep their handler, and
        /// the remove-then-add pattern stops retries from double-subscribing.
        /// </summary>
        private void TryAttachResizeHandles(int attempt)
        {
            if (attempt > 10)
            {
                _logger.LogWarning("Failed to find resize handles after 10 attempts");
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                bool allFound = true;

                foreach (var (name, _) in ResizeHandles)
                {
                    var handle = FindDescendantOfType<Control>(c => c.Name == name);
                    if (handle is null)
                    {
                        allFound = false;
                        continue;
                    }

                    handle.PointerPressed -= OnResizeHandlePointerPressed;
                    handle.PointerPressed += OnResizeHandlePointerPressed;
                }

                if (!allFound)
                {
                    _logger.LogDebug("Resize handles not all found on attempt {Attempt}, retrying", attempt);
                    DispatcherTimer.RunOnce(() => TryAttachResizeHandles(attempt + 1), TimeSpan.FromMilliseconds(100));
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Acts only for a left-button press while the window is resizable and in Normal state. The
        /// sender's name selects the edge from ResizeHandles, and marking the event handled stops
        /// normal routing to other handlers.
        /// </summary>
        private void OnResizeHandlePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Control { Name: { } name })
                return;

            if (!CanResize || WindowState != WindowState.Normal)
                return;

            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            foreach (var (resizeName, edge) in ResizeHandles)
            {
                if (resizeName != name)
                    continue;

                BeginResizeDrag(edge, e);
                HasBeenResizedByUser = true;
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// All four parts must be found in the same pass; otherwise nothing is wired and the pass
        /// retries after 100 ms. The grip handler uses handledEventsToo so it still fires when dock
        /// controls handle the press.
        /// </summary>
        private void TryAttachButtons(int attempt)
        {
            if (attempt > 10)
            {
                _logger.LogWarning("Failed to find caption buttons after 10 attempts");
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                var btnMin = FindDescendantOfType<Button>(c => c.Name == "BtnMin");
                var btnMax = FindDescendantOfType<Button>(c => c.Name == "BtnMax");
                var btnClose = FindDescendantOfType<Button>(c => c.Name == "BtnClose");
                var grip = FindDescendantOfType<Control>(c => c.Name == "PART_Grip");

                if (btnMin != null && btnMax != null && btnClose != null && grip != null)
                {
                    grip.RemoveHandler(InputElement.PointerPressedEvent, OnDockGripPointerPressed);
                    grip.AddHandler(InputElement.PointerPressedEvent, OnDockGripPointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
                    btnMin.Click -= OnMinimizeClick;
                    btnMin.Click += OnMinimizeClick;

                    btnMax.Click -= OnMaximizeRestoreClick;
                    btnMax.Click += OnMaximizeRestoreClick;
                    UpdateMaximizeRestoreIcon(btnMax);
                    UpdateWindowStateClasses();

                    btnClose.Click -= OnCloseClick;
                    btnClose.Click += OnCloseClick;

                    _logger.LogDebug("Caption buttons attached on attempt {Attempt}", attempt);
                }
                else
                {
                    _logger.LogDebug(
                        "Caption buttons not all found on attempt {Attempt} (grip {HasGrip}, minimize {HasBtnMin}, maximize {HasBtnMax}, close {HasBtnClose}), retrying",
                        attempt, grip != null, btnMin != null, btnMax != null, btnClose != null);
                    DispatcherTimer.RunOnce(() => TryAttachButtons(attempt + 1), TimeSpan.FromMilliseconds(100));
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Breadth-first from the window itself, so the match nearest the root wins when names
        /// repeat. Each call walks the tree afresh.
        /// </summary>
        private T? FindDescendantOfType<T>(Func<T, bool>? predicate = null) where T : class
        {
            var queue = new Queue<Visual>();
            queue.Enqueue(this);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();

                if (current is T typed)
                {
                    if (predicate is null || predicate(typed))
                        return typed;
                }

                foreach (var child in current.GetVisualChildren())
                {
                    if (child is not null)
                        queue.Enqueue(child);
                }
            }

            return null;
        }

        /// <summary>
        /// The grip's own handler and the window-level handler can both see one press; the armed
        /// flag makes the second call a no-op.
        /// </summary>
        private void OnDockGripPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            TryBeginFloatingDockDragParking(e);
        }

        private void OnFloatingHostPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (IsFromDockGrip(e.Source as Visual))
                TryBeginFloatingDockDragParking(e);
        }

        private bool _dragParkingArmed;
        private Point _dragParkingPressPoint;

        /// <summary>
        /// Arming only records the press point; parking begins later on movement past the threshold
        /// or on a window move.
        /// </summary>
        private void TryBeginFloatingDockDragParking(PointerPressedEventArgs e)
        {
            if (_factory is null || _floatingDockDragParkingActive || _dragParkingArmed)
                return;

            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            _dragParkingArmed = true;
            _dragParkingPressPoint = e.GetPosition(this);
        }

        /// <summary>
        /// If the left button is no longer held, the press ended without a release reaching us, so
        /// the window disarms instead of starting parking.
        /// </summary>
        private void OnFloatingHostPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!_dragParkingArmed || _floatingDockDragParkingActive || _factory is null)
                return;

            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                _dragParkingArmed = false;
                return;
            }

            var point = e.GetPosition(this);
            if (Math.Abs(point.X - _dragParkingPressPoint.X) < DragParkingThresholdPx
                && Math.Abs(point.Y - _dragParkingPressPoint.Y) < DragParkingThresholdPx)
            {
                return;
            }

            BeginArmedDockDragParking();
        }

        private void OnFloatingHostPositionChanged(object? sender, PixelPointEventArgs e)
        {
            if (!_dragParkingArmed || _floatingDockDragParkingActive)
                return;

            BeginArmedDockDragParking();
        }

        /// <summary>
        /// _dragParkingArmed stays set; the active flag keeps the move and position handlers from
        /// calling Begin twice.
        /// </summary>
        private void BeginArmedDockDragParking()
        {
            if (_factory is null)
                return;

            _factory.BeginFloatingHostDockDrag(this);
            _floatingDockDragParkingActive = true;
        }

        /// <summary>
        /// Every release path ends parking. EndFloatingDockDragSuppression calls the factory only
        /// when parking is actually active, so repeated calls are harmless.
        /// </summary>
        private void OnFloatingHostPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            EndFloatingDockDragSuppression();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            EndFloatingDockDragSuppression();
            base.OnPointerReleased(e);
        }

        /// <summary>
        /// Losing capture does not end parking; only a release or closing the window does.
        /// </summary>
        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
        }

        /// <summary>
        /// Walks up the visual parents of the event source and stops at the window. It returns true
        /// if the source is a control named PART_Grip or sits inside one.
        /// </summary>
        private bool IsFromDockGrip(Visual? visual)
        {
            var current = visual;
            while (current is not null)
            {
                if (ReferenceEquals(current, this))
                    return false;

                if (current is Control { Name: "PART_Grip" })
                    return true;

                current = current.GetVisualParent();
            }

            return false;
        }

        private void EndFloatingDockDragSuppression()
        {
            _dragParkingArmed = false;

            if (!_floatingDockDragParkingActive)
                return;

            _floatingDockDragParkingActive = false;
            _factory?.EndFloatingHostDockDrag(this);
        }

        private void OnMinimizeClick(object? sender, RoutedEventArgs e)
        {
            WindowChrome.Minimize(this);
            e.Handled = true;
        }

        /// <summary>
        /// The icon is updated right away from the click. OnPropertyChanged updates it again when
        /// the state property actually changes.
        /// </summary>
        private void OnMaximizeRestoreClick(object? sender, RoutedEventArgs e)
        {
            WindowChrome.ToggleMaximize(this);
            e.Handled = true;

            if (sender is Button btn)
                UpdateMaximizeRestoreIcon(btn);
        }

        /// <summary>
        /// Only ToolChromeControl descendants that exist now get the class. TryAttachButtons calls
        /// this again once the template parts are found.
        /// </summary>
        private void UpdateWindowStateClasses()
        {
            bool isMaximized = WindowState == WindowState.Maximized;
            Classes.Set("maximized", isMaximized);

            foreach (var chrome in this.GetVisualDescendants().OfType<ToolChromeControl>())
            {
                chrome.Classes.Set("maximized", isMaximized);
            }
        }

        /// <summary>
        /// The icon path is either the button's content or a descendant named BtnMaxIcon. A
        /// maximized window shows the "maximize_ext" geometry; otherwise "maximize_simple_ext" is
        /// shown and the "simple" class is set. If the resource is missing or is not a Geometry,
        /// the path is left unchanged.
        /// </summary>
        private void UpdateMaximizeRestoreIcon(Button button)
        {
            if (button.Content is not Path path)
            {
                path = button.GetVisualDescendants()
                    .OfType<Path>()
                    .FirstOrDefault(p => p.Name == "BtnMaxIcon");

                if (path is null)
                    return;
            }

            string iconKey = WindowState == WindowState.Maximized ? "maximize_ext" : "maximize_simple_ext";
            button.Classes.Set("simple", WindowState != WindowState.Maximized);

            if (Avalonia.Application.Current is { } app
                && app.TryFindResource(iconKey, ActualThemeVariant, out var resource)
                && resource is Geometry geometry)
            {
                path.Data = geometry;
            }
        }

        private void UpdateMaximizeRestoreIconFromVisualTree()
        {
            var btnMax = FindDescendantOfType<Button>(c => c.Name == "BtnMax");
            if (btnMax is not null)
                UpdateMaximizeRestoreIcon(btnMax);
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            WindowChrome.Close(this);
            e.Handled = true;
        }

        /// <summary>
        /// Runs on every attach. It swaps system chrome for a border-only, client-extended window,
        /// taking the title bar height hint from the theme resource or using 100 if that is absent.
        /// The Contains check keeps the FloatingHost class from being added twice.
        /// </summary>
        private void ApplyCustomChrome()
        {
            CanResize = true;
            SystemDecorations = SystemDecorations.BorderOnly;
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;

            if (Avalonia.Application.Current is { } app
                && app.TryFindResource("Window.Chrome.TitleBarHeightHint", ActualThemeVariant, out var h)
                && h is double titleBarHeight)
            {
                ExtendClientAreaTitleBarHeightHint = titleBarHeight;
            }
            else
            {
                ExtendClientAreaTitleBarHeightHint = 100;
            }

            TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
            Background = Brushes.Transparent;

            if (!Classes.Contains("FloatingHost"))
                Classes.Add("FloatingHost");
        }
    }
}
