/*
 * Maps an exchange loading status to a readable group label, turning each named status into spaced
 * words. A bound value that is not an SWExchangeLoadingStatus yields AvaloniaProperty.UnsetValue,
 * so the binding treats it as having no value rather than showing text. A single shared instance
 * is exposed for use from markup.
 */
using Avalonia.Data.Converters;
using MITEVEX.Models.EngineModels;
using System;
using System.Globalization;

namespace MITEVEX.Views.Converters.KeyFileManager
{
    public class LoadedStatusGroupTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not SWExchangeLoadingStatus loadingStatus)
            {
                // UnsetValue signals to the binding that no converted value exists.
                return Avalonia.AvaloniaProperty.UnsetValue;
            }

            switch (loadingStatus)
            {
                case SWExchangeLoadingStatus.NotLoaded:
                    return "Not Loaded";

                case SWExchangeLoadingStatus.PartiallyLoaded:
                    return "Partially Loaded";

                case SWExchangeLoadingStatus.HasError:
                    return "Has Error";

                case SWExchangeLoadingStatus.Loaded:
                    return "Loaded";

                default:
                    // Enum values outside the four named cases fall back to their ToString text,
                    // such as a bare number.
                    return value.ToString();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Stateless, so one shared instance serves every binding.
        /// </summary>
        public static LoadedStatusGroupTextConverter Instance { get; } = new LoadedStatusGroupTextConverter();
    }
}
