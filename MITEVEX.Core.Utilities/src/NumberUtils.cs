using System.Globalization;

namespace MITEVEX.Core.Utilities
{
    /// <summary>
    /// Rounding, stepping and display helpers for prices and quantities. Text output follows the
    /// current culture.
    /// </summary>
    public static class NumberUtils
    {
        private static readonly (decimal Size, string Suffix)[] _abbreviations =
        {
            (1_000_000_000_000m, "T"), (1_000_000_000m, "B"), (1_000_000m, "M"), (1_000m, "K"),
        };

        /// <summary>
        /// Group separators and up to 14 decimals without trailing zeros; null gives "".
        /// </summary>
        public static string ToNiceNumber(this decimal? number) =>
            number?.ToString("#,#0.##############") ?? "";

        public static string AbbreviateNumber(decimal? number) => AbbreviateNumber(number, 2);

        /// <summary>
        /// 1234567 with 2 places gives "1.23M". Magnitudes below one unit of the last place show as
        /// "≈0.00" unless skipRounderIfCasesAproximatZero asks for the raw value.
        /// </summary>
        public static string AbbreviateNumber(decimal? number, int places, bool skipRounderIfCasesAproximatZero = false)
        {
            if (number == null)
                return "";

            decimal value = number.Value;
            decimal magnitude = Math.Abs(value);
            foreach (var (size, suffix) in _abbreviations)
            {
                if (magnitude >= size)
                    return ToNiceNumber(Math.Round(value / size, places)) + suffix;
            }

            if (magnitude < (decimal)Math.Pow(10, -places))
            {
                if (skipRounderIfCasesAproximatZero)
                    return ToNiceNumber(value);
                return "≈0" + (places == 0 ? "" : "." + new string('0', places));
            }

            return ToNiceNumber(Math.Round(value, places));
        }

        /// <summary>
        /// The value without trailing zeros, and its number of decimals: 1.2500 gives 1.25 and 2.
        /// </summary>
        public static decimal TrimDecimal(decimal val, out int decimals)
        {
            decimal trimmed = val / 1.000000000000000000000000000000000m;
            decimals = GetDecimals(trimmed, false);
            return trimmed;
        }

        public static int GetDecimals(decimal? value) => GetDecimals(value, true);

        /// <summary>
        /// The decimal scale; with removeTrailingDecimals, trailing zeros do not count (1.2500 gives
        /// 2). Null gives 0.
        /// </summary>
        public static int GetDecimals(decimal? value, bool removeTrailingDecimals)
        {
            if (!value.HasValue)
                return 0;

            decimal d = removeTrailingDecimals ? value.Value / 1.000000000000000000000000000000000m : value.Value;
            return d.Scale;
        }

        /// <summary>
        /// Null counts as 0; midpoints round to even. A step of 0 throws.
        /// </summary>
        public static decimal RoundToNearestValue(decimal? value, decimal nearestValue) =>
            Math.Round((value ?? 0) / nearestValue) * nearestValue;

        public static decimal RoundDownToNearestValue(this decimal? value, decimal nearestValue) =>
            Math.Floor((value ?? 0) / nearestValue) * nearestValue;

        public static decimal RoundUpToNearestValue(this decimal? value, decimal nearestValue) =>
            Math.Ceiling((value ?? 0) / nearestValue) * nearestValue;

        /// <summary>
        /// Null stays null; a null or zero step leaves the value as it is. The value is rounded
        /// down to a whole step.
        /// </summary>
        public static decimal? RoundValueDownToStepSize(decimal? value, decimal? stepSize)
        {
            if (value == null)
                return null;
            if (stepSize == null || stepSize == 0)
                return value;
            return Math.Floor(value.Value / stepSize.Value) * stepSize.Value;
        }

        /// <summary>
        /// 8 decimals below 0.0001, 4 below 1, 2 below 1000, none above.
        /// </summary>
        public static int GetDecimalPlacesForDisplay(this decimal value)
        {
            decimal magnitude = Math.Abs(value);
            if (magnitude < 0.0001m)
                return 8;
            if (magnitude < 1)
                return 4;
            if (magnitude < 1000)
                return 2;
            return 0;
        }

        public static decimal RoundDecimalForDisplay(this decimal value) =>
            Math.Sign(value) * Math.Round(Math.Abs(value), GetDecimalPlacesForDisplay(value));

        /// <summary>
        /// (1 + r)^n - 1.
        /// </summary>
        public static decimal GetSimpleRateGivenPeriodRate(decimal ratePerPeriod, decimal numberOfPeriods) =>
            (decimal)Math.Pow((double)(1 + ratePerPeriod), (double)numberOfPeriods) - 1;

        /// <summary>
        /// e^r - 1.
        /// </summary>
        public static decimal GetSimpleRateGivenContinuouslyCompoundedRate(decimal ccRate) =>
            (decimal)Math.Exp((double)ccRate) - 1;

        /// <summary>
        /// Price grouping steps for an order book: 1-2-5 multiples of the tick, or 1-2-4 multiples
        /// when the tick has a 5 in it (0.05 gives 0.05, 0.1, 0.2 …). With a price, the smallest step
        /// is lifted to a ten-thousandth of its order of magnitude, kept between the tick and 1.
        /// </summary>
        public static List<decimal> GetPriceGroupingIncrements(decimal? price, decimal minPriceIncrement, bool includeDefault = false)
        {
            int[] factors = minPriceIncrement.ToString(CultureInfo.InvariantCulture).Contains('5')
                ? new[] { 1, 2, 4, 10, 20, 40, 100, 200, 400 }
                : new[] { 1, 2, 5, 10, 20, 50, 100, 200, 500 };

            decimal smallest = minPriceIncrement;
            if (price is decimal p && p != 0)
            {
                int exponent = (int)Math.Floor(Math.Log10((double)Math.Abs(p)));
                decimal fromPrice = (decimal)Math.Pow(10, exponent - 4);
                smallest = Math.Min(Math.Max(fromPrice, minPriceIncrement), 1);
            }

            var increments = factors.Select(f => f * smallest / 1.0000000000m).ToList();
            if (includeDefault && !increments.Contains(minPriceIncrement))
                increments.Insert(0, minPriceIncrement / 1.0000000000m);
            return increments;
        }
    }
}
