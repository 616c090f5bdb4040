/*
 * Mirrors the TreeDataGrid's horizontal scroll offset into PinnedGroupCellLayer's HorizontalOffset
 * value on the grid. It follows ScrollChanged on the current ScrollViewer, and it re-resolves that
 * viewer on TemplateApplied. The _scrollViewer field holds the only subscription state, and
 * AttachScrollViewer swaps it. The disposable added on attach removes both subscriptions and
 * resets the offset to 0.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using System.Reactive.Disposables;
using VirtualGrid.Avalonia.Behaviors;
using VirtualGrid.Avalonia.Views.DataGrid.Cells;

namespace VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

/// <summary>
/// Represents a behavior for DataGrid
/// </summary>
public sealed class PinGroupCellsBehavior
    : LegacyDisposingBehavior<global::Avalonia.Controls.TreeDataGrid>
{
    private ScrollViewer? _scrollViewer;

    /// <summary>
    /// Подключает отслеживание горизонтальной прокрутки таблицы для закрепленных ячеек групп.
    /// </summary>
    protected override void OnAttached(
        CompositeDisposable disposables)
    {
        var grid = AssociatedObject;
        if (grid is null)
            return;

        grid.TemplateApplied += OnTemplateApplied;
        // If grid.Scroll is null or not a ScrollViewer, the cast yields null. Nothing is then
        // subscribed until a later TemplateApplied supplies a viewer.
        AttachScrollViewer(grid.Scroll as ScrollViewer);

        // The lambda is static and takes the behavior as its state, so cleanup reads
        // AssociatedObject when it is disposed rather than when it is attached.
        disposables.Add(
            Disposable.Create(
                this,
                static behavior =>
                {
                    var grid = behavior.AssociatedObject;
                    if (grid is not null)
                    {
                        grid.TemplateApplied -=
                            behavior.OnTemplateApplied;
                        PinnedGroupCellLayer.SetHorizontalOffset(
                            grid,
                            0);
                    }

                    behavior.AttachScrollViewer(null);
                }));
    }

    private void OnTemplateApplied(
        object? sender,
        TemplateAppliedEventArgs e)
    {
        AttachScrollViewer(
            AssociatedObject?.Scroll as ScrollViewer);
    }

    private void AttachScrollViewer(
        ScrollViewer? scrollViewer)
    {
        /* Отключает наблюдение за предыдущим ScrollViewer. */
        if (ReferenceEquals(_scrollViewer, scrollViewer))
            return;

        if (_scrollViewer is not null)
        {
            _scrollViewer.ScrollChanged -=
                OnScrollChanged;
        }

        _scrollViewer = scrollViewer;

        if (_scrollViewer is not null)
        {
            _scrollViewer.ScrollChanged +=
                OnScrollChanged;

            // Publishes at once so the offset matches the new viewer's current position without
            // waiting for the next scroll.
            PublishHorizontalOffset(
                _scrollViewer.Offset.X);
        }
    }

    private void OnScrollChanged(
        object? sender,
        ScrollChangedEventArgs e)
    {
        // Horizontal changes smaller than 0.01 are ignored. For example, a purely vertical scroll
        // has OffsetDelta.X = 0.
        if (Math.Abs(e.OffsetDelta.X) < 0.01)
            return;

        if (sender is ScrollViewer scrollViewer)
        {
            PublishHorizontalOffset(
                scrollViewer.Offset.X);
        }
    }

    private void PublishHorizontalOffset(
        double offset)
    {
        var grid = AssociatedObject;
        if (grid is null)
            return;

        // Skips the write when the stored offset is within 0.01 of the new one, for example a
        // stored 120.004 against a new 120.0.
        if (Math.Abs(
                PinnedGroupCellLayer
                    .GetHorizontalOffset(grid) -
                offset) < 0.01)
        {
            return;
        }

        PinnedGroupCellLayer
            .SetHorizontalOffset(grid, offset);
    }
}
