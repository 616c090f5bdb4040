namespace TEMImage.Shared.ApplicationSettings.Interfaces;

/// <summary>
/// Root settings container. Registers feature settings and provides persistence.
/// Implement this to host settings that application features can consume.
/// </summary>
public interface IAppSettings : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Registers the settings for a feature.
    /// </summary>
    /// <typeparam name="T">The feature settings type.</typeparam>
    /// <returns>Scoped settings for <typeparamref name="T"/>.</returns>
    public IFeatureSettings<T> RegisterFeatureSetting<T>()
        where T : class, new();

    /// <summary>
    /// Gets the registered settings for a feature.
    /// </summary>
    /// <typeparam name="T">The feature settings type.</typeparam>
    /// <returns>Scoped settings for <typeparamref name="T"/>.</returns>
    public ISetting<T> GetFeatureSetting<T>()
        where T : class, new();

    /// <summary>
    /// Gets a value indicating whether an existing settings file was loaded.
    /// </summary>
    public bool LoadedExistingFile { get; }

    /// <summary>
    /// Shows the settings dialog owned by the supplied window.
    /// </summary>
    /// <param name="owner">The owning window.</param>
    public Task ShowSettingsDialogAsync(Avalonia.Controls.Window owner);
}
