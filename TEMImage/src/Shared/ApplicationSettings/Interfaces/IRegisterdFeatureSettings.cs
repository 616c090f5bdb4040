namespace TEMImage.Shared.ApplicationSettings.Interfaces;

/// <summary>
/// Marks a feature settings registration by its feature type.
/// </summary>
public interface IRegisterdFeatureSettings
{
    /// <summary>
    /// Gets the type of the feature
    /// </summary>
    /// <returns>The feature type</returns>
    public Type GetFeatureType();
}
