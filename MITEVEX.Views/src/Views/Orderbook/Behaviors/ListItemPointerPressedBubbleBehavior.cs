/*
 * Runs a bindable command whenever the attached control is pressed. Once the control joins the
 * visual tree, a bubbling pointer-pressed handler is added, and its removal is tied to the base
 * class's disposable collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactions.Custom;
using MITEVEX.Core.Views.Behaviors;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Windows.Input;
using VirtualGrid.Avalonia.Behaviors;

namespace MITEVEX.Views.Views.Orderbook.Behaviors
{
    public class ListItemPointerPressedBubbleBehavior : LegacyAttachedToVisualTreeBehavior<Control>
    {
        public static readonly StyledProperty<ICommand?> CommandProperty =
          AvaloniaProperty.Register<ExecuteCommandBehaviorBase, ICommand?>(nameof(Command));

        public ICommand? Command
        {
            get => GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        protected override void OnAttachedToVisualTree(CompositeDisposable disposable)
        {
            if (AssociatedObject == null)
            {
                return;
            }
            // The final true means presses that child controls have already marked handled still
            // reach this handler.
            AssociatedObject.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Bubble, true);
            // Disposing the collection removes the handler, so reattaching does not stack
            // duplicate handlers.
            Disposable.Create(AssociatedObject, o => o?.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed))!
                .DisposeWith(disposable);
        }

        private void OnPointerPressed(object? sender, RoutedEventArgs e)
        {
            // The command gets a null parameter; if no command is bound, nothing happens.
            Command?.Execute(null);
        }
    }
}
