/*
 * Mirrors keyboard focus of the numeric input into the bound view model's ValueEditor.IsFocused
 * flag, setting it on focus gain and clearing it on loss.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;

public partial class ManualValueSettingView : BaseSettingView
{
    public ManualValueSettingView()
    {
        InitializeComponent();
    }

    private void OnNumericInputGotFocus(object? sender, Avalonia.Input.GotFocusEventArgs e)
    {
        // A null or differently typed DataContext is ignored, so the flag goes unchanged.
        if (DataContext is ManualValueSettingViewModel viewModel)
        {
            viewModel.ValueEditor.IsFocused = true;
        }
    }

    private void OnNumericInputLostFocus(object? sender, RoutedEventArgs e)
    {
        // Clearing here keeps the flag paired with the set in OnNumericInputGotFocus.
        if (DataContext is ManualValueSettingViewModel viewModel)
        {
            viewModel.ValueEditor.IsFocused = false;
        }
    }
}
