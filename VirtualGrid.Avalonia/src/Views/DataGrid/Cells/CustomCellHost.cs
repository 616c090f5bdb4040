/*
 * Hosts one reusable cell view inside the template's PART_CellBorder decorator and drives the
 * view's DataContext, visibility and sentiment pseudo-classes as the grid realizes, unrealizes and
 * rebinds the cell. Realize lets a recycling model adopt a cached presentation wrapper, binds the
 * model value and subscribes to changes. Unrealize releases the wrapper, and the view reset waits
 * until the host leaves the visual tree. BeginRebind and EndRebind must be paired, and suspend the
 * bound wrapper's presentation updates until the same wrapper is rebound or the rebind ends. After
 * a template is applied, the next arrange finds the control marked as overlap bounds source and
 * watches it and its ancestors up to the border, raising OverlapBoundsChanged when visibility or
 * bounds change.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Selection;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace VirtualGrid.Avalonia.Views.DataGrid.Cells;

public class CustomCellHost : global::Avalonia.Controls.Presentation.PresentationCell
{
    /// <summary>
    /// Bubbling event raised when the view's visibility flips, when the overlap source is set or
    /// cleared, and when any visual in the source's ancestor chain changes IsVisible or Bounds.
    /// </summary>
    internal static readonly RoutedEvent<RoutedEventArgs> OverlapBoundsChangedEvent =
        RoutedEvent.Register<CustomCellHost, RoutedEventArgs>(
            "OverlapBoundsChanged",
            RoutingStrategies.Bubble);

    private readonly Control _view;
    /// <summary>
    /// Chain from the overlap source up to, but excluding, the border; each entry holds a
    /// PropertyChanged subscription that ClearOverlapBoundsSourceSubscriptions removes.
    /// </summary>
    private readonly List<Visual> _overlapBoundsSourceVisuals = [];
    private Decorator? _content;
    private ContextMenu? _openContextMenu;
    /// <summary>
    /// Set by Unrealize and cleared by Realize, ResetView and an unrealized EndRebind; while set,
    /// detaching from the visual tree clears the view.
    /// </summary>
    private bool _pendingViewReset;
    private bool _isRebinding;
    private ViewModels.DataGrid.Cells.CellViewModelBase? _rebindPresentation;
    private bool _rebindNotificationsPending;
    /// <summary>
    /// Wrapper kept after being reset, so the next PreparePresentation can offer it to a recycling
    /// model.
    /// </summary>
    private ViewModels.DataGrid.Cells.CellViewModelBase? _recycledPresentation;
    /// <summary>
    /// Holds the retained wrapper's reuse key weakly, so a cached wrapper does not keep its key
    /// object alive; the same instance is retargeted on later retains.
    /// </summary>
    private WeakReference<object>? _presentationReuseKey;
    private bool _presentationHasReuseKey;
    private Control? _overlapBoundsSource;
    private bool _overlapBoundsSourceVisualsVisible;
    private bool _cacheOverlapBoundsSourceAfterArrange;

    public CustomCellHost(Control view, string recycleKey)
    {
        _view = view ?? throw new ArgumentNullException(nameof(view));
        // A blank or whitespace key falls back to the view's full type name, or to the class name
        // when that is null.
        RecycleKey = string.IsNullOrWhiteSpace(recycleKey) ? view.GetType().FullName ?? nameof(CustomCellHost) : recycleKey;
        Behaviors.RecyclingContextMenuTracker.Initialize();
    }

    public string RecycleKey { get; }

    internal Control? OverlapBoundsSource => _overlapBoundsSource;

    /// <summary>
    /// True only when a source was found, the border exists, every visual in the chain is visible,
    /// and the border is visible or the host carries the "overlapped" class.
    /// </summary>
    internal bool IsOverlapBoundsSourceVisible =>
        _overlapBoundsSource is not null &&
        _content is not null &&
        _overlapBoundsSourceVisualsVisible &&
        (_content.IsVisible || Classes.Contains("overlapped"));

    protected override Type StyleKeyOverride => typeof(CustomCellHost);

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // A new template discards the previous source and subscriptions; the search for a new
        // source runs after the next arrange, once the view sits in the border.
        _cacheOverlapBoundsSourceAfterArrange = false;
        SetOverlapBoundsSource(null);

        _content = e.NameScope.Find<Decorator>("PART_CellBorder");
        if (_content is not null)
        {
            _content.DataContext = null;
            _content.Child = _view;
            _cacheOverlapBoundsSourceAfterArrange = true;
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var result = base.ArrangeOverride(finalSize);
        // One-shot flag, so the descendant search runs once per applied template rather than on
        // every arrange.
        if (_cacheOverlapBoundsSourceAfterArrange)
        {
            _cacheOverlapBoundsSourceAfterArrange = false;
            CacheOverlapBoundsSource();
        }

        return result;
    }

    public sealed override void BeginRebind()
    {
        // Rebinds cannot nest; a second BeginRebind before EndRebind throws.
        if (_isRebinding)
            throw new InvalidOperationException("A cell rebind is already in progress.");

        _isRebinding = true;
        // Only a bound wrapper that supports recycling has its updates suspended; any other
        // DataContext rebinds without suspension.
        if (_view.DataContext is ViewModels.DataGrid.Cells.CellViewModelBase wrapper && wrapper.SupportsRecycling)
        {
            _rebindPresentation = wrapper;
            wrapper.BeginPresentationUpdate();
            _rebindNotificationsPending = true;
        }
    }

    public sealed override void EndRebind(bool realized)
    {
        // Rebind state is cleared before any work, so an exception below still leaves the host
        // ready for the next BeginRebind.
        var rebindPresentation = _rebindPresentation;
        _rebindPresentation = null;
        _isRebinding = false;
        try
        {
            // Not realized means the cell is leaving: subscriptions, open menu and model
            // presentation are torn down and the view cleared; the cleared wrapper is reset here
            // unless it is the rebind wrapper, which is handled below.
            if (!realized)
            {
                UnsubscribeFromModelChanges();
                CloseOpenContextMenu();
                (Model as TreeDataGridSupport.Cells.IRecyclingCell)?.ReleasePresentation();
                var clearedWrapper = _view.DataContext as ViewModels.DataGrid.Cells.CellViewModelBase;
                UpdateDataContext(null);
                if (clearedWrapper is not null && clearedWrapper.SupportsRecycling && !ReferenceEquals(clearedWrapper, rebindPresentation))
                    clearedWrapper.ResetForRecycling();

                _pendingViewReset = false;
            }

            // The rebind wrapper is retained for reuse when the cell was not realized, or when
            // Realize bound a different object; if Realize bound this same wrapper, it stays in
            // use.
            if (rebindPresentation is not null && (!realized || !ReferenceEquals(rebindPresentation, _view.DataContext)))
                RetainClearedPresentation(rebindPresentation);
        }
        finally
        {
            // Ends the suspended update here unless Realize already did, so each
            // BeginPresentationUpdate is matched by exactly one EndPresentationUpdate.
            if (_rebindNotificationsPending)
            {
                _rebindNotificationsPending = false;
                rebindPresentation?.EndPresentationUpdate();
            }
        }
    }

    public sealed override void Realize(
        TreeDataGridElementFactory factory,
        ITreeDataGridSelectionInteraction selection,
        ICell model,
        int columnIndex,
        int rowIndex)
    {
        _ = model ?? throw new ArgumentNullException(nameof(model));
        // A fresh realize cancels any deferred reset left by Unrealize.
        _pendingViewReset = false;
        OnRealizing(model, columnIndex, rowIndex);
        // The model must be offered the cached wrapper before its Value is read, since that Value
        // becomes the view's DataContext.
        PreparePresentation(model);
        UpdateDataContext(model.Value);
        // When the rebind landed on the same wrapper, updates resume only after it is bound to the
        // view; clearing the flag stops EndRebind from ending them a second time.
        if (_rebindNotificationsPending && ReferenceEquals(_rebindPresentation, _view.DataContext))
        {
            _rebindNotificationsPending = false;
            _rebindPresentation!.EndPresentationUpdate();
        }

        InvalidateViewArrangement();
        base.Realize(factory, selection, model, columnIndex, rowIndex);
        SubscribeToModelChanges();
    }

    public sealed override void Unrealize()
    {
        UnsubscribeFromModelChanges();
        OnUnrealizing();
        CloseOpenContextMenu();
        ReleasePresentation();
        // The view keeps its content while the host is still in the tree or a rebind is running;
        // OnDetachedFromVisualTree, Realize or EndRebind then finishes or cancels the reset.
        _pendingViewReset = true;
        base.Unrealize();
        if (!_isRebinding && !this.IsAttachedToVisualTree())
            ResetView();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (_pendingViewReset)
            ResetView();
    }

    protected virtual void OnRealizing(ICell model, int columnIndex, int rowIndex)
    {
    }

    protected virtual void OnUnrealizing()
    {
    }

    public object? ViewDataContext => _view.DataContext;

    private void PreparePresentation(ICell model)
    {
        // Non-recycling models drop any cached wrapper.
        if (model is not TreeDataGridSupport.Cells.IRecyclingCell recyclingModel)
        {
            _recycledPresentation = null;
            return;
        }

        var cached = _recycledPresentation;
        // A wrapper retained with a reuse key gets it back from the weak reference; if that key
        // was collected, the cached wrapper is discarded and the model receives null.
        if (cached is not null && _presentationHasReuseKey)
        {
            if (_presentationReuseKey!.TryGetTarget(out var reuseKey))
                cached.ReuseKey = reuseKey;
            else
                cached = _recycledPresentation = null;
        }

        recyclingModel.PreparePresentation(cached);
        // Any non-null Value consumes the cache, adopted or not; a cached wrapper that did not
        // become the Value also loses its reuse key. Example: cached W, model Value becomes V, so
        // the cache is emptied and W.ReuseKey is null.
        if (model.Value is not null)
            _recycledPresentation = null;
        if (cached is not null && !ReferenceEquals(cached, model.Value))
            cached.ReuseKey = null;
    }

    private void ReleasePresentation()
    {
        if (Model is not TreeDataGridSupport.Cells.IRecyclingCell recyclingModel)
            return;

        recyclingModel.ReleasePresentation();
        if (_view.DataContext is ViewModels.DataGrid.Cells.CellViewModelBase wrapper && wrapper.SupportsRecycling)
        {
            // During a rebind the rebind wrapper stays bound and is cached without a key;
            // EndRebind decides whether to retain it with its key.
            if (_isRebinding && ReferenceEquals(wrapper, _rebindPresentation))
            {
                _recycledPresentation = wrapper;
                _presentationHasReuseKey = false;
                return;
            }

            UpdateDataContext(null);
            RetainClearedPresentation(wrapper);
            return;
        }

        UpdateDataContext(null);
    }

    private void RetainClearedPresentation(ViewModels.DataGrid.Cells.CellViewModelBase wrapper)
    {
        // The reuse key is read before ResetForRecycling runs on the wrapper.
        _presentationHasReuseKey = wrapper.ReuseKey is not null;
        if (_presentationHasReuseKey)
        {
            if (_presentationReuseKey is null)
                _presentationReuseKey = new WeakReference<object>(wrapper.ReuseKey!);
            else
                _presentationReuseKey.SetTarget(wrapper.ReuseKey!);
        }

        _recycledPresentation = wrapper;
        wrapper.ResetForRecycling();
    }

    internal void RegisterOpenContextMenu(ContextMenu menu)
    {
        // Re-registering the same menu does nothing; a different menu replaces and closes the
        // previous one, so at most one menu is tracked.
        if (_openContextMenu == menu)
            return;

        var previousMenu = _openContextMenu;
        _openContextMenu = menu;
        previousMenu?.Close();
    }

    internal void UnregisterOpenContextMenu(ContextMenu menu)
    {
        if (_openContextMenu == menu)
            _openContextMenu = null;
    }

    protected override void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        base.OnModelPropertyChanged(sender, e);
        // A null or empty property name means all properties changed, so it is handled like a
        // Value change.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(ICell.Value))
        {
            UpdateDataContext(Model?.Value);
            InvalidateViewArrangement();
        }
    }

    private void InvalidateViewArrangement()
    {
        _view.InvalidateArrange();
        // Arrange, not measure, is invalidated on the view and on every Layoutable in its visual
        // subtree.
        foreach (var visual in _view.GetVisualDescendants())
        {
            if (visual is Layoutable layoutable)
                layoutable.InvalidateArrange();
        }
    }

    private void UpdateDataContext(object? value)
    {
        // A null value hides the view; the overlap event is raised only when visibility actually
        // flips.
        var shouldBeVisible = value is not null;
        var visibilityChanged = _view.IsVisible != shouldBeVisible;
        _view.IsVisible = shouldBeVisible;
        if (visibilityChanged)
            RaiseOverlapBoundsChanged();

        if (!shouldBeVisible)
        {
            UpdateSentiment(null);
            // DataContext is written only when it differs from the current value.
            if (_view.DataContext is not null)
                _view.DataContext = null;

            return;
        }

        UpdateSentiment(value as ViewModels.DataGrid.Cells.CellViewModelBase);
        if (!ReferenceEquals(_view.DataContext, value))
            _view.DataContext = value;
    }

    private void ResetView()
    {
        _pendingViewReset = false;
        UpdateDataContext(null);
    }

    private void CacheOverlapBoundsSource()
    {
        Control? source = null;
        // The view itself or any descendant may be the source, but marking more than one control
        // throws.
        if (Behaviors.HideOverlappedCellsBehavior.GetIsOverlapBoundsSource(_view))
            source = _view;

        foreach (var control in _view.GetVisualDescendants().OfType<Control>())
        {
            if (!Behaviors.HideOverlappedCellsBehavior.GetIsOverlapBoundsSource(control))
                continue;

            if (source is not null)
            {
                throw new InvalidOperationException(
                    $"Cell view '{_view.GetType().FullName}' has more than one overlap bounds source. " +
                    $"Mark exactly one control with {nameof(Behaviors.HideOverlappedCellsBehavior.IsOverlapBoundsSourceProperty)}.");
            }

            source = control;
        }

        SetOverlapBoundsSource(source);
    }

    private void SetOverlapBoundsSource(Control? source)
    {
        ClearOverlapBoundsSourceSubscriptions();
        _overlapBoundsSource = source;
        if (source is not null)
        {
            Visual? current = source;
            // Walks parents up to the border; reaching null means the source is outside
            // PART_CellBorder, so subscriptions are undone before throwing.
            while (current is not null && !ReferenceEquals(current, _content))
            {
                current.PropertyChanged += OverlapBoundsSourceVisualOnPropertyChanged;
                _overlapBoundsSourceVisuals.Add(current);
                current = current.GetVisualParent();
            }

            if (current is null)
            {
                ClearOverlapBoundsSourceSubscriptions();
                _overlapBoundsSource = null;
                throw new InvalidOperationException(
                    $"Overlap bounds source in cell view '{_view.GetType().FullName}' is not a visual descendant of PART_CellBorder.");
            }

            UpdateOverlapBoundsSourceVisibility();
        }

        // Raised even for a null source, so listeners also learn that the source was removed.
        RaiseOverlapBoundsChanged();
    }

    private void ClearOverlapBoundsSourceSubscriptions()
    {
        foreach (var visual in _overlapBoundsSourceVisuals)
            visual.PropertyChanged -= OverlapBoundsSourceVisualOnPropertyChanged;

        _overlapBoundsSourceVisuals.Clear();
        _overlapBoundsSourceVisualsVisible = false;
    }

    private void OverlapBoundsSourceVisualOnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.IsVisibleProperty)
        {
            UpdateOverlapBoundsSourceVisibility();
            RaiseOverlapBoundsChanged();
        }
        else if (e.Property == Visual.BoundsProperty)
        {
            RaiseOverlapBoundsChanged();
        }
    }

    private void UpdateOverlapBoundsSourceVisibility()
    {
        // An empty chain counts as not visible.
        _overlapBoundsSourceVisualsVisible =
            _overlapBoundsSourceVisuals.Count > 0 &&
            _overlapBoundsSourceVisuals.All(visual => visual.IsVisible);
    }

    private void RaiseOverlapBoundsChanged()
    {
        RaiseEvent(new RoutedEventArgs(OverlapBoundsChangedEvent));
    }

    private void UpdateSentiment(ViewModels.DataGrid.Cells.CellViewModelBase? cell)
    {
        IPseudoClasses classes = Classes;
        if (classes is null)
            return;

        // With no wrapper the sentiment is null, every comparison is false, and all five classes
        // are cleared.
        var sentiment = (VirtualGrid.Common.Sentiment?)cell?.Sentiment;
        classes.Set(":sentiment-positive", sentiment > VirtualGrid.Common.Sentiment.Neutral);
        classes.Set(":sentiment-negative", sentiment < VirtualGrid.Common.Sentiment.Neutral);
        classes.Set(":sentiment-neutral", sentiment == VirtualGrid.Common.Sentiment.Neutral);
        classes.Set(":sentiment-low", sentiment is VirtualGrid.Common.Sentiment.VeryLow or VirtualGrid.Common.Sentiment.Low);
        classes.Set(":sentiment-high", sentiment is VirtualGrid.Common.Sentiment.High or VirtualGrid.Common.Sentiment.VeryHigh);
    }

    private void CloseOpenContextMenu()
    {
        var menu = _openContextMenu;
        // The field is cleared before Close, so the host stops tracking the menu before it closes.
        _openContextMenu = null;

        if (menu is null)
            return;

        menu.Close();
        // Generated menu items are removed only after the menu has been closed.
        Behaviors.BuildContextMenuBehavior.ClearGeneratedItems(menu);
    }
}
