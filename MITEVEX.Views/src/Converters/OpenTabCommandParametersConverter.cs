/*
 * Combines two bound values into an OpenTabCommandParameters: the first must be a Type and becomes
 * TabType, and the second becomes DockContext. A wrong count or a non-Type first value returns
 * DoNothing.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using MITEVEX.ViewModels.ViewModels;
using System.Globalization;

namespace MITEVEX.Views.Converters;

public sealed class OpenTabCommandParametersConverter : IMultiValueConverter
{
    public static readonly OpenTabCommandParametersConverter Instance = new();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count != 2 || values[0] is not Type tabType)
            return BindingOperations.DoNothing;

        return new OpenTabCommandParameters
        {
            TabType = tabType,
            DockContext = ReferenceEquals(values[1], AvaloniaProperty.UnsetValue)
                ? null
                : values[1],
        };
    }
}
