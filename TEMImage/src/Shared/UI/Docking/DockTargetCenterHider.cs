/*
 * Hides the center drop zone of dock targets, or the whole target when it sits in a
 * ReturnOnCloseHostWindow. Setting the attached IsEnabled to true hooks a target once. From then
 * on, each attach to the visual tree posts a hide, and each layout pass hides again directly.
 * Center parts are found among visual descendants by their template part name. Each part and all
 * of its descendants are made invisible, non-hit-testable and zero-sized.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using System.Linq;

namespace TEMImage.Shared.UI.Docking;

public sealed class DockTargetCenterHider : AvaloniaObject
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<DockTargetCenterHider, DockTargetBase, bool>(
            "IsEnabled");

    private static readonly AttachedProperty<bool> IsHookedProperty =
        AvaloniaProperty.RegisterAttached<DockTargetCenterHider, DockTargetBase, bool>(
            "IsHooked");

    private DockTargetCenterHider() { }

    static DockTargetCenterHider()
    {
        IsEnabledProperty.Changed.AddClassHandler<DockTargetBase>((target, e) =>
        {
            if (e.NewValue is true)
                Attach(target);
        });
    }

    public static bool GetIsEnabled(AvaloniaObject obj)
        => obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(AvaloniaObject obj, bool value)
        => obj.SetValue(IsEnabledProperty, value);

    private static bool GetIsHooked(AvaloniaObject obj)
        => obj.GetValue(IsHookedProperty);

    private static void SetIsHooked(AvaloniaObject obj, bool value)
        => obj.SetValue(IsHookedProperty, value);

    private static void Attach(DockTargetBase target)
    {
        // Guards against adding the two event handlers a second time when IsEnabled is set to true
        // more than once on the same target.
        if (GetIsHooked(target))
            return;

        SetIsHooked(target, true);

        target.AttachedToVisualTree += (_, _) => ScheduleHide(target);
        // Runs on every layout pass so that parts which reappear after the first hide are hidden
        // again.
        target.LayoutUpdated += (_, _) => HideCenterParts(target);

        ScheduleHide(target);
    }

    private static void ScheduleHide(DockTargetBase target)
    {
        // Runs the hide later on the UI thread at Loaded priority rather than inside the calling
        // event.
        Dispatcher.UIThread.Post(
            () => HideCenterParts(target),
            DispatcherPriority.Loaded);
    }

    private static void HideCenterParts(DockTargetBase target)
    {
        // If this target lives inside our return-on-close host window,
        // hide the ENTIRE target, not just its center selector.
        if (target.GetVisualRoot() is ReturnOnCloseHostWindow)
        {
            Hide(target);

            // The descendants are copied to a list before their properties are changed.
            foreach (var descendant in target.GetVisualDescendants().OfType<Control>().ToList())
                Hide(descendant);

            return;
        }

        foreach (var control in target.GetVisualDescendants().OfType<Control>().ToList())
        {
            if (!IsCenterPart(control))
                continue;

            Hide(control);

            foreach (var descendant in control.GetVisualDescendants().OfType<Control>().ToList())
                Hide(descendant);
        }
    }

    /// <summary>
    /// Only these two template part names count as the center; side targets are left visible.
    /// </summary>
    private static bool IsCenterPart(Control control)
        => control.Name is "PART_CenterSelector" or "PART_CenterIndicator";

    /// <summary>
    /// Clears visibility, hit testing, opacity, size limits and margin together, so the control
    /// takes no layout space and gets no input.
    /// </summary>
    private static void Hide(Control control)
    {
        control.IsVisible = false;
        control.IsHitTestVisible = false;
        control.Opacity = 0;
        control.Width = 0;
        control.Height = 0;
        control.MinWidth = 0;
        control.MinHeight = 0;
        control.MaxWidth = 0;
        control.MaxHeight = 0;
        control.Margin = new Thickness(0);
    }
}
