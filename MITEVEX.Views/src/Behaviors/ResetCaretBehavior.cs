/*
 * Moves the caret of the nearest enclosing TextBox to the end of its text when a pointer release
 * makes the inherited command run. While the behavior is attached to the visual tree, the release
 * handler sits on SourceControl, or on the associated control when SourceControl is null, and it
 * is removed on detach.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactions.Custom;
using Avalonia.Input;
using System.Linq;
using Avalonia.VisualTree;

namespace MITEVEX.Views.Behaviors;

public class ResetCaretBehavior : ExecuteCommandOnPointerReleasedBehavior
{
    private IDisposable? _disposable;

    protected override void OnAttachedToVisualTree()
    {
        var input = SourceControl ?? AssociatedObject;
        // Drops any earlier registration first, so a re-attach does not leave two handlers.
        _disposable?.Dispose();
        // Tunnel routing runs this on the way down, before bubbling handlers on the released
        // element.
        _disposable = input?.AddDisposableHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel);
        base.OnAttached();
    }

    protected override void OnDetachedFromVisualTree()
    {
        _disposable?.Dispose();
        base.OnDetachedFromVisualTree();
    }

    private void OnPointerReleased(object? sender, RoutedEventArgs e)
    {
        if (e.Handled)
            return;

        // The caret moves and the event is marked only when ExecuteCommand reports true.
        if (ExecuteCommand())
        {
            this.ResetCaret();
            
            e.Handled = MarkAsHandled;
        }
    }
    private void ResetCaret()
    {
        var parentTextbox = AssociatedObject
            ?.GetVisualAncestors()
            ?.Where(x => x is TextBox)
            ?.FirstOrDefault();

        if (parentTextbox is TextBox textbox)
        {
            // Places the caret after the last character: text "abc" gives index 3, and null text
            // gives 0.
            textbox.CaretIndex = textbox.Text?.Length ?? 0;
        }
    }
}
