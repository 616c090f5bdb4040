/*
 * Shows a modal window that edits a copy of the live GPS cursor appearance and writes it back to
 * the shared appearance setting only on Apply. The constructor clones the current cursor settings,
 * binds that copy, and wires two shortcut palettes to set its fill and outline colors. Cancel
 * discards the copy, while Apply stores a cloned settings object carrying the edits.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.UI.Controls;
using TEMImage.Shared.UI.Settings;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.Map.Presentation.Views;

public partial class LiveGpsCursorAppearanceDialog : Window
{
    private readonly IDisposable _nativeWindowStylesRegistration;
    private readonly ISetting<AppearanceSettings> _appearanceSettings;
    private readonly LiveGpsCursorAppearanceSettings _editingSettings;

    public LiveGpsCursorAppearanceDialog(ISetting<AppearanceSettings> appearanceSettings)
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        _appearanceSettings = appearanceSettings;
        // Edits go to this clone, so the stored setting stays unchanged until Apply runs.
        _editingSettings = (LiveGpsCursorAppearanceSettings)appearanceSettings.Value.LiveGpsCursor.Clone();
        DataContext = _editingSettings;
        InitializeComponent();

        var shortcutColors = appearanceSettings.Value.Defaults.Shortcuts.Colors;
        var fillShortcuts = this.FindControl<MapColorShortcutPalette>("FillShortcuts")!;
        var outlineShortcuts = this.FindControl<MapColorShortcutPalette>("OutlineShortcuts")!;
        fillShortcuts.Colors = shortcutColors;
        outlineShortcuts.Colors = shortcutColors;
        fillShortcuts.ColorSelected += (_, color) => _editingSettings.FillColor = color;
        outlineShortcuts.ColorSelected += (_, color) => _editingSettings.OutlineColor = color;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowChrome.EnsureModalAttention(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Releases the taskbar style registration taken in the constructor.
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        // The whole settings object is cloned and reassigned rather than edited in place, so the
        // current Value object is left untouched.
        var next = (AppearanceSettings)_appearanceSettings.Value.Clone();
        next.LiveGpsCursor = (LiveGpsCursorAppearanceSettings)_editingSettings.Clone();
        _appearanceSettings.Value = next;
        Close();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();
}
