/*
 * Checks the view converters under en-US. It covers display formats for numbers and type names,
 * and numeric comparisons against a parameter across mixed numeric types. It also covers a
 * percentage converter that scales by 100 in each direction and returns the target type.
 */
using System.Globalization;
using MITEVEX.Core.Views.Converters;

namespace MITEVEX.Core.Views.Tests;

public class ConverterTests
{
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Both CurrentCulture and the culture argument are set to en-US, so separators match the
    /// expected strings whichever one a converter reads. The finally block restores the previous
    /// culture even if Convert throws.
    /// </summary>
    private static object? Convert(Avalonia.Data.Converters.IValueConverter converter, object? value, object? parameter = null, Type? target = null)
    {
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = EnUs;
        try
        {
            // The target type defaults to string because most checks compare formatted text.
            return converter.Convert(value, target ?? typeof(string), parameter, EnUs);
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void Display_formats_write_numbers_for_reading()
    {
        // Trailing zeros are dropped and thousands are grouped, so 1234.5000 gives "1,234.5".
        Assert.Equal("1,234.5", Convert(DisplayFormatConverter.ToNiceNumber, 1234.5000m));
        Assert.Equal("0.1235", Convert(DisplayFormatConverter.RoundDecimalForDisplay, 0.123456m));
        // The double 1234.567 is shown as a whole number, while 0.123456 above keeps four
        // decimals, so the number of decimals shown depends on the magnitude.
        Assert.Equal("1,235", Convert(DisplayFormatConverter.RoundDecimalForDisplay, 1234.567));
        Assert.Equal("1.23M", Convert(DisplayFormatConverter.AbbreviateDecimal, 1234567m));
        // An int is abbreviated too, and it keeps its sign.
        Assert.Equal("-1.5K", Convert(DisplayFormatConverter.AbbreviateDecimal, -1500));
        Assert.Equal(string.Empty, Convert(DisplayFormatConverter.ToNiceNumber, null));
        // Null becomes an empty string, and a string that is not a number passes through
        // unchanged.
        Assert.Equal("n/a", Convert(DisplayFormatConverter.ToNiceNumber, "n/a"));
        Assert.Equal("Limit Order", Convert(DisplayFormatConverter.SplitStringOnCaptialLetters, "LimitOrder"));
        // A run of capitals stays together, so "TWAPOrder" splits before the last capital of the
        // run.
        Assert.Equal("TWAP Order", Convert(DisplayFormatConverter.SplitStringOnCaptialLetters, "TWAPOrder"));
    }

    [Fact]
    public void Number_comparisons_compare_any_numeric_types_with_the_parameter()
    {
        Assert.Equal(true, Convert(NumberComparisonConverter.IsBigger, 0.5m, 0m, typeof(bool)));
        // IsBigger is strict, so 0 against 0 gives false.
        Assert.Equal(false, Convert(NumberComparisonConverter.IsBigger, 0m, 0m, typeof(bool)));
        Assert.Equal(true, Convert(NumberComparisonConverter.IsSmaller, -0.01, 0m, typeof(bool)));
        // The decimal 1 equals the int 1, and the long 2 differs from the int 1, so values are
        // compared as numbers whatever their types.
        Assert.Equal(true, Convert(NumberComparisonConverter.IsEqual, 1m, 1, typeof(bool)));
        Assert.Equal(true, Convert(NumberComparisonConverter.IsNotEqual, 2L, 1, typeof(bool)));
        // Null is neither bigger nor equal, so of these checks only IsNotEqual gives true for it.
        Assert.Equal(false, Convert(NumberComparisonConverter.IsBigger, null, 0m, typeof(bool)));
        Assert.Equal(false, Convert(NumberComparisonConverter.IsEqual, null, 0, typeof(bool)));
        Assert.Equal(true, Convert(NumberComparisonConverter.IsNotEqual, null, 0, typeof(bool)));
    }

    [Fact]
    public void Percentages_show_fractions_as_percent_and_read_them_back()
    {
        var converter = PercentageDisplayConverter.Instance;
        // The result follows the target type: decimal? gives a decimal and double gives a double,
        // so 0.25m becomes 25.0.
        Assert.Equal(1.5m, converter.Convert(0.015m, typeof(decimal?), null, EnUs));
        Assert.Equal(25.0, converter.Convert(0.25m, typeof(double), null, EnUs));
        Assert.Equal(0.015m, converter.ConvertBack(1.5m, typeof(decimal?), null, EnUs));
        Assert.Equal(0.005, converter.ConvertBack(0.5m, typeof(double), null, EnUs));
        Assert.Null(converter.Convert(null, typeof(decimal?), null, EnUs));
        Assert.Null(converter.ConvertBack(null, typeof(decimal?), null, EnUs));
    }
}
