using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;

namespace MITEVEX.Views.Behaviors;

/// <summary>
/// Closes the popup when Escape is pressed inside it.
/// </summary>
public class ClosePopupOnEscapeBehavior : Behavior<Popup>
{
    /// <summary>
    /// The child is remembered so the handler comes off the same child it went onto, even if the
    /// popup's child changes while open.
    /// </summary>
    private Control? _child;

    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject is null)
            return;

        AssociatedObject.Opened += OnOpened;
        AssociatedObject.Closed += OnClosed;
    }

    protected override void OnDetaching()
    {
        if (AssociatedObject is not null)
        {
            AssociatedObject.Opened -= OnOpened;
            AssociatedObject.Closed -= OnClosed;
        }

        // Removes the key handler if the behavior is detached while the popup is still open.
        OnClosed(null, EventArgs.Empty);
        base.OnDetaching();
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        _child = AssociatedObject?.Child;
        _child?.AddHandler(InputElement.KeyDownEvent, OnKeyDown);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _child?.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        _child = null;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || AssociatedObject is null)
            return;

        AssociatedObject.IsOpen = false;
        // Marking it handled keeps the Escape from reaching other handlers further up.
        e.Handled = true;
    }
}
