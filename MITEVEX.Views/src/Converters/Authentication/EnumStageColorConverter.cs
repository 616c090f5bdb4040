/*
 * Picks a brush for a progress stage by comparing two values of the same enum type. The bound
 * value is the current stage and the converter parameter is the stage this element represents. The
 * result is StagePassedColor when the current stage's integer value is at or beyond the
 * parameter's; it is StageNotPassedColor for an earlier stage, mismatched enum types or non-enum
 * inputs.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace MITEVEX.Views.Converters.Authentication
{
    public class EnumStageColorConverter : IValueConverter
    {
        public SolidColorBrush StagePassedColor { get; set; }

        public SolidColorBrush StageNotPassedColor { get; set; }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            SolidColorBrush returnBrush = StageNotPassedColor;

            if (value is Enum enumValue &&
                parameter is Enum toOperateEnum)
            {
                if (enumValue.GetType() == toOperateEnum.GetType())
                {
                    // Compares underlying integer values; for example, current 2 against parameter
                    // 1 or 2 gives the passed brush, against 3 the not-passed brush.
                    returnBrush = System.Convert.ToInt32(enumValue) >=
                        System.Convert.ToInt32(toOperateEnum) ? StagePassedColor : StageNotPassedColor;
                }
            }

            return returnBrush;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
