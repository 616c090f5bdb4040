namespace TEMImage.Shared.ApplicationSettings.Interfaces;

/// <summary>
/// Application setting tree and json extractor
/// </summary>
/// <typeparam name="T">The value of the settings type</typeparam>
public interface ISetting<T> : ISettingReader<T>, ISetting
{
    /// <summary>
    /// The setting's value
    /// </summary>
    public new T Value { get; set; }

    /// <summary>
    /// Gets the setting at sub path from depth
    /// </summary>
    /// <param name="setting">The path of the sub setting</param>
    /// <typeparam name="TSub">The type of the sub setting</typeparam>
    /// <returns>The sub setting</returns>
    public new ISetting<TSub> GetSubSetting<TSub>(string setting) where TSub : new();

    /// <summary>
    /// Modifies between the settings and a modified copy of the value.
    /// </summary>
    /// <param name="modifier">Modifier for the copy</param>
    /// <returns>The modified settings</returns>
    public ISetting<T> Modify(Func<T, T> modifier);
}
