using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace MITEVEX.Core.Views.Behaviors;

/// <summary>
/// Set <c>IsSet</c> on an input to give it the focus once it has loaded.
/// </summary>
public static class FocusOnLoadedBehavior
{
    public static readonly AttachedProperty<bool> IsSetProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsSet", typeof(FocusOnLoadedBehavior));

    static FocusOnLoadedBehavior()
    {
        IsSetProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            control.Loaded -= OnLoaded;
            if (e.GetNewValue<bool>())
            {
                control.Loaded += OnLoaded;
                if (control.IsLoaded)
                {
                    Focus(control);
                }
            }
        });
    }

    public static bool GetIsSet(Control control) => control.GetValue(IsSetProperty);

    public static void SetIsSet(Control control, bool value) => control.SetValue(IsSetProperty, value);

    private static void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control)
        {
            Focus(control);
        }
    }

    private static void Focus(Control control) => Dispatcher.UIThread.Post(() => control.Focus());
}
