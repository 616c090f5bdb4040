/*
 * Wraps a settings object of type T as a JSON setting under a parent, naming it from T through
 * GetFeatureSettingName, and reports T as its feature type.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using System.Text.Json;

namespace TEMImage.Shared.ApplicationSettings.Settings;

/// <summary>
/// Application settings for a feature, derives from JsonSetting.
/// </summary>
public class FeatureSettings<T> : JsonSetting<T>, IFeatureSettings<T>
    where T : class, new()
{
    public FeatureSettings(IJsonSetting parent,  T value, JsonSerializerOptions? options = null) 
        : base(parent, typeof(T).GetFeatureSettingName(), value, options)
    {
    }

    public Type GetFeatureType() => typeof(T);
}
