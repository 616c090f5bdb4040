/*
 * Each behavior sits in a static list while its control is in the visual tree. DropAt, called by
 * the drag behavior on release, picks from that list the enabled, visible targets with a handler
 * that lie under the point in the same top level, innermost first. The first target whose handler
 * validates gets Execute, and its result is returned. If no handler validates, DropAt returns
 * false.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;

namespace Avalonia.Xaml.Interactions.DragAndDrop;

/// <summary>
/// Takes a managed drag dropped on its control and hands it to <see cref="Handler"/>, with the
/// dragged context as source and the control's DataContext as target.
/// </summary>
public class ManagedContextDropBehavior : StyledElementBehavior<Control>
{
    public static readonly StyledProperty<IDropHandler?> HandlerProperty =
        AvaloniaProperty.Register<ManagedContextDropBehavior, IDropHandler?>(nameof(Handler));

    public static readonly StyledProperty<bool> AllowDropProperty =
        AvaloniaProperty.Register<ManagedContextDropBehavior, bool>(nameof(AllowDrop), true);

    /// <summary>
    /// The list is shared by every instance; attach and detach keep it in step with the visual
    /// tree.
    /// </summary>
    private static readonly List<ManagedContextDropBehavior> Attached = new();

    public IDropHandler? Handler
    {
        get => GetValue(HandlerProperty);
        set => SetValue(HandlerProperty, value);
    }

    public bool AllowDrop
    {
        get => GetValue(AllowDropProperty);
        set => SetValue(AllowDropProperty, value);
    }

    protected override void OnAttachedToVisualTree()
    {
        base.OnAttachedToVisualTree();
        Attached.Add(this);
    }

    protected override void OnDetachedFromVisualTree()
    {
        base.OnDetachedFromVisualTree();
        Attached.Remove(this);
    }

    /// <summary>
    /// Drops on the innermost attached drop target under the point that validates the drag.
    /// </summary>
    internal static bool DropAt(TopLevel topLevel, Point position, KeyModifiers modifiers)
    {
        var service = ManagedDragDropService.Instance;
        // TranslatePoint gives null when there is no common visual root, which drops that
        // candidate. The bounds are tested at the control's own origin. Depth is the count of
        // visual ancestors, so a cell inside a row is tried before the row.
        var candidates = Attached
            .Where(b => b is { IsEnabled: true, AllowDrop: true, Handler: not null, AssociatedObject: { IsEffectivelyVisible: true } })
            .Where(b => ReferenceEquals(TopLevel.GetTopLevel(b.AssociatedObject), topLevel))
            .Select(b => (Behavior: b, Point: topLevel.TranslatePoint(position, b.AssociatedObject!)))
            .Where(c => c.Point is { } p && new Rect(c.Behavior.AssociatedObject!.Bounds.Size).Contains(p))
            .OrderByDescending(c => c.Behavior.AssociatedObject!.GetVisualAncestors().Count())
            .ToList();

        foreach (var (behavior, point) in candidates)
        {
            var target = behavior.AssociatedObject!;
            // Each candidate gets a new DataObject, which holds the payload under DataFormat only
            // when both are set.
            var data = new DataObject();
            if (service.DataFormat is { } format && service.Payload is { } payload)
                data.Set(format, payload);
            var args = new DragEventArgs(DragDrop.DropEvent, data, target, point!.Value, modifiers)
            {
                DragEffects = DragDropEffects.Move,
            };

            var handler = behavior.Handler!;
            // If Validate fails, the next outer candidate is tried. Once Validate succeeds,
            // Execute's result is returned, even false, and no other candidate is tried.
            if (!handler.Validate(target, args, service.Payload, target.DataContext, null))
                continue;

            return handler.Execute(target, args, service.Payload, target.DataContext, null);
        }

        return false;
    }
}
