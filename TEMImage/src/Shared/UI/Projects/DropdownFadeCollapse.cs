using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace TEMImage.Shared.UI.Projects;

/// <summary>
/// Private constructor: the type exists only to own the attached properties, and every behaviour
/// runs from the IsOpen change handler.
/// </summary>
public sealed class DropdownFadeCollapse : AvaloniaObject
{
    public static readonly AttachedProperty<bool> IsOpenProperty =
        AvaloniaProperty.RegisterAttached<DropdownFadeCollapse, Control, bool>("IsOpen", false);

    public static readonly AttachedProperty<double> OpenMaxHeightProperty =
        AvaloniaProperty.RegisterAttached<DropdownFadeCollapse, Control, double>("OpenMaxHeight", 620);

    /// <summary>Non-zero holds the element in layout (opacity 0) for this many milliseconds after
    /// closing before collapsing it.</summary>
    public static readonly AttachedProperty<int> CollapseDelayProperty =
        AvaloniaProperty.RegisterAttached<DropdownFadeCollapse, Control, int>("CollapseDelay", 0);

    private DropdownFadeCollapse()
    {
    }

    static DropdownFadeCollapse()
    {
        IsOpenProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            if (e.NewValue is bool isOpen)
                OnIsOpenChanged(control, isOpen);
        });
    }

    public static void SetIsOpen(AvaloniaObject element, bool value) => element.SetValue(IsOpenProperty, value);
    public static bool GetIsOpen(AvaloniaObject element) => element.GetValue(IsOpenProperty);
    public static void SetOpenMaxHeight(AvaloniaObject element, double value) => element.SetValue(OpenMaxHeightProperty, value);
    public static double GetOpenMaxHeight(AvaloniaObject element) => element.GetValue(OpenMaxHeightProperty);
    public static void SetCollapseDelay(AvaloniaObject element, int value) => element.SetValue(CollapseDelayProperty, value);
    public static int GetCollapseDelay(AvaloniaObject element) => element.GetValue(CollapseDelayProperty);

    // Rapid toggles each schedule a delayed MaxHeight=0; without a version bump, a toggle back to
    // open inside that window would have a stale deferred shrink collapse it out from under the user.
    private static readonly AttachedProperty<int> ChangeVersionProperty =
        AvaloniaProperty.RegisterAttached<DropdownFadeCollapse, Control, int>("ChangeVersion", 0);

    private static void SetChangeVersion(AvaloniaObject element, int value) => element.SetValue(ChangeVersionProperty, value);
    private static int GetChangeVersion(AvaloniaObject element) => element.GetValue(ChangeVersionProperty);

    /// <summary>
    /// async void because it is invoked from a property-changed handler; the version bump must
    /// happen before any await so later toggles invalidate this call.
    /// </summary>
    private static async void OnIsOpenChanged(Control control, bool isOpen)
    {
        var version = GetChangeVersion(control) + 1;
        SetChangeVersion(control, version);
        if (isOpen)
        {
            // Restores the height synchronously, so a pending deferred shrink from an earlier
            // close sees a newer version and does nothing.
            control.MaxHeight = GetOpenMaxHeight(control);
            control.IsHitTestVisible = true;
            control.Opacity = 1;
            return;
        }
        // Hidden from hit-testing and faded out immediately; the shrink is deferred by the collapse delay.
        control.IsHitTestVisible = false;
        control.Opacity = 0;
        var delay = GetCollapseDelay(control);
        if (delay > 0)
            await Task.Delay(delay);
        // Both checks are needed: the version rejects superseded closes, and IsOpen guards against
        // a reopen that was set without passing through this handler.
        if (GetChangeVersion(control) == version && !GetIsOpen(control))
            control.MaxHeight = 0;
    }
}
