/*
 * Scrolls a ListBox back to its start whenever its ItemsSource is replaced. It listens to every
 * property change on the list and acts only on that one property.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;

namespace MITEVEX.Views.Behaviors;

public class ResetScrollOnItemsSourceChangedBehavior : Behavior<ListBox>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        if (AssociatedObject is not null)
        {
            AssociatedObject.PropertyChanged += OnPropertyChanged;
        }
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        if (AssociatedObject is not null)
        {
            AssociatedObject.PropertyChanged -= OnPropertyChanged;
        }
    }

    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ItemsControl.ItemsSourceProperty)
        {
            // Takes the first ScrollViewer among the list's visual descendants; if none exists
            // yet, for example before the template is applied, nothing scrolls.
            var scroller = AssociatedObject?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();

            scroller?.ScrollToHome();
        }
    }
}
