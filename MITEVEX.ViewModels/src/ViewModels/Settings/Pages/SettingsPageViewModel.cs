using System.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Settings;

/// <summary>
/// One page of the settings dialog. The page holds no values of its own: it reads and writes the
/// dialog's SettingsViewModel, which loads, saves and restores them, and raises PropertyChanged
/// under its own names when the settings change underneath it.
/// </summary>
public abstract class SettingsPageViewModel : ViewModelBase, IDisposable
{
    private readonly Dictionary<string, string> _pageNames;

    protected SettingsPageViewModel(SettingsViewModel settings, IEnumerable<(string Settings, string Page)> names)
    {
        Settings = settings;
        _pageNames = names.ToDictionary(x => x.Settings, x => x.Page);
        Settings.PropertyChanged += OnSettingsPropertyChanged;
    }

    public SettingsViewModel Settings { get; }

    private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.PropertyName))
        {
            OnPropertyChanged(string.Empty);
        }
        else if (_pageNames.TryGetValue(e.PropertyName, out var pageName))
        {
            OnPropertyChanged(pageName);
        }

        OnSettingsChanged(e.PropertyName);
    }

    /// <summary>
    /// For pages that keep something derived from the settings, such as a list of row view models.
    /// </summary>
    protected virtual void OnSettingsChanged(string? settingsPropertyName)
    {
    }

    public virtual void Dispose()
    {
        Settings.PropertyChanged -= OnSettingsPropertyChanged;
    }
}
