using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MITEVEX.ViewModels.ViewModels.Authentication;
using System;
using System.Globalization;

namespace MITEVEX.Views.Converters.Authentication;

/// <summary>
/// Converts the stage into a color indicating it has been passed or not.
/// </summary>
public class EnumStageColorConverter : AvaloniaObject, IValueConverter
{
    /// <summary>
    /// The color of the stage if it has been passed.
    /// </summary>
    public SolidColorBrush StagePassedColor { get; set; } = new SolidColorBrush(Brushes.LightGreen.Color);
    /// <summary>
    /// The color of the stage if has not been passed.
    /// </summary>
    public SolidColorBrush StageNotPassedColor { get; set; } = new SolidColorBrush(Brushes.Gray.Color);

    /// <summary>
    /// Invokes the converter.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A registration stage counts as passed only when every bit of Completed is set in the
        // value.
        if (value is RegistrationStage stage)
        {
            // The same brush instance is returned for every passed stage, so changing its colour
            // affects all bound elements at once.
            if (stage.HasFlag(RegistrationStage.Completed))
                return StagePassedColor;
        }
        else if (value is LoginStage loginStage)
        {
            // Login stages follow the same rule: every bit of LoginCompleted must be set.
            if (loginStage.HasFlag(LoginStage.LoginCompleted))
                return StagePassedColor;
        }
        
        // Null, values of any other type, and stages lacking the completed bits all get the
        // not-passed colour.
        return StageNotPassedColor;
    }

    /// <summary>
    /// Invokes the converter in reverse.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
