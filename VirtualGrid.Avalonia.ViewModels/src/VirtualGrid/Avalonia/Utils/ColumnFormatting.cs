/*
 * Lists the number formats a grid column can use; Description attributes give display text for the
 * first eleven members.
 */
using System.ComponentModel;
using System.Transactions;

namespace VirtualGrid.Avalonia.Utils
{
    public enum ColumnFormatting
    {
        /// <summary>
        /// Every member has an explicit value, so reordering or inserting lines does not change the
        /// number any member stands for.
        /// </summary>
        [Description("(none)")]
        None = 0,
        [Description("Significant Digits")]
        SignificantDigits = 1,
        [Description("Magnitude")]
        Magnitude = 2,
        [Description("Remove Trailing 0s")]
        RemoveTrailingZeros = 3,
        /// <summary>
        /// The descriptions from here to EightDecimals follow .NET custom numeric pattern syntax:
        /// comma grouping and as many fixed zeros after the point as the name says, so 1234.5 under
        /// "#,###.00" would read 1,234.50.
        /// </summary>
        [Description("#,###")]
        ZeroDecimals = 4,
        [Description("#,###.00")]
        TwoDecimals = 5,
        [Description("#,###.0000")]
        FourDecimals = 6,
        [Description("#,###.000000")]
        SixDecimals = 7,
        [Description("#,###.00000000")]
        EightDecimals = 8,
        [Description("Use letters to abbreviate large numbers ")]
        Abbreviated = 9,
        [Description("Fixed decimal places")]
        FixedDecimals = 10,
        // Names the program's grids use (other versions); their descriptions fall back to the name.
        Currency = 11,
        Currency2 = 12,
        Currency8 = 13,
        CurrencyC2 = 14,
        Format2 = 15,
        High2d = 16,
        Numeric0Adaptive = 17,
        Percentage = 18,
        Price = 19,
        Quantity = 20,
        BaseSymbol = 21,
        QuoteSymbol = 22,
        ThreeDp = 23,
    }
}
