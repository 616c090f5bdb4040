/*
 * Lets the user edit a MapColorShortcuts setting. Clicking a button whose Tag names a color
 * property opens a flyout color picker that is two-way bound to that property. The view also
 * listens for changes on the current shortcuts object. On each change it stores a clone as the
 * view model's Value and re-subscribes to that new object.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;

public partial class MapColorShortcutsSettingView : BaseSettingView
{
    private MapColorShortcuts? _shortcuts;

    public MapColorShortcutsSettingView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => AttachToShortcuts();
    }

    private void OnShortcutClick(object? sender, RoutedEventArgs e)
    {
        // The Tag holds the color property's name. Buttons without a string Tag are ignored.
        if (sender is not Button { Tag: string propertyName })
            return;

        // The path resolves against DataContext, so a Tag of "Background" would bind
        // Value.Background.
        var colorView = new ColorView
        {
            IsAlphaEnabled = false,
            [!ColorView.ColorProperty] = new Binding("Value." + propertyName)
            {
                Source = DataContext,
                Mode = BindingMode.TwoWay
            }
        };

        var flyout = new Flyout { Content = colorView };
        FlyoutBase.SetAttachedFlyout((Control)sender, flyout);
        FlyoutBase.ShowAttachedFlyout((Control)sender);
    }

    private void AttachToShortcuts()
    {
        // Unsubscribe from the previous object so it stops calling into this view.
        if (_shortcuts != null)
            _shortcuts.PropertyChanged -= OnShortcutsChanged;

        _shortcuts = (DataContext as ISettingViewModel)?.Value as MapColorShortcuts;
        if (_shortcuts != null)
            _shortcuts.PropertyChanged += OnShortcutsChanged;
    }

    private void OnShortcutsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MapColorShortcuts shortcuts)
            return;
        if (DataContext is not ISettingViewModel vm)
            return;
        // Assigning a fresh copy gives the view model a new Value instance. AttachToShortcuts then
        // moves the subscription onto that copy.
        vm.Value = shortcuts.Clone();
        AttachToShortcuts();
    }
}
