using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;
using MITEVEX.ViewModels.ViewModels;

namespace MITEVEX.Views.Behaviors;

/// <summary>
/// Gives a shell window the key bindings its shell view model lists, and swaps them when the
/// window gets another data context.
/// </summary>
public class AttachKeyBindingsBehavior : Behavior<Window>
{
    /// <summary>
    /// Holds only the bindings this behavior added, so Detach removes those and leaves any other
    /// key bindings on the window untouched.
    /// </summary>
    private readonly List<KeyBinding> _attached = new();

    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject is null)
            return;

        AssociatedObject.DataContextChanged += OnDataContextChanged;
        Attach(AssociatedObject);
    }

    protected override void OnDetaching()
    {
        if (AssociatedObject is not null)
        {
            AssociatedObject.DataContextChanged -= OnDataContextChanged;
            Detach(AssociatedObject);
        }

        base.OnDetaching();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (AssociatedObject is null)
            return;

        // Removing first keeps the previous shell's bindings from piling up. With a non-shell data
        // context, the window keeps none from this behavior.
        Detach(AssociatedObject);
        Attach(AssociatedObject);
    }

    private void Attach(Window window)
    {
        if (window.DataContext is not ShellViewModel shell)
            return;

        foreach (var info in shell.Commands.KeyBindingInfos)
        {
            var binding = ShellKeyBindings.Create(info, window);
            _attached.Add(binding);
            window.KeyBindings.Add(binding);
        }
    }

    private void Detach(Window window)
    {
        foreach (var binding in _attached)
            window.KeyBindings.Remove(binding);

        _attached.Clear();
    }
}
