/*
 * Slides the project explorer panel in from the left when it is attached with a pending open
 * animation, and slides it out before running the dock's collapse command. The constructor reads
 * sizes and the duration from application resources, and GetSlideDistance turns them into an
 * off-screen offset. AnimateSlideAsync drives the shared translate transform and the content
 * opacity through temporary transitions, then restores the earlier transitions and snaps to the
 * end state. A flag and the disabled button keep collapse clicks from overlapping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging;
using TEMImage.Lang;
using TEMImage.Shared.UI.Docking;
using TEMImage.Shared.Utilities;

namespace TEMImage.Features.Projects.Presentation.Views;

public partial class ProjectExplorerDockHost : UserControl
{
    /// <summary>
    /// Created once and set as SlidingLayer's render transform; later steps change its X instead of
    /// replacing it.
    /// </summary>
    private readonly TranslateTransform _translate = new();
    private readonly double _minimumSlideDistance;
    private readonly double _slidePadding;
    private readonly int _slideDurationMs;
    private readonly ILogger<ProjectExplorerDockHost> _logger;
    private bool _isCollapsing;

    public ProjectExplorerDockHost()
    {
        InitializeComponent();
        ServiceLocator.TryGet(out _logger);
        // Each resource is cast straight to double, so a missing or non-double resource throws
        // here.
        _minimumSlideDistance = GetDoubleResource("ProjectExplorer.MinimumSlideDistance");
        _slidePadding = GetDoubleResource("Size.Control.Medium") + GetDoubleResource("Space.Medium");
        _slideDurationMs = (int)GetDoubleResource("Duration.Animation.Slide");
        SlidingLayer.RenderTransform = _translate;
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Only positions the panel off-screen early so it does not show in place before the open
        // animation runs. The pending flag is consumed later, on attach.
        if (DataContext is ProjectExplorerDock { HasPendingOpenAnimation: true })
        {
            _translate.X = -GetSlideDistance();
            ProjectExplorerContent.Opacity = 0;
        }
    }

    private async void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is not ProjectExplorerDock dockState
            || !dockState.ConsumePendingOpenAnimation())
        {
            return;
        }

        // The real width is unknown before layout, so a large offset hides the panel until bounds
        // exist.
        _translate.X = -10000;
        ProjectExplorerContent.Opacity = 0;
        // Awaiting an empty job at Loaded priority lets layout run, so GetSlideDistance sees
        // measured bounds.
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Loaded);

        var distance = GetSlideDistance();
        _translate.X = -distance;
        // The slide in starts at 0.9 opacity, not 0.
        ProjectExplorerContent.Opacity = 0.9;
        await AnimateSlideAsync(-distance, 0, 0.9, 1d);
    }

    private async void OnCollapseButtonClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_isCollapsing
            || DataContext is not ProjectExplorerDock dockState
            || !dockState.CanCollapseProjectExplorer)
        {
            return;
        }

        // Checked above to drop a second click while an animation is still running.
        _isCollapsing = true;
        CollapseButton.IsEnabled = false;
        try
        {
            await AnimateSlideAsync(0, -GetSlideDistance(), 1d, 0.9);
            // Runs only after the slide finishes, so the panel is already off-screen when the
            // command acts.
            if (dockState.CollapseProjectExplorerCommand.CanExecute(null))
            {
                dockState.CollapseProjectExplorerCommand.Execute(null);
            }
        }
        catch (Exception exception)
        {
            _logger?.LogError(exception, "Project explorer collapse failed.");
            // On failure the panel is put back fully visible in its open position.
            SetSlideState(0, 1);
        }
        finally
        {
            _isCollapsing = false;
            CollapseButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Example: content width 180, minimum 240, padding 40 gives max(180, 240) + 40 = 280. A
    /// content width of 0, before layout, falls back to the host's width.
    /// </summary>
    private double GetSlideDistance()
    {
        var contentWidth = ProjectExplorerContent.Bounds.Width;
        if (contentWidth <= 0)
        {
            contentWidth = Bounds.Width;
        }

        return Math.Max(contentWidth, _minimumSlideDistance) + _slidePadding;
    }

    private static double GetDoubleResource(string resourceKey)
    {
        return (double)Application.Current!.FindResource(resourceKey)!;
    }

    private async Task AnimateSlideAsync(double fromX, double toX, double fromOpacity, double toOpacity)
    {
        // With no visual root, transitions would not render, so the end state is applied at once.
        if (this.GetVisualRoot() is null)
        {
            SetSlideState(toX, toOpacity);
            return;
        }

        // Cancelled on detach so the wait below ends early instead of running its full duration.
        using var detachedCancellation = new CancellationTokenSource();

        void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs _)
        {
            detachedCancellation.Cancel();
        }

        DetachedFromVisualTree += OnDetachedFromVisualTree;
        var previousTranslateTransitions = _translate.Transitions;
        var previousContentTransitions = ProjectExplorerContent.Transitions;
        try
        {
            // Transitions are cleared so the start state applies instantly instead of animating.
            _translate.Transitions = null;
            ProjectExplorerContent.Transitions = null;
            SetSlideState(fromX, fromOpacity);
            // The empty Render-priority job lets the start state reach the screen before
            // transitions are added. Otherwise the animation would begin from the previous values.
            await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);

            _translate.Transitions = CreateDoubleTransitions(TranslateTransform.XProperty);
            ProjectExplorerContent.Transitions = CreateDoubleTransitions(OpacityProperty);
            SetSlideState(toX, toOpacity);
            // Waits as long as the transitions last, so callers resume after the visual slide
            // ends.
            await Task.Delay(_slideDurationMs, detachedCancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            DetachedFromVisualTree -= OnDetachedFromVisualTree;
            _translate.Transitions = previousTranslateTransitions;
            ProjectExplorerContent.Transitions = previousContentTransitions;
            // Reapplies the end state after the old transitions are restored, including after a
            // cancel.
            SetSlideState(toX, toOpacity);
        }
    }

    private Transitions CreateDoubleTransitions(AvaloniaProperty property)
    {
        return
        [
            new DoubleTransition
            {
                Property = property,
                Duration = TimeSpan.FromMilliseconds(_slideDurationMs),
                Easing = new CubicEaseInOut()
            }
        ];
    }

    private void SetSlideState(double translateX, double opacity)
    {
        _translate.X = translateX;
        SlidingLayer.RenderTransform = _translate;
        ProjectExplorerContent.Opacity = opacity;
    }
}
