/*
 * Applies the appearance theme preference to Application.Current once when configured, then again
 * whenever the settings reader raises PropertyChanged. The flag is set before the try block, so
 * repeated calls add no further handlers, and a failure on the first call is logged but not
 * retried. ApplyTheme does nothing when there is no Application or when the resolved variant is
 * already active.
 */
using System;
using Avalonia;
using Avalonia.Styling;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Shared.UI.Theme;

public class ThemeConfigurationService
{
    private readonly ISettingReader<AppearanceSettings> _appearance;
    private readonly ILogger<ThemeConfigurationService> _logger;
    private bool _isConfigured;

    public ThemeConfigurationService(
        ISettingReader<AppearanceSettings> appearance,
        ILogger<ThemeConfigurationService> logger)
    {
        _appearance = appearance;
        _logger = logger;
    }

    public void ConfigureTheme()
    {
        if (_isConfigured)
            return;

        _isConfigured = true;

        try
        {
            ApplyTheme(_appearance.Value.Theme);

            // The handler ignores which property changed and rereads the current Theme each time.
            // It is never removed.
            _appearance.PropertyChanged += (_, __) => ApplyTheme(_appearance.Value.Theme);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to configure theme");
        }
    }

    private void ApplyTheme(ThemePreference preference)
    {
        var app = Application.Current;
        if (app == null)
            return;

        var themeVariant = ResolveThemeVariant(preference);

        // Skipping an unchanged variant avoids a needless assignment and log entry.
        if (app.RequestedThemeVariant == themeVariant)
            return;

        app.RequestedThemeVariant = themeVariant;
        _logger.LogInformation("Theme changed to {ThemeVariant} via preference {Preference}", themeVariant, preference);
    }

    /// <summary>
    /// Any value other than Light or Dark maps to ThemeVariant.Default.
    /// </summary>
    internal static ThemeVariant ResolveThemeVariant(ThemePreference preference) =>
        preference switch
        {
            ThemePreference.Light => ThemeVariant.Light,
            ThemePreference.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
}
