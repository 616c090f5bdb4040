using System;
using System.IO;
using System.Linq;

namespace TEMImage.Shared.Utilities;

/// <summary>
/// Reusable sanitizer for user-supplied strings that will become a single
/// path segment (project names, dataset names, export file stems, etc.).
///
/// Replaces a small set of CROSS-PLATFORM-ILLEGAL characters with underscores
/// instead of stripping them, so that names stay usable on macOS, Linux and
/// Windows. The forbidden set is the union of the current platform's invalid
/// file-name characters and the Windows reserved characters.
/// </summary>
public static class FileNameSanitizer
{
    /// <summary>
    /// Cross-platform illegal path-segment characters: the current platform's
    /// invalid file-name characters plus the Windows reserved characters
    /// (including forward and back slash and colon).
    ///
    /// NOT included: ".." (path traversal is a separate concern), space /
    /// tab / newline (these are legal path segments, just unconventional).
    /// </summary>
    private static readonly char[] CrossPlatformInvalidCharacters =
        Path.GetInvalidFileNameChars()
            .Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' })
            .Distinct()
            .ToArray();

    /// <summary>
    /// Sanitizes a user-supplied string so it can be used as a single
    /// cross-platform path segment (project name, dataset name, export
    /// file stem, etc.).
    ///
    /// Replaces each cross-platform illegal character with underscore
    /// rather than stripping it.
    /// Behavior:
    ///   * Preserves space, tab, newline (those are platform-fine; keep
    ///     the user's intent as much as possible).
    ///   * Optionally replaces runs of whitespace with '_' (used for
    ///     export file stems where file-system portability matters more
    ///     than user intent).
    ///   * Trims leading/trailing whitespace and trailing dots.
    ///
    /// Returns <paramref name="fallback"/> if the input or the resulting string is empty.
    /// </summary>
    public static string Sanitize(string? name, string fallback = "Export", bool replaceWhitespace = false)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return fallback;
        }

        // The first trim runs before replacement, so surrounding whitespace is dropped rather than
        // turned into underscores.
        var trimmed = name.Trim();
        foreach (var c in CrossPlatformInvalidCharacters)
        {
            // Replacement keeps the length, so "a/b:c" becomes "a_b_c" instead of collapsing to
            // "abc".
            trimmed = trimmed.Replace(c, '_');
        }

        if (replaceWhitespace)
        {
            // Splitting with a null separator breaks on any whitespace and drops empty pieces, so
            // "my  new\tfile" becomes "my_new_file".
            trimmed = string.Join("_", trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }

        // Trailing dots are removed, so "report..." becomes "report", and a name of only dots,
        // such as "...", ends up empty and returns the fallback.
        trimmed = trimmed.Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(trimmed) ? fallback : trimmed;
    }
}
