using Avalonia.Controls;
using Avalonia.Input;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;

/// <summary>
/// Numeric settings. Depending on the view model the row shows a right-aligned number field,
/// a compact number field, or a slider with a value readout, plus a validation message and a range hint.
///
/// Tracks focus on the number fields.
/// </summary>
public partial class NumberSettingView : BaseSettingView
{
    /// <summary>
    /// The slider has no focus handlers, so it never sets IsFocused.
    /// </summary>
    public NumberSettingView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both number fields share this handler and the lost-focus one, so IsFocused reflects
    /// whichever field holds focus. If DataContext is not a SingleNumericSettingViewModel, focus is
    /// ignored.
    /// </summary>
    private void OnNumericInputGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (DataContext is SingleNumericSettingViewModel vm)
            vm.IsFocused = true;
    }

    private void OnNumericInputLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is SingleNumericSettingViewModel vm)
            vm.IsFocused = false;
    }
}
