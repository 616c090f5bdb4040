/*
 * Keeps the vertical scroll offsets of a main and a pinned TreeDataGrid in step inside a
 * DataGridView. On attach, the behavior hooks each grid's TemplateApplied event and its current
 * ScrollViewer. A vertical offset change in either viewer is then copied to the other. The pinned
 * viewer's scroll bars are suppressed, and when the pinned grid becomes visible its offset is set
 * from the main one. Grid event handlers are tied to the attach-time disposable, while scroll
 * viewer handlers are removed in OnDetaching.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Xaml.Interactivity;
using VirtualGrid.Avalonia.Behaviors;
using DisposableExtensions = System.Reactive.Disposables.Fluent.DisposableExtensions;

namespace VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

public class SyncScrollViewersBehavior: LegacyAttachedToVisualTreeBehavior<DataGridView>
{
    public static readonly StyledProperty<TreeDataGrid> MainTreeDataGridProperty =
        AvaloniaProperty.Register<SyncScrollViewersBehavior, TreeDataGrid>(nameof(MainTreeDataGrid));

    /// <summary>
    /// Set by element name; when null, that grid is skipped during attachment.
    /// </summary>
    [ResolveByName]
    public TreeDataGrid MainTreeDataGrid
    {
        get => GetValue(MainTreeDataGridProperty);
        set => SetValue(MainTreeDataGridProperty, value);
    }

    public static readonly StyledProperty<TreeDataGrid> PinnedTreeDataGridProperty =
        AvaloniaProperty.Register<SyncScrollViewersBehavior, TreeDataGrid>(nameof(PinnedTreeDataGrid));

    [ResolveByName]
    public TreeDataGrid PinnedTreeDataGrid
    {
        get => GetValue(PinnedTreeDataGridProperty);
        set => SetValue(PinnedTreeDataGridProperty, value);
    }

    /// <summary>
    /// Whether the matching viewer field currently has this behavior's ScrollChanged handler
    /// attached.
    /// </summary>
    private bool _mainSubscribed;
    private bool _pinnedSubscribed;

    /// <summary>
    /// The viewers whose offsets are copied; replaced when a grid re-applies its template.
    /// </summary>
    private ScrollViewer? _mainScrollViewer;
    private ScrollViewer? _pinnedScrollViewer;

    protected override void OnAttachedToVisualTree(CompositeDisposable disposable)
    {
        if (MainTreeDataGrid is not null)
        {
            // Applying the template again can produce a new ScrollViewer, so each application
            // re-attaches.
            MainTreeDataGrid.TemplateApplied += MainTreeDataGridOnTemplateApplied;

            DisposableExtensions.DisposeWith(Disposable.Create(MainTreeDataGrid,
                x => { x.TemplateApplied -= MainTreeDataGridOnTemplateApplied; }), disposable);

            // Covers a template that was already applied before the behavior attached.
            if (MainTreeDataGrid.Scroll is ScrollViewer scroll)
            {
                AttachMainScrollViewer(scroll);
            }
        }

        if (PinnedTreeDataGrid is not null)
        {
            PinnedTreeDataGrid.TemplateApplied += PinnedTreeDataGridOnTemplateApplied;

            DisposableExtensions.DisposeWith(Disposable.Create(PinnedTreeDataGrid,
                x => { x.TemplateApplied -= PinnedTreeDataGridOnTemplateApplied; }), disposable);
            
            // When the pinned grid becomes visible and both viewers are known, its offset is set
            // from the main viewer so it shows the same rows.
            PinnedTreeDataGrid.GetObservable(Visual.IsVisibleProperty)
                .Subscribe(visibility =>
                {
                    if(visibility == true && _mainScrollViewer is not null && _pinnedScrollViewer is not null)
                        SyncScrollViewers(_mainScrollViewer, _pinnedScrollViewer);
                }).DisposeWith(disposable);

            
            if (PinnedTreeDataGrid.Scroll is ScrollViewer scroll)
            {
                AttachPinnedScrollViewer(scroll);
            }
        }
    }

    private void MainTreeDataGridOnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        if (MainTreeDataGrid is not null)
        {
            if (MainTreeDataGrid.Scroll is ScrollViewer scroll)
            {
                AttachMainScrollViewer(scroll);
            }
        }
    }

    private void PinnedTreeDataGridOnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        if (PinnedTreeDataGrid is not null)
        {
            if (PinnedTreeDataGrid.Scroll is ScrollViewer scroll)
            {
                AttachPinnedScrollViewer(scroll);
            }
        }
    }

    private void AttachMainScrollViewer(ScrollViewer scroll)
    {
        // Returns early for the same viewer, so the attach path and TemplateApplied can both reach
        // here without subscribing twice.
        if (_mainSubscribed && ReferenceEquals(_mainScrollViewer, scroll))
            return;

        // Switching to a new viewer unsubscribes the old one first.
        if (_mainScrollViewer is not null && _mainSubscribed)
        {
            _mainScrollViewer.ScrollChanged -= MainScrollOnScrollChanged;
        }

        scroll.ScrollChanged += MainScrollOnScrollChanged;
        _mainScrollViewer = scroll;
        _mainSubscribed = true;
    }

    private void AttachPinnedScrollViewer(ScrollViewer scroll)
    {
        if (_pinnedSubscribed && ReferenceEquals(_pinnedScrollViewer, scroll))
            return;

        // Hidden keeps vertical scrolling working without a visible bar; Disabled turns off
        // horizontal scrolling on the pinned grid.
        scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

        if (_pinnedScrollViewer is not null && _pinnedSubscribed)
        {
            _pinnedScrollViewer.ScrollChanged -= PinnedScrollOnScrollChanged;
        }

        scroll.ScrollChanged += PinnedScrollOnScrollChanged;
        _pinnedScrollViewer = scroll;
        _pinnedSubscribed = true;
    }

    private void DetachMainScrollViewer()
    {
        if (_mainScrollViewer is not null && _mainSubscribed)
        {
            _mainScrollViewer.ScrollChanged -= MainScrollOnScrollChanged;
        }

        _mainSubscribed = false;
        _mainScrollViewer = null;
    }

    private void DetachPinnedScrollViewer()
    {
        if (_pinnedScrollViewer is not null && _pinnedSubscribed)
        {
            _pinnedScrollViewer.ScrollChanged -= PinnedScrollOnScrollChanged;
        }

        _pinnedSubscribed = false;
        _pinnedScrollViewer = null;
    }

    private void MainScrollOnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Only vertical movement is mirrored. Horizontal-only scrolls and extent or viewport
        // changes with a zero Y offset delta are ignored.
        if (_pinnedScrollViewer is not null && !IsZero(e.OffsetDelta.Y))
        {
            // Setting the pinned offset raises the pinned handler, which copies back the Y the
            // main viewer already has, so the exchange settles once both are equal.
            SyncScrollViewers(_mainScrollViewer, _pinnedScrollViewer);
        }
    }

    private void PinnedScrollOnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_mainScrollViewer is not null && !IsZero( e.OffsetDelta.Y))
        {
            SyncScrollViewers(_pinnedScrollViewer, _mainScrollViewer);
        }
    }

    private static void SyncScrollViewers(ScrollViewer? source, ScrollViewer? target)
    {
        // Copies only Y; the target keeps its own horizontal offset.
        target.Offset = target.Offset.WithY(source.Offset.Y);
    }
    
    /// <summary>
    /// True only for 0 and -0, since no nonzero double has a smaller magnitude than double.Epsilon;
    /// any real movement counts.
    /// </summary>
    private static bool IsZero(double value) => Math.Abs(value) < double.Epsilon;

    /// <summary>
    /// Unsubscribes from both viewers and clears them. The grid-level subscriptions are tied to the
    /// disposable passed to OnAttachedToVisualTree instead.
    /// </summary>
    protected override void OnDetaching()
    {
        DetachMainScrollViewer();
        DetachPinnedScrollViewer();
    }
}
