using System.ComponentModel;
using TEMImage.Shared.ApplicationSettings.Interfaces;

namespace TEMImage.Shared.ApplicationSettings.Settings;

public partial class JsonSetting<T> : ISetting<T>
{
    /// <summary>
    /// A sub-setting writes into the same settings document as this one, so its change only has to
    /// reach this setting's listeners.
    /// </summary>
    public void OnChildChanged(object? sender, PropertyChangedEventArgs e)
    {
        ChildChanged?.Invoke(sender, e);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
    }
}
