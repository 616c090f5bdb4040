/*
 * Checks Formatter.FormatValue case by case. Each InlineData row pairs a ColumnFormatting with an
 * input text and the exact output expected, and the single test method parses the input and
 * compares the result.
 */
using VirtualGrid.Avalonia.Utils;

namespace VirtualGrid.Avalonia.Tests;

/// <summary>
/// The number formats a column offers, as Formatter applies them.
/// </summary>
public class FormattingTests
{
    /// <summary>
    /// The rounding shows in the data: ZeroDecimals turns 1234.5 into 1,235, Magnitude turns
    /// 0.123456 into 0.1235, and Abbreviated prints 1234567 as 1.23M but 0.001 as ≈0.00.
    /// </summary>
    [Theory]
    [InlineData(ColumnFormatting.TwoDecimals, "1234.5", "1,234.50")]
    [InlineData(ColumnFormatting.ZeroDecimals, "1234.5", "1,235")]
    [InlineData(ColumnFormatting.FixedDecimals, "1.50", "1.50")]
    [InlineData(ColumnFormatting.SignificantDigits, "0.0123456", "0.01235")]
    [InlineData(ColumnFormatting.SignificantDigits, "98765.4", "98,765")]
    [InlineData(ColumnFormatting.Magnitude, "0.123456", "0.1235")]
    [InlineData(ColumnFormatting.RemoveTrailingZeros, "2.5000", "2.5")]
    [InlineData(ColumnFormatting.Abbreviated, "1234567", "1.23M")]
    [InlineData(ColumnFormatting.Abbreviated, "0.001", "≈0.00")]
    public void Each_format_rounds_and_prints_by_its_rule(ColumnFormatting formatting, string value, string expected)
    {
        // Inputs arrive as strings because a decimal cannot be an attribute argument. Parsing with
        // the invariant culture keeps '.' as the decimal point on any machine.
        Assert.Equal(expected, Formatter.FormatValue(decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture), formatting));
    }
}
