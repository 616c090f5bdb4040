using System;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactions.Custom;

namespace VirtualGrid.Avalonia.Behaviors;

/// <summary>
/// Выполняет команду при отпускании указателя и передает в параметре признак того, что удерживается командный модификатор платформы.
/// </summary>
public class CommandModifierExecuteCommandOnPointerReleasedBehavior : ExecuteCommandRoutedEventBehaviorBase
{
    /// <summary>
    /// Returns the disposable observable subscription to dispose when the behavior or the attachment is detached.
    /// </summary>
    protected override IDisposable? OnAttachedToVisualTreeOverride()
    {
        /* Подключает обработчик отпускания указателя к исходному элементу или к связанному объекту. */
        var sourceControl = SourceControl ?? AssociatedObject;
        // Without a source control an empty disposable is returned, so detaching works the same
        // way in both cases.
        return sourceControl is null
            ? Disposable.Empty
            : sourceControl.AddDisposableHandler(
                InputElement.PointerReleasedEvent,
                OnPointerPressed,
                EventRoutingStrategy);
    }

    private void OnPointerPressed(object? sender, PointerReleasedEventArgs e)
    {
        /* Передает в параметре команды признак совпадения текущих модификаторов с командным и выполняет команду. */
        if (e.Handled)
        {
            return;
        }

        // The modifiers must match exactly, so with Ctrl as the command modifier, Ctrl+Shift gives
        // false. Missing platform settings also give false.
        var value = Application.Current?.PlatformSettings?.HotkeyConfiguration.CommandModifiers ==
                    e.KeyModifiers;

        // This overwrites CommandParameter on every release, replacing any value set or bound to
        // it.
        CommandParameter = value;
        if (ExecuteCommand())
        {
            e.Handled = MarkAsHandled;
        }
    }
}
