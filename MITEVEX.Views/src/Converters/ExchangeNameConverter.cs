/*
 * Exposes one preset instance that reports whether a bound ExchangeName is above
 * ExchangeName.None. The private mode enum lets Convert branch per preset, and a mode without a
 * branch returns BindingOperations.DoNothing so the target keeps its value.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using MITEVEX.WebService.Models;


namespace MITEVEX.Views.Converters;

public class ExchangeNameConverter : IValueConverter
{
    private enum ExchangeNameConverterType
    {
        ValidExchangeForDMA,
    }

    public static ExchangeNameConverter ValidExchangeForDMA = new(ExchangeNameConverterType.ValidExchangeForDMA);

    private ExchangeNameConverterType _exchangeNameConverterType;

    private ExchangeNameConverter(ExchangeNameConverterType exchangeNameConverterType)
        => _exchangeNameConverterType = exchangeNameConverterType;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (_exchangeNameConverterType == ExchangeNameConverterType.ValidExchangeForDMA)
        {

            if (value is ExchangeName exchangeVal)
            {
                // This relies on enum ordering: any member whose underlying value exceeds None
                // counts as valid, and non-enum input gives false.
                if (exchangeVal > ExchangeName.None)
                {
                    return true;
                }
            }

            return false;
        }

        return BindingOperations.DoNothing;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
