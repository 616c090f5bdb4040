/*
 * Maps an exchange loading status to the caption of a load/unload action. NotLoaded gives "Load",
 * and the other three named statuses give "Unload", offering to unload whatever has been
 * attempted. Non-status values yield UnsetValue, and any other enum value falls back to its
 * ToString text.
 */
using Avalonia.Data.Converters;
using MITEVEX.Models.EngineModels;
using System;
using System.Globalization;

namespace MITEVEX.Views.Converters.KeyFileManager
{
    public class LoadedStatusTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not SWExchangeLoadingStatus loadingStatus)
            {
                return Avalonia.AvaloniaProperty.UnsetValue;
            }

            switch (loadingStatus)
            {

                case SWExchangeLoadingStatus.NotLoaded:
                    return "Load";

                // Partially loaded and errored exchanges are captioned like fully loaded ones.
                case SWExchangeLoadingStatus.PartiallyLoaded:
                    return "Unload";

                case SWExchangeLoadingStatus.HasError:
                    return "Unload";

                case SWExchangeLoadingStatus.Loaded:
                    return "Unload";

                default:
                    return value.ToString();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public static LoadedStatusTextConverter Instance { get; } = new LoadedStatusTextConverter();
    }
}
