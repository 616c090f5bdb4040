/*
 * Holds the settings for one toast host. Most values are plain auto-properties that raise no
 * notification when changed. BackgroundTintEnabled and DebugGlowEnabled raise PropertyChanged
 * through SetField. MaxVisible raises its own MaxVisibleChanged event with the stored value.
 * ResetSavedPlacement deletes the file named by PositionStorePath.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace MITEVEX.Core.ViewModels.Services.Toasts;

/// <summary>
/// Configures one toast host.
/// </summary>
public sealed class ToastOptions : INotifyPropertyChanged
{
    /// <summary>
    /// Combines the per-user application data folder with a fixed subfolder and file name, computed
    /// once when the type is first used.
    /// </summary>
    private static readonly string DefaultPositionStorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Ixnoren",
        "toast-overlay-position.txt");

    private int _maxVisible = 5;
    private bool _backgroundTintEnabled = true;
    private bool _debugGlowEnabled;

    public ToastPlacement Placement { get; set; } = ToastPlacement.BottomRight;

    public int MaxVisible
    {
        get => _maxVisible;
        set
        {
            // Keeps at least one toast visible, so a request of 0 or -3 is stored as 1.
            var clamped = Math.Max(1, value);
            // The comparison uses the clamped value, so setting 0 when the value is already 1
            // raises nothing.
            if (_maxVisible == clamped) return;
            _maxVisible = clamped;
            // Listeners receive the clamped value, not the value that was assigned.
            MaxVisibleChanged?.Invoke(this, clamped);
        }
    }

    public TimeSpan DefaultDuration { get; set; } = TimeSpan.FromSeconds(7);
    public TimeSpan EnterDuration { get; set; } = TimeSpan.FromMilliseconds(280);
    public TimeSpan ExitDuration { get; set; } = TimeSpan.FromMilliseconds(230);
    public TimeSpan HostEnterDuration { get; set; } = TimeSpan.FromMilliseconds(200);
    public TimeSpan HostExitDuration { get; set; } = TimeSpan.FromMilliseconds(180);
    public double ToastWidth { get; set; } = 452;
    public double ToastMinHeight { get; set; } = 62;
    public double StackSpacing { get; set; } = 8;
    public ToastScreenMargin ScreenMargin { get; set; } = new(24, 32, 24, 24);
    public bool RememberPlacement { get; set; } = true;
    public bool DoNotDisturbEnabled { get; set; }

    public bool BackgroundTintEnabled
    {
        get => _backgroundTintEnabled;
        set => SetField(ref _backgroundTintEnabled, value);
    }

    public bool DebugGlowEnabled
    {
        get => _debugGlowEnabled;
        set => SetField(ref _debugGlowEnabled, value);
    }

    public string PositionStorePath { get; set; } = DefaultPositionStorePath;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<int>? MaxVisibleChanged;

    /// <summary>
    /// Deletes the persisted overlay position file, if any.
    /// </summary>
    public void ResetSavedPlacement()
    {
        // A null, empty or whitespace path means there is no store, so the method does nothing.
        if (string.IsNullOrWhiteSpace(PositionStorePath))
            return;

        // Any exception from the existence check or the delete, such as denied access or a locked
        // file, is swallowed, so callers cannot tell whether the file is gone.
        try
        {
            if (File.Exists(PositionStorePath))
                File.Delete(PositionStorePath);
        }
        catch
        {
            // Best-effort reset.
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Compares with the default comparer for T; on equal values it returns false and raises no
        // PropertyChanged event. CallerMemberName supplies the calling property's name.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
