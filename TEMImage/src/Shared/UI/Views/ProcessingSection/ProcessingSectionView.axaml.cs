/*
 * Code-behind for a processing panel that shows or hides a color scale in its header depending on
 * how wide the header is, and routes enable/disable keyboard shortcuts to the data plot's
 * selection commands. While the view is in the visual tree, changes to its bounds, header bounds,
 * data context, header layout and size all lead to Recalc. That method reads the header width and
 * sets the scale's visibility, maximum width and alignment. Detaching removes every subscription,
 * handler and shortcut hook added on attach, so attaching again starts fresh.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using TEMImage.Shared.UI.Docking;


namespace TEMImage.Shared.UI.Views.ProcessingSection;

public partial class ProcessingSectionView : UserControl
{
    public ProcessingSectionView()
    {
        // The unboxing cast requires the resource to exist and hold a double. It is set before
        // InitializeComponent, so the value is in place when the XAML loads; Recalc later
        // overwrites it with the header width.
        ColorScaleMaxWidth = (double)Application.Current!.FindResource("ColorScale.Processing.InitialMaxWidth")!;
        InitializeComponent();

        var rowSizer = new ModelPlotRowSizer(
            PlotGrid.RowDefinitions[Grid.GetRow(ModelPlotCard)],
            PlotGrid.RowDefinitions[Grid.GetRow(DataPlotCard)]);
        // GetObservable emits the current value on subscribe, so the row sizer gets the card's
        // initial visibility as well as later changes.
        ModelPlotCard.GetObservable(IsVisibleProperty)
            .Subscribe(new Avalonia.Reactive.AnonymousObserver<bool>(rowSizer.SetModelVisible));

        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        AttachKeyboardShortcuts();
        // Each observable fires once on subscribe, so Recalc runs several times during attach;
        // this is harmless because it only sets properties from current state.
        _boundsSubscription = this.GetObservable(BoundsProperty)
            .Subscribe(new Avalonia.Reactive.AnonymousObserver<Rect>(_ =>
            {
                Recalc();
            }));
        _headerBoundsSubscription = HeaderGrid.GetObservable(BoundsProperty)
            .Subscribe(new Avalonia.Reactive.AnonymousObserver<Rect>(_ =>
            {
                Recalc();
            }));
        _dataContextSubscription = this.GetObservable(DataContextProperty)
            .Subscribe(new Avalonia.Reactive.AnonymousObserver<object?>(_ =>
            {
                Recalc();
            }));
        // Kept in a field so the same delegate instance can be removed on detach.
        _headerLayoutUpdatedHandler = (_, _) =>
        {
            // Defer real work to Background dispatch to coalesce update bursts.
            RequestRecalc();
        };
        HeaderGrid.LayoutUpdated += _headerLayoutUpdatedHandler;
        _sizeChangedHandler = (_, _) =>
        {
            Recalc();
        };
        SizeChanged += _sizeChangedHandler;
        Recalc();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        DetachKeyboardShortcuts();
        _boundsSubscription?.Dispose();
        _headerBoundsSubscription?.Dispose();
        _dataContextSubscription?.Dispose();
        _boundsSubscription = null;
        _headerBoundsSubscription = null;
        _dataContextSubscription = null;
        if (_headerLayoutUpdatedHandler is not null)
        {
            HeaderGrid.LayoutUpdated -= _headerLayoutUpdatedHandler;
            _headerLayoutUpdatedHandler = null;
        }

        if (_sizeChangedHandler is not null)
        {
            SizeChanged -= _sizeChangedHandler;
            _sizeChangedHandler = null;
        }
    }

    private void AttachKeyboardShortcuts()
    {
        // Prevents a second registration on the window if attach runs twice without a detach.
        if (_shortcutWindow is not null)
        {
            return;
        }

        // Shortcuts are wired only when the top level is a Window; otherwise the view gets none.
        if (TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        _shortcutWindow = window;
        // Tunnel routing lets the window see the key before the focused descendant handles it.
        window.AddHandler(InputElement.KeyDownEvent, OnShortcutKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        TEMImage.Shared.UI.Shortcuts.SelectionShortcutTarget.Track(this);
    }

    private void DetachKeyboardShortcuts()
    {
        if (_shortcutWindow is null)
        {
            return;
        }

        // Removes the handler from the window stored at attach, even if the current top level is
        // now different.
        _shortcutWindow.RemoveHandler(InputElement.KeyDownEvent, OnShortcutKeyDown);
        TEMImage.Shared.UI.Shortcuts.SelectionShortcutTarget.Untrack(this);
        _shortcutWindow = null;
    }

    private void OnShortcutKeyDown(object? sender, KeyEventArgs e)
    {
        // Several views may hook the same window; only the view that SelectionShortcutTarget
        // reports as the target acts on the key.
        if (DataContext is not ProcessingSectionViewModel vm ||
            !TEMImage.Shared.UI.Shortcuts.SelectionShortcutTarget.IsTarget(this))
        {
            return;
        }

        TEMImage.Shared.UI.Shortcuts.KeyboardShortcutHandler.TryHandleEnableDisableShortcut(
            e,
            vm.KeyboardShortcuts,
            vm.DataPlotVM.DisableSelectedCommand,
            vm.DataPlotVM.EnableSelectedCommand);
    }

    /// <summary>
    /// Runs once, before the first instance is created.
    /// </summary>
    static ProcessingSectionView()
    {
        DockMenuSection.EnsureRegistered();
    }

    private Window? _shortcutWindow;
    private IDisposable? _boundsSubscription;
    private IDisposable? _headerBoundsSubscription;
    private IDisposable? _dataContextSubscription;
    private EventHandler? _headerLayoutUpdatedHandler;
    private EventHandler<SizeChangedEventArgs>? _sizeChangedHandler;
    /// <summary>
    /// True while a Background Recalc is posted and not yet run.
    /// </summary>
    private bool _recalcQueued;

    public static readonly StyledProperty<bool> ShowColorScaleProperty =
        AvaloniaProperty.Register<ProcessingSectionView, bool>(
            nameof(ShowColorScale),
            defaultValue: true);

    public bool ShowColorScale
    {
        get => GetValue(ShowColorScaleProperty);
        set => SetValue(ShowColorScaleProperty, value);
    }

    private void RequestRecalc()
    {
        // Coalesces bursts, so many LayoutUpdated events before the dispatcher runs give one
        // Recalc. The flag is cleared before Recalc, so layout changes it causes can queue one
        // more.
        if (_recalcQueued)
        {
            return;
        }

        _recalcQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _recalcQueued = false;
            Recalc();
        }, DispatcherPriority.Background);
    }

    private void Recalc()
    {
        // With no processing view model or no model plot data, the scale is hidden.
        if (DataContext is not ProcessingSectionViewModel pvm || !pvm.ModelVM.HasPlotData)
        {
            ShowColorScale = false;
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        var appLifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // True only under a desktop lifetime with a main window, when this view sits in a
        // different top level (for example a separate window). The scale is centered there and
        // right-aligned in the main window.
        var isOutsideMainWindow = appLifetime?.MainWindow is not null && topLevel is not null &&
                                  !ReferenceEquals(topLevel, appLifetime.MainWindow);

        var headerBounds = HeaderGrid.Bounds;
        // A header with zero width or height has not been laid out yet, so the scale stays hidden.
        if (headerBounds.Width <= 0 || headerBounds.Height <= 0)
        {
            ShowColorScale = false;
            return;
        }

        var reportedWidth = headerBounds.Width;
        if (reportedWidth < 0)
        {
            reportedWidth = 0;
        }

        ColorScaleMaxWidth = reportedWidth;
        ColorScaleAlignment = isOutsideMainWindow
            ? HorizontalAlignment.Center
            : HorizontalAlignment.Right;

        // Keep hysteresis so nearby widths don't rapidly flip between two modes.
        var threshold = ShowColorScale ? 224 : 256;
        // Example: while hidden, a width of 240 stays below 256 and the scale remains hidden. Once
        // shown at 260, the scale stays visible until the width drops below 224, so 240 keeps it
        // shown.
        ShowColorScale = reportedWidth >= threshold;
    }

    /// <summary>
    /// The registered default is infinity, but the constructor replaces it with the resource value.
    /// </summary>
    public static readonly StyledProperty<double> ColorScaleMaxWidthProperty =
        AvaloniaProperty.Register<ProcessingSectionView, double>(nameof(ColorScaleMaxWidth), double.PositiveInfinity);

    public static readonly StyledProperty<HorizontalAlignment> ColorScaleAlignmentProperty =
        AvaloniaProperty.Register<ProcessingSectionView, HorizontalAlignment>(
            nameof(ColorScaleAlignment),
            defaultValue: HorizontalAlignment.Right);

    public double ColorScaleMaxWidth
    {
        get => GetValue(ColorScaleMaxWidthProperty);
        set => SetValue(ColorScaleMaxWidthProperty, value);
    }

    public HorizontalAlignment ColorScaleAlignment
    {
        get => GetValue(ColorScaleAlignmentProperty);
        set => SetValue(ColorScaleAlignmentProperty, value);
    }
}
