/*
 * Reports whether closing "other" dockables makes sense, given the visible dockable count. It
 * returns true only for an int greater than 1, so a count of 1 or a non-int value gives false.
 * ConvertBack is not supported.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace MITEVEX.Views.Converters.Docking
{
    public class CanCloseOtherDockablesConverter : IValueConverter
    {
        public static readonly CanCloseOtherDockablesConverter Instance = new CanCloseOtherDockablesConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int visibleDockablesCount)
            {
                return visibleDockablesCount > 1;
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
