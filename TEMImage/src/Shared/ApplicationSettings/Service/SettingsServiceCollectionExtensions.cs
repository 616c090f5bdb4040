using Microsoft.Extensions.DependencyInjection;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Settings;

namespace TEMImage.Shared.ApplicationSettings.Service;

public static class SettingsServiceCollectionExtensions
{
    /// <summary>
    /// Registers a feature's settings: the settings service learns the type, and
    /// <see cref="ISetting{T}"/> and <see cref="ISettingReader{T}"/> hand out its stored value.
    /// </summary>
    public static IServiceCollection RegisterSettings<T>(this IServiceCollection services)
        where T : class, new()
    {
        services.AddSingleton<IRegisterdFeatureSettings, RegisteredFeatureSetting<T>>();
        services.AddSingleton<ISetting<T>>(sp => sp.GetRequiredService<IAppSettings>().RegisterFeatureSetting<T>());
        services.AddSingleton<ISettingReader<T>>(sp => sp.GetRequiredService<ISetting<T>>());
        return services;
    }
}
