using System;
using System.Globalization;
using System.Threading;
using SkiaSharp;

namespace TEMImage.Shared.UI.Plot;

/// <summary>
/// Chooses the installed font family already used by the user interface for plot text that cannot be
/// represented by the renderer's embedded ASCII font.
/// </summary>
internal static class PlotFontFamilyResolver
{
    private const string SimplifiedChineseLanguageTag = "zh-Hans";
    /// <summary>
    /// The probe code point asks fontconfig for a family that covers Chinese; the required list
    /// then checks the whole label text.
    /// </summary>
    private const int SimplifiedChineseProbeCodePoint = 0x8DDD; // 距

    // Characters of the text "距离（m）"; the chosen family must contain all of them.
    private static readonly int[] SimplifiedChineseRequiredCodePoints = [0x8DDD, 0x79BB, 0xFF08, 0x6D, 0xFF09];

    /// <summary>
    /// Font matching is done at most once per process and cached, including a null result.
    /// </summary>
    private static readonly Lazy<string?> SimplifiedChineseFontFamily = new(
        () => MatchCharacter(SimplifiedChineseLanguageTag, SimplifiedChineseProbeCodePoint),
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Resolves the font family for <paramref name="culture"/>.
    /// </summary>
    /// <returns>
    /// The installed Simplified Chinese family for <c>"zh"</c> cultures;
    /// <see langword="null"/> for every non-Chinese culture, preserving the renderer default.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="culture"/> is <see langword="null"/>.</exception>
    public static string? Resolve(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // Every "zh" culture, Traditional included, is mapped to the Simplified family.
        if (!string.Equals(culture.TwoLetterISOLanguageName, "zh", StringComparison.OrdinalIgnoreCase))
            return null;

        return SimplifiedChineseFontFamily.Value;
    }

    /// <summary>Test seam allowing fontconfig behaviour to be exercised without changing host fonts.</summary>
    internal static string? Resolve(CultureInfo culture, Func<string, int, string?> matchCharacter)
    {
        ArgumentNullException.ThrowIfNull(culture);
        ArgumentNullException.ThrowIfNull(matchCharacter);

        if (!string.Equals(culture.TwoLetterISOLanguageName, "zh", StringComparison.OrdinalIgnoreCase))
            return null;

        // Unlike the public overload, this neither caches nor checks the required glyphs; those
        // stay with the delegate passed in.
        return matchCharacter(SimplifiedChineseLanguageTag, SimplifiedChineseProbeCodePoint);
    }

    private static string? MatchCharacter(string languageTag, int codePoint)
    {
        using var typeface = SKFontManager.Default.MatchCharacter(
            familyName: null,
            SKFontStyle.Normal,
            [languageTag],
            codePoint);

        // A family that covers the probe but lacks the full-width parentheses is rejected, leaving
        // the renderer default.
        return typeface is not null && typeface.ContainsGlyphs(SimplifiedChineseRequiredCodePoints)
            ? typeface.FamilyName
            : null;
    }
}
