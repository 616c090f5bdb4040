using System.ComponentModel;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;

/// <summary>
/// The view model shown for a feature in the settings dialog.
/// </summary>
public interface ISettingViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Gets the name of the setting
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// Gets the setting description
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// Gets or sets the value of the setting
    /// </summary>
    public object? Value { get; set; }

    /// <summary>
    /// Gets the type of view
    /// </summary>
    /// <returns>The view type</returns>
    public Type GetViewType();

    /// <summary>
    /// If any of the form values are invalid
    /// </summary>
    public bool HasValidationErrors { get; }
}
