namespace TEMImage.Shared.ApplicationSettings.Interfaces;

/// <summary>One feature's settings, stored under the feature's name in the settings file.</summary>
public interface IFeatureSettings<T> : ISetting<T>, IRegisterdFeatureSettings
    where T : class, new()
{
}
