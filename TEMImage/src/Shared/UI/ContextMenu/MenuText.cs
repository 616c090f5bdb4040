using System;

namespace TEMImage.Shared.UI.ContextMenu;

/// <summary>
/// Helpers for normalizing context-menu header strings before they're handed to
/// <see cref="ContextMenuContainer.Builder"/>.
/// </summary>
public static class MenuText
{
    /// <summary>
    /// Wraps <paramref name="text"/> with a trailing ellipsis ("…") if it doesn't already
    /// end in one. Idempotent: a header that already has "…" or "..." is returned
    /// unchanged. Returns a bare "…" for null / whitespace inputs so the menu never
    /// renders an empty string.
    /// </summary>
    public static string WithEllipsis(string? text)
    {
        // Null, empty and whitespace-only text all collapse to the bare ellipsis, so a header of "
        // " never reaches the menu.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "…";
        }

        // Ordinal comparison matches the exact characters, so either the single "…" character or
        // three ASCII dots counts as already terminated.
        if (text.EndsWith("…", StringComparison.Ordinal) ||
            text.EndsWith("...", StringComparison.Ordinal))
        {
            return text;
        }

        // Example: "Export" becomes "Export…", and a second call leaves "Export…" unchanged.
        return text + "…";
    }
}
