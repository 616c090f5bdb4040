/*
 * Turns a historical-funding time-span value into the short label an Avalonia binding displays,
 * such as OneWeek to "1W"; it only converts one way.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding;

namespace MITEVEX.Views.Views.DMA.HistoricalFunding;

public class FundingTimeSpanConverter : IValueConverter
{
    /// <summary>
    /// The converter keeps no state, so this one shared object can serve every binding.
    /// </summary>
    public static FundingTimeSpanConverter Instance { get; } = new FundingTimeSpanConverter();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any value that is not this enum gives an empty label instead of an error.
        if (value is HistoricalFundingViewModel.FundingTimeSpans fundingTimeSpans == false)
        {
            return string.Empty;
        }

        // An enum value outside the six listed members, such as a cast integer, reaches the
        // discard arm and throws.
        return fundingTimeSpans switch
        {
            HistoricalFundingViewModel.FundingTimeSpans.OneDay => "1D",
            HistoricalFundingViewModel.FundingTimeSpans.OneWeek => "1W",
            HistoricalFundingViewModel.FundingTimeSpans.OneMonth => "1M",
            HistoricalFundingViewModel.FundingTimeSpans.ThreeMonths => "3M",
            HistoricalFundingViewModel.FundingTimeSpans.OneYear => "1Y",
            HistoricalFundingViewModel.FundingTimeSpans.Custom => "Custom",
            
            _ => throw new NotImplementedException()
        };
    }
    /// <summary>
    /// Reverse conversion always throws, so bindings using this converter must be one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
