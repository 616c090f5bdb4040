using System;
using Avalonia.Controls;
using Avalonia.Input;
using MITEVEX.ViewModels.ViewModels;

namespace MITEVEX.Views.Behaviors;

internal static class ShellKeyBindings
{
    internal static KeyBinding Create(KeyBindingInfo info, Window window) =>
            new()
            {
                Gesture = GetGesture(info.Shortcut, OperatingSystem.IsMacOS()),
                Command = info.Command,
                CommandParameter = new ShellCommandParameter(info.CommandParameter, () => window.DataContext),
            };

    internal static KeyGesture GetGesture(ShellShortcut shortcut, bool isMacOS)
    {
        // Command on macOS and Control elsewhere, so each shortcut keeps the same letter on both
        // platforms.
        var mod = isMacOS ? KeyModifiers.Meta : KeyModifiers.Control;

        return shortcut switch
        {
            ShellShortcut.FocusChart => new KeyGesture(Key.E, mod),
            ShellShortcut.FocusProductsPanel => new KeyGesture(Key.B, mod),
            ShellShortcut.FocusAuxPanel => new KeyGesture(Key.P, mod),
            ShellShortcut.FocusQuickOrder => new KeyGesture(Key.O, mod),
            // this and main menu show / hide
            ShellShortcut.OpenQuickSearch => new KeyGesture(Key.G, mod),
            ShellShortcut.OpenSettings => new KeyGesture(Key.U, mod),
            ShellShortcut.OpenMainMenu => new KeyGesture(Key.G, mod),
            ShellShortcut.ReopenClosedTab => new KeyGesture(Key.T, mod | KeyModifiers.Alt),
            ShellShortcut.NewTab => new KeyGesture(Key.T, mod),
            ShellShortcut.CloseTab => new KeyGesture(Key.W, mod),
            ShellShortcut.NextTab => isMacOS ? new KeyGesture(Key.OemCloseBrackets, mod | KeyModifiers.Shift) : new KeyGesture(Key.Tab, KeyModifiers.Control),
            ShellShortcut.PreviousTab => isMacOS ? new KeyGesture(Key.OemOpenBrackets, mod | KeyModifiers.Shift) : new KeyGesture(Key.Tab, KeyModifiers.Control | KeyModifiers.Shift),
            ShellShortcut.Cancel => new KeyGesture(Key.K, mod),
            _ => throw new ArgumentOutOfRangeException(nameof(shortcut), shortcut, null),
        };
    }
}
