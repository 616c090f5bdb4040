using System;
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Shared.ApplicationSettings.Interfaces;

namespace TEMImage.Shared.ApplicationSettings.Service;

/// <summary>Moves a feature's stored settings from an old default to the new one.</summary>
public static class SettingsUpgrade
{
    /// <summary>
    /// Applies <paramref name="updateToNewDefaults"/> when the stored settings still hold the old
    /// default; returns whether they were changed. A feature the settings file does not hold yet
    /// starts from its defaults.
    /// </summary>
    public static bool ApplyIfNeeded<T>(IServiceProvider services, Func<T, bool> isOldDefault, Func<T, T> updateToNewDefaults)
        where T : class, new()
    {
        var setting = services.GetRequiredService<ISetting<T>>();
        if (!isOldDefault(setting.Value))
        {
            return false;
        }

        setting.Modify(updateToNewDefaults);
        return true;
    }
}
