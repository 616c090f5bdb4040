using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.Authentication;
using System;
using System.Globalization;

namespace MITEVEX.Views.Converters.Authentication;

/// <summary>
/// Converts the stage into a visibilty state if it has been passed or not.
/// </summary>
public class EnumStageVisibilityConverter : AvaloniaObject, IValueConverter
{ 
    /// <summary>
    /// Invokes the converter.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {   
        // The binding must supply the stage to test as a RegistrationStage ConverterParameter; any
        // other parameter throws.
        if(parameter is not RegistrationStage stage)
            throw new NotSupportedException();

        // The result is visible when the value holds every bit of the parameter stage, or when the
        // value is exactly Completed. Anything else, including null or a LoginStage, is hidden.
        return value switch {
            RegistrationStage RegistrationStage
            when RegistrationStage.HasFlag(stage) == true => true,
            RegistrationStage.Completed => true,
            _ => false,
            
        };
    }

    /// <summary>
    /// Invokes the converter in reverse.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
