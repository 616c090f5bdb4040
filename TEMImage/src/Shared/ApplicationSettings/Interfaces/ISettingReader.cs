namespace TEMImage.Shared.ApplicationSettings.Interfaces;

/// <summary>
/// Application setting tree and json extractor
/// </summary>
public interface ISettingReader<out T> : ISetting
{
    /// <summary>
    /// The setting's value
    /// </summary>
    public new T Value { get; }

    /// <summary>
    /// Gets the setting at sub path from depth
    /// </summary>
    /// <param name="setting">The path of the sub setting</param>
    /// <typeparam name="TSub">The type of the sub setting</typeparam>
    /// <returns>The sub setting</returns>
    public ISettingReader<TSub> GetSubSetting<TSub>(string setting) where TSub : new();
}
