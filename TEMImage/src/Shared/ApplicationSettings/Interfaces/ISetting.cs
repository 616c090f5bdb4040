using System.ComponentModel;

namespace TEMImage.Shared.ApplicationSettings.Interfaces;

/// <summary>
/// Application setting tree and json extractor
/// </summary>
public interface ISetting : INotifyPropertyChanged
{
    /// <summary>
    /// Raised when a parent is changed
    /// </summary>
    public event PropertyChangedEventHandler? ParentChanged;

    /// <summary>
    /// The setting's value
    /// </summary>
    public object Value { get; set; }

    /// <summary>
    /// Gets the type of the setting
    /// </summary>
    /// <returns>The type of the setting</returns>
    public Type GetSettingType();

    /// <summary>
    /// Gets the full path of the setting
    /// </summary>
    /// <returns>Path to the setting</returns>
    public string GetSettingName();

    /// <summary>
    /// Raises the property changed event from a child
    /// </summary>
    /// <param name="sender">The sender</param>
    /// <param name="e">The details of the sender</param>
    public void OnChildChanged(object? sender, PropertyChangedEventArgs e);

    /// <summary>
    /// Copies the sub tree of settings from depth
    /// </summary>
    /// <param name="keepParent">Whether the parent reference should be kept</param>
    /// <returns>The new settings</returns>
    public ISetting CopyToMemory(bool keepParent = false);

    /// <summary>
    /// Gets a setting from json extractor
    /// </summary>
    /// <param name="setting">The setting path from depth</param>
    /// <param name="type">The type of the value</param>
    /// <returns>The setting</returns>
    public ISetting GetSubSetting(string setting, Type type);

    /// <summary>
    /// Checks if anything has changed with the original settings
    /// </summary>
    /// <param name="original">The original settings</param>
    /// <returns>If any changes were made</returns>
    public bool HasChanges(ISetting? original);
}
