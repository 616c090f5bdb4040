using System.ComponentModel;
using System.Text.Json.Nodes;

namespace TEMImage.Shared.ApplicationSettings.Interfaces;

/// <summary>
/// Application setting tree and json extractor
/// </summary>
public interface IJsonSetting : INotifyPropertyChanged
{
    /// <summary>
    /// Resolves the JSON node for the setting
    /// </summary>
    /// <param name="setting">The path of the setting</param>
    /// <param name="node">The json node</param>
    /// <returns>If the node is found</returns>
    public bool TryGetJsonNode(string setting, out JsonNode node);

    /// <summary>
    /// Populates the JSON node for the setting
    /// </summary>
    /// <param name="setting">The path of the setting</param>
    /// <param name="node">The json node</param>
    public void SetJsonNode(string setting, JsonNode node);

    /// <summary>
    /// Saves to the disk
    /// </summary>
    /// <param name="changedSetting">The setting which has changed</param>
    public void Save(string changedSetting);

    /// <summary>
    /// Raises the property changed event from a child
    /// </summary>
    /// <param name="sender">The sender</param>
    /// <param name="args">The details of the sender</param>
    public void RaisePropertyChanged(object? sender, PropertyChangedEventArgs args);
}
