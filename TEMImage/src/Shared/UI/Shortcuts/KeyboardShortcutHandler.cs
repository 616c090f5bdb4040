/*
 * Matches key events against gesture strings from settings, such as "Ctrl+R", and runs the bound
 * command or action when they match. Each entry point first skips events that are already handled
 * or that come from an editing control. It then calls Matches, which reparses the text on every
 * event and requires both the key and the Ctrl, Alt, Shift and Meta flags to be equal. On success
 * the event is marked handled so later handlers can skip it. FormatGesture produces text that
 * TryParseGesture reads back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Shared.UI.Shortcuts;

public static class KeyboardShortcutHandler
{
    /// <summary>
    /// Both the formatting and the comparison look only at these four flags.
    /// </summary>
    private const KeyModifiers ShortcutModifierMask =
        KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift | KeyModifiers.Meta;

    /// <summary>
    /// This check skips only TextBox and NumericUpDown sources, which is narrower than
    /// ShouldIgnore, so a ComboBox or MenuItem source can still trigger here.
    /// </summary>
    public static bool TryHandleShortcut(KeyEventArgs e, string gestureText, ICommand? command)
    {
        if (e.Handled || IsTextInputSource(e.Source) || !Matches(gestureText, e))
            return false;

        return TryExecute(command, e);
    }

    public static bool TryHandleEnableDisableShortcut(
        KeyEventArgs e,
        KeyboardShortcutSettings settings,
        ICommand? disableCommand,
        ICommand? enableCommand)
    {
        if (ShouldIgnore(e))
            return false;

        // Disable is tried first, so if both settings hold the same gesture, only disable runs. If
        // disable matches but cannot execute, enable is not tried.
        if (Matches(settings.DisableSelectedData, e))
            return TryExecute(disableCommand, e);

        return Matches(settings.EnableSelectedData, e)
            && TryExecute(enableCommand, e);
    }

    public static bool TryHandleResetLayoutShortcut(
        KeyEventArgs e,
        KeyboardShortcutSettings settings,
        Action resetLayout)
    {
        if (ShouldIgnore(e) || !Matches(settings.ResetLayout, e))
            return false;

        // There is no CanExecute gate: the action always runs once the gesture matches.
        resetLayout();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Flags are written in the fixed order Ctrl, Alt, Shift, Meta, and the key comes from the enum
    /// name. For example, Key.R with Shift and Control gives "Ctrl+Shift+R", and Key.D1 gives "D1",
    /// which TryParseKey parses back.
    /// </summary>
    public static string FormatGesture(Key key, KeyModifiers modifiers)
    {
        modifiers &= ShortcutModifierMask;

        var parts = new List<string>(4);
        if (modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(KeyModifiers.Meta)) parts.Add("Meta");
        parts.Add(key.ToString());

        return string.Join("+", parts);
    }

    internal static bool Matches(string? gestureText, KeyEventArgs e)
    {
        if (!TryParseGesture(gestureText, out var key, out var modifiers))
            return false;

        // Equality is exact, so the gesture "D" does not fire on Shift+D.
        var eventModifiers = e.KeyModifiers & ShortcutModifierMask;
        return e.Key == key && eventModifiers == modifiers;
    }

    internal static bool TryParseGesture(string? gestureText, out Key key, out KeyModifiers modifiers)
    {
        key = Key.None;
        modifiers = KeyModifiers.None;

        if (string.IsNullOrWhiteSpace(gestureText))
            return false;

        // Spaces are trimmed and empty pieces dropped, so "Ctrl + R" parses. "Ctrl++" leaves only
        // Ctrl with no key, and the gesture fails.
        var tokens = gestureText.Split(
            '+',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        foreach (var token in tokens)
        {
            var normalized = token.Trim();
            // Modifier names are case-insensitive and accept several aliases, for example "cmd"
            // and "Win" both give Meta.
            switch (normalized.ToUpperInvariant())
            {
                case "CTRL":
                case "CONTROL":
                    modifiers |= KeyModifiers.Control;
                    break;
                case "ALT":
                    modifiers |= KeyModifiers.Alt;
                    break;
                case "SHIFT":
                    modifiers |= KeyModifiers.Shift;
                    break;
                case "META":
                case "COMMAND":
                case "WINDOWS":
                case "CMD":
                case "WIN":
                    modifiers |= KeyModifiers.Meta;
                    break;
                default:
                    // A second non-modifier token or an unknown key name rejects the whole gesture
                    // and clears both outputs. For example, "Ctrl+A+B" fails at B.
                    if (key != Key.None || !TryParseKey(normalized, out key))
                    {
                        key = Key.None;
                        modifiers = KeyModifiers.None;
                        return false;
                    }
                    break;
            }
        }

        // Modifiers alone, such as "Ctrl+Shift", are not a gesture.
        return key != Key.None;
    }

    private static bool TryParseKey(string text, out Key key)
    {
        key = Key.None;

        // A single letter maps to its upper-case key name, and a single digit maps to the top-row
        // key, so "5" becomes Key.D5. Other single characters fall through to the general parse.
        if (text.Length == 1)
        {
            var character = text[0];
            if (char.IsLetter(character)
                && Enum.TryParse(char.ToUpperInvariant(character).ToString(), out key))
            {
                return true;
            }

            if (char.IsDigit(character)
                && Enum.TryParse($"D{character}", out key))
            {
                return true;
            }
        }

        // Only these four short names are aliased. Everything else must be an enum name, matched
        // case-insensitively, and "None" is rejected.
        var normalized = text.Equals("Esc", StringComparison.OrdinalIgnoreCase)
            ? "Escape"
            : text.Equals("Del", StringComparison.OrdinalIgnoreCase)
                ? "Delete"
                : text.Equals("PgUp", StringComparison.OrdinalIgnoreCase)
                    ? "PageUp"
                    : text.Equals("PgDn", StringComparison.OrdinalIgnoreCase)
                        ? "PageDown"
                        : text;

        return Enum.TryParse(normalized, ignoreCase: true, out key) && key != Key.None;
    }

    private static bool TryExecute(ICommand? command, KeyEventArgs e)
    {
        // A null command and a command whose CanExecute returns false both give false. No command
        // parameter is passed.
        if (command?.CanExecute(null) != true)
            return false;

        command.Execute(null);
        e.Handled = true;
        return true;
    }

    private static bool ShouldIgnore(KeyEventArgs e)
    {
        return e.Handled || IsTextEditingSource(e.Source);
    }

    private static bool IsTextInputSource(object? source)
    {
        return IsSourceWithin(source, current => current is TextBox or NumericUpDown);
    }

    private static bool IsTextEditingSource(object? source)
    {
        return IsSourceWithin(
            source,
            current => current is TextBox or NumericUpDown or ComboBox or MenuItem);
    }

    /// <summary>
    /// Checks the source and then each visual ancestor, so a text box inside a template still
    /// counts. A source that is not a Visual is never treated as an editor.
    /// </summary>
    private static bool IsSourceWithin(object? source, Func<Visual, bool> predicate)
    {
        if (source is not Visual visual)
            return false;

        foreach (var current in SelfAndAncestors(visual))
        {
            if (predicate(current))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Yields lazily, so the walk stops at the first ancestor the predicate accepts.
    /// </summary>
    private static IEnumerable<Visual> SelfAndAncestors(Visual visual)
    {
        yield return visual;

        foreach (var ancestor in visual.GetVisualAncestors())
            yield return ancestor;
    }
}
