/*
 * Records, per TopLevel, which tracked control last received a pointer press, so a shortcut
 * handler in one of several views can ask whether it should react. Both the window key and the
 * control are held weakly, so this table keeps neither alive.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TEMImage.Shared.UI.Shortcuts;

public static class SelectionShortcutTarget
{
    /// <summary>
    /// ConditionalWeakTable drops an entry once its TopLevel is collected, and the WeakReference
    /// lets the control be collected too.
    /// </summary>
    private static readonly ConditionalWeakTable<TopLevel, WeakReference<Control>> Targets = new();

    public static void Track(Control view)
    {
        // Tunnel routing with handledEventsToo records the press even when a child control handles
        // it.
        view.AddHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    public static void Untrack(Control view)
    {
        view.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
    }

    /// <summary>
    /// Returns true when nothing is recorded, when the recorded control was collected, or when it
    /// now lives under a different TopLevel. So before any click, every view counts as the target.
    /// </summary>
    public static bool IsTarget(Control view)
    {
        var topLevel = TopLevel.GetTopLevel(view);
        if (topLevel is null
            || !Targets.TryGetValue(topLevel, out var reference)
            || !reference.TryGetTarget(out var target)
            || !ReferenceEquals(TopLevel.GetTopLevel(target), topLevel))
        {
            return true;
        }

        return ReferenceEquals(target, view);
    }

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control)
            return;

        var topLevel = TopLevel.GetTopLevel(control);
        if (topLevel is not null)
            Targets.AddOrUpdate(topLevel, new WeakReference<Control>(control));
    }
}
