/*
 * Turns shell shortcut entries into Avalonia key bindings. Create takes its gesture from
 * GetGesture, chosen for the running platform, and wraps the entry's parameter in a
 * ShellCommandParameter with a delegate that reads the window's DataContext each time it is
 * called.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using MITEVEX.ViewModels.ViewModels;

namespace MITEVEX.Views.Behaviors;

internal static class ShellKeyBindings
{
    /// <summary>
    /// The DataContext is captured as a delegate rather than a value, so a later change of the
    /// window's DataContext is seen when the delegate is called.
    /// </summary>
    internal static KeyBinding Create(KeyBindingInfo info, Window window) =>
            new()
            {
                Gesture = GetGesture(info.Shortcut, OperatingSystem.IsMacOS()),
                Command = info.Command,
                CommandParameter = new ShellCommandParameter(info.CommandParameter, () => window.DataContext),
            };

    /// <summary>
    /// The platform is a parameter rather than read here, so both branches can be chosen by the
    /// caller; Orders gives Meta+O when isMacOS is true and Control+O otherwise.
    /// </summary>
    internal static KeyGesture GetGesture(ShellShortcut shortcut, bool isMacOS)
    {
        // Command on macOS and Control elsewhere, so each shortcut keeps the same letter on both
        // platforms.
        var mod = isMacOS ? KeyModifiers.Meta : KeyModifiers.Control;

        // Tab switching is the one place where platforms differ beyond the modifier. macOS uses
        // Shift with the bracket keys, and other platforms use Tab. Any shortcut not listed throws
        // ArgumentOutOfRangeException.
        return shortcut switch
        {
            ShellShortcut.Exposures => new KeyGesture(Key.E, mod),
            ShellShortcut.Balances => new KeyGesture(Key.B, mod),
            ShellShortcut.Positions => new KeyGesture(Key.P, mod),
            ShellShortcut.Orders => new KeyGesture(Key.O, mod),
            // this and main menu show / hide
            ShellShortcut.Algos => new KeyGesture(Key.G, mod),
            ShellShortcut.Automations => new KeyGesture(Key.U, mod),
            ShellShortcut.Dma => new KeyGesture(Key.G, mod),
            ShellShortcut.NewDma => new KeyGesture(Key.T, mod | KeyModifiers.Alt),
            ShellShortcut.SelectOrCreateDma => new KeyGesture(Key.T, mod),
            ShellShortcut.Watchlist => new KeyGesture(Key.W, mod),
            ShellShortcut.NextTab => isMacOS ? new KeyGesture(Key.OemCloseBrackets, mod | KeyModifiers.Shift) : new KeyGesture(Key.Tab, KeyModifiers.Control),
            ShellShortcut.PreviousTab => isMacOS ? new KeyGesture(Key.OemOpenBrackets, mod | KeyModifiers.Shift) : new KeyGesture(Key.Tab, KeyModifiers.Control | KeyModifiers.Shift),
            ShellShortcut.KeyFileManager => new KeyGesture(Key.K, mod),
            _ => throw new ArgumentOutOfRangeException(nameof(shortcut), shortcut, null),
        };
    }
}
