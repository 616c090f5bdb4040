/*
 * Base for setting views, reading values and validation state from a bound ISettingViewModel
 * DataContext.
 */
using Avalonia.Controls;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views;

public class BaseSettingView : UserControl, ISettingControl
{
    public T? GetValue<T>()
    {
        if (DataContext is not ISettingViewModel settingViewModel)
        {
            return default;
        }
        // Returns default when no setting view model is bound; otherwise a direct cast, so a
        // mismatched T throws InvalidCastException.
        return (T)settingViewModel.Value!;
    }

    /// <summary>
    /// Gets whether the bound setting view model reports validation errors.
    /// </summary>
    public bool HasValidationErrors => DataContext is ISettingViewModel vm && vm.HasValidationErrors;
}
