/*
 * Picks one of four settable brushes for a SWTradeQtyStatus value. Good, Error and Warning map to
 * their own brushes, and MaxSizeWarning reuses the warning brush. None, unnamed values and input
 * that is not a status fall back to DefaultBrush.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using MITEVEX.ViewModels.Models;
using System.Globalization;

namespace MITEVEX.Views.Converters;
public class FeedbackStateToBrushConverter : IValueConverter
{
    /// <summary>
    /// These brushes have no default, so if one is left unset, Convert returns null for the states
    /// that use it.
    /// </summary>
    public Brush GoodBrush { get; set; }
    public Brush ErrorBrush { get; set; }
    public Brush WarningBrush { get; set; }
    public Brush DefaultBrush { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is MITEVEX.ViewModels.Models.SWTradeQtyStatus feedbackState)
        {
            switch (feedbackState)
            {
                case MITEVEX.ViewModels.Models.SWTradeQtyStatus.None: return DefaultBrush;
                case MITEVEX.ViewModels.Models.SWTradeQtyStatus.Error: return ErrorBrush;
                case MITEVEX.ViewModels.Models.SWTradeQtyStatus.Warning: return WarningBrush;
                // MaxSizeWarning shares the warning brush.
                case MITEVEX.ViewModels.Models.SWTradeQtyStatus.MaxSizeWarning: return WarningBrush;
                case MITEVEX.ViewModels.Models.SWTradeQtyStatus.Good: return GoodBrush;
                // Catches enum values outside the named members, such as ones cast from integers.
                default: return DefaultBrush;
            }
        }

        return DefaultBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
} 
