namespace TEMImage.Shared.ApplicationSettings.Interfaces;

/// <summary>
/// Provides access to setting view
/// </summary>
public interface ISettingControl
{
    /// <summary>
    /// Gets the value of the control
    /// </summary>
    /// <typeparam name="T">The value type</typeparam>
    /// <returns>The value</returns>
    public T GetValue<T>();

    /// <summary>
    /// If any of the form values are invalid
    /// </summary>
    public bool HasValidationErrors { get; }
}
