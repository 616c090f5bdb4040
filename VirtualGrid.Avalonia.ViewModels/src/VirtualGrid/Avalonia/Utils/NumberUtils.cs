/*
 * Static helpers for decimals shown in a grid: significant-place and step rounding, display tiers,
 * formatting with abbreviations or trimmed zeros, reading a decimal's scale, compound-rate
 * conversions, and price grouping steps. The methods build on one another: ToNiceNumber formats
 * every AbbreviateNumber result, TrimDecimal supplies the decimal count for FormatQuantity,
 * GetDecimals drives GetExactIncrement, and GetDecimalPlacesForDisplay sets the places for
 * RoundDecimalForDisplay with the same tiers GetIncrementSize uses. The only shared state is the
 * four read-only thresholds, and string results follow the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VirtualGrid.Avalonia.Utils
{
    public class NumberUtils
    {
        /// <summary>
        /// True when the current culture writes the decimal point as "."; the string methods below
        /// format and parse with the current culture.
        /// </summary>
        public static bool IsDecimalSeparator()
        {
            return System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".";
        }

        /// <summary>
        /// Thresholds for AbbreviateNumber, tested from largest down; a value takes the suffix of
        /// the first one it reaches.
        /// </summary>
        private readonly static decimal _trillion = new(1000000000000);
        private readonly static decimal _billion = new(1000000000);
        private readonly static decimal _million = new(1000000);
        private readonly static decimal _thousand = new(1000);

        /// <summary>
        /// Works in double, so the result can carry small binary conversion error; null stays null
        /// and zero returns 0.
        /// </summary>
        public static decimal? RoundToSignificantPlaces(decimal? decimalNumber, int significantPlaces)
        {
            if (decimalNumber == null) { return null; }

            var dNumber = Convert.ToDouble(decimalNumber.Value);
            if (dNumber == 0) { return 0; }

            // A number with more integer digits than the requested places is only rounded to a
            // whole number, so 12345 with 3 places stays 12345.
            if (Math.Abs(dNumber) >= Math.Pow(10, significantPlaces))
            {
                return Convert.ToDecimal(Math.Round(dNumber));
            }

            // mult is the power of ten just above the number: for 12.345 with 3 places,
            // floor(log10) is 1, mult is 100, 0.12345 rounds to 0.123, giving 12.3.
            var mult = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(dNumber))) + 1);
            return Convert.ToDecimal(mult * Math.Round(dNumber / mult, significantPlaces));
        }

        public static string ToNiceNumber(decimal? number)
        {
            if (number == null) { return ""; }
            // Group separators, at least one integer digit and up to 14 decimals with trailing
            // zeros dropped, so 1234.5 shows as 1,234.5 and 0.5 as 0.5.
            var format = "#,#0." + new string('#', 14);
            return number.Value.ToString(format);
        }

        public static string AbbreviateNumber(decimal? number)
        {
            return AbbreviateNumber(number, 2);
        }

        /// <summary>
        /// Sign and magnitude are split so negatives use the same thresholds: 2,345,678 with 2
        /// places gives 2.35M and -1500 gives -1.5K. Math.Round on decimal accepts only 0 to 28
        /// places.
        /// </summary>
        public static string AbbreviateNumber(decimal? number, int places, bool skipRounderIfCasesAproximatZero = false)
        {
            if (number == null) { return ""; }

            var sign = Math.Sign(number.Value);
            var absValue = Math.Abs(number.Value);

            if (absValue >= _trillion)
            {
                return ToNiceNumber(Math.Round(absValue * sign / _trillion, places)) + "T";
            }

            if (absValue >= _billion)
            {
                return ToNiceNumber(Math.Round(absValue * sign / _billion, places)) + "B";
            }

            if (absValue >= _million)
            {
                return ToNiceNumber(Math.Round(absValue * sign / _million, places)) + "M";
            }

            if (absValue >= _thousand)
            {
                return ToNiceNumber(Math.Round(absValue * sign / _thousand, places)) + "K";
            }

            // Below one unit of the last kept place the text becomes ≈0 with that many zeros, and
            // the sign is lost: -0.004 with 2 places gives ≈0.00, and so does exact zero. The flag
            // instead shows the full value, such as 0.004.
            if (absValue < (decimal)Math.Pow(10, -places))
            {
                if (skipRounderIfCasesAproximatZero)
                {
                    return ToNiceNumber(absValue * sign);
                }

                return "≈0" + (places == 0 ? "" : ".") + new string('0', places);
            }

            return ToNiceNumber(Math.Round(absValue * sign, places)) ?? "";
        }

        /// <summary>
        /// Counts the significant decimals through the value's text: 12.3400 becomes 12.34 with
        /// decimals set to 2, and the parsed result carries no trailing zeros.
        /// </summary>
        public static decimal TrimDecimal(decimal val, out int decimals)
        {
            var numString = val.ToString();
            // The ".0" guards whole numbers: 100 becomes 100.0, loses only the final zero, then
            // the point, so it is not stripped down to 1.
            numString = numString + (numString.Contains('.') ? "" : ".0");

            while (numString.Last() == '0')
            {
                numString = numString.Substring(0, numString.Length - 1);
            }

            numString = numString.Last() == '.' ? numString.Substring(0, numString.Length - 1) : numString;
            var parts = numString.Split('.');
            decimals = parts.Length == 2 ? parts[1].Length : 0;
            return Convert.ToDecimal(string.Join(".", parts));
        }

        public static int GetDecimals(decimal? value) { return GetDecimals(value, true); }

        /// <summary>
        /// Returns the decimal's scale; null gives 0.
        /// </summary>
        public static int GetDecimals(decimal? value, bool removeTrailingDecimals)
        {
            if (!value.HasValue) { return 0; }

            if (removeTrailingDecimals)
            {
                // Dividing by a one written with trailing zeros drops trailing zeros from the
                // scale, so 1.2300M counts as 2 decimals here but 4 when removal is off.
                value /= 1.000000000000M;
            }

            // Element 3 of GetBits holds the scale in bits 16 to 23, which is byte 2 of that int
            // in little-endian order.
            return BitConverter.GetBytes(decimal.GetBits(value.Value)[3])[2];
        }

        /// <summary>
        /// Null counts as 0, and a zero step throws DivideByZeroException. Rounding is to even at
        /// midpoints: 17 to the nearest 5 gives 15, and 12.5 gives 10 because 2.5 rounds to 2.
        /// </summary>
        public static decimal RoundToNearestValue(decimal? value, decimal nearestValue)
        {
            return Math.Round((value ?? 0) / nearestValue) * nearestValue;
        }

        /// <summary>
        /// Floor moves negatives away from zero: -17 with step 5 gives -20, while the Ceiling
        /// version below turns 17 into 20.
        /// </summary>
        public static decimal RoundDownToNearestValue(decimal? value, decimal nearestValue)
        {
            return Math.Floor((value ?? 0) / nearestValue) * nearestValue;
        }

        public static decimal RoundUpToNearestValue(decimal? value, decimal nearestValue)
        {
            return Math.Ceiling((value ?? 0) / nearestValue) * nearestValue;
        }

        /// <summary>
        /// Tiers by magnitude: under 0.0001 gets 8 places, under 1 gets 4, under 1000 gets 2, and
        /// larger values none.
        /// </summary>
        public static int GetDecimalPlacesForDisplay(decimal value)
        {
            var unsignedValue = Math.Abs(value);

            if (unsignedValue < 0.0001M)
            {
                return 8;
            }

            if (unsignedValue < 1)
            {
                return 4;
            }

            if (unsignedValue < 1000)
            {
                return 2;
            }

            return 0;
        }

        /// <summary>
        /// Rounds the magnitude and reapplies the sign, so 0.123456 gives 0.1235 and 1234.56 gives
        /// 1235.
        /// </summary>
        public static decimal RoundDecimalForDisplay(decimal value)
        {
            var sign = Math.Sign(value);
            var absValue = Math.Abs(value);
            var outputDecimals = GetDecimalPlacesForDisplay(value);
            return Math.Round(absValue, outputDecimals) * sign;
        }

        public static decimal GetIncrementSize(decimal value)
        {
            var absValue = Math.Abs(value);
            // Zero would otherwise fall into the smallest tier and get a 0.00000001 step.
            if (absValue == 0M) { return 1; }

            if (absValue < 0.0001M)
            {
                return 0.00000001M;
            }

            if (absValue < 1)
            {
                return 0.0001M;
            }

            if (absValue < 1000)
            {
                return 0.01M;
            }

            return 1;
        }

        /// <summary>
        /// One unit of the value's last significant place: 2.50 has scale 1 after trimming, giving
        /// 0.1, and 3 gives 1.
        /// </summary>
        public static decimal GetExactIncrement(decimal value)
        {
            var absValue = Math.Abs(value);
            var exponential = -1 * GetDecimals(absValue);
            return Convert.ToDecimal(Math.Pow(10, exponential));
        }

        public static decimal RoundToPositiveInfinity(decimal value)
        {
            var decimals = GetDecimals(value);
            var power = Convert.ToDecimal(Math.Pow(10, decimals));
            return Math.Ceiling(value * power) / power;
        }

        public static decimal RoundToNegativeInfinity(decimal value)
        {
            var decimals = GetDecimals(value);
            var power = Convert.ToDecimal(Math.Pow(10, decimals));
            return Math.Floor(value * power) / power;
        }

        /// <summary>
        /// Compounds in double: (1 + r)^n - 1, so 0.01 over 12 periods gives about 0.1268.
        /// </summary>
        public static decimal GetSimpleRateGivenPeriodRate(decimal ratePerPeriod, decimal numberOfPeriods)
        {
            return (decimal)Math.Pow((double)(1 + ratePerPeriod), (double)numberOfPeriods) - 1;
        }

        /// <summary>
        /// e^rate - 1, so a continuous rate of 0.05 gives about 0.05127.
        /// </summary>
        public static decimal GetSimpleRateGivenContinuouslyCompoundedRate(decimal ccRate)
        {
            return (decimal)Math.Exp((double)ccRate) - 1.0M;
        }

        public static decimal? RoundValueDownToStepSize(decimal? value, decimal? stepSize)
        {
            if (value == null) { return null; }
            // A missing or zero step returns the value unchanged instead of dividing by zero.
            if (stepSize == null || stepSize == 0) { return value; }
            // Floors to a whole number of steps: 0.127 with step 0.05 gives 2 steps, 0.10.
            return Math.Floor((value ?? 0) / stepSize.Value) * stepSize;
        }

        /// <summary>
        /// Null and zero both show "-"; otherwise the N format uses exactly the significant
        /// decimals, so 1234.5000 shows as 1,234.5.
        /// </summary>
        public static string FormatQuantity(decimal? qty)
        {
            if (qty == null || qty.Value == 0)
            {
                return "-";
            }

            var qtyDisplay = TrimDecimal(qty.Value, out int decimals);
            return qtyDisplay.ToString($"N{decimals}");
        }

        /// <summary>
        /// Builds nine grouping steps from a base increment times a factor list, optionally
        /// prefixed with the minimum increment itself.
        /// </summary>
        public static List<decimal> GetPriceGroupingIncrements(decimal? price, decimal minPriceIncrement, bool includeDefault = false)
        {
            var hasFiveDigit = false;
            var tb = $"{minPriceIncrement}";
            // Sets the flag when any character of the increment's text is a 5, as in 0.05, which
            // switches the factors to 1, 2, 4 multiples.
            for (var x = tb.Length - 1; x >= 0; x--)
            {
                hasFiveDigit = hasFiveDigit || tb[x] == '5';
            }

            var stepFactorList = new List<int>() { 1, 2, 5, 10, 20, 50, 100, 200, 500 };
            if (hasFiveDigit)
            {
                stepFactorList = new List<int>() { 1, 2, 4, 10, 20, 40, 100, 200, 400 };
            }

            var minInc = minPriceIncrement;
            if (price != null)
            {
                // Takes the price's power of ten from its exponential text and divides by 10^4:
                // 1234.5 gives 1e+003, so 0.1; the base is then at least minPriceIncrement and at
                // most 1.
                var priceIncrements = decimal.Parse($"1e{$"{price.Value:e}".Split('e')[1]}", NumberStyles.AllowExponent) / (decimal)Math.Pow(10, 4);
                minInc = Math.Min(Math.Max(priceIncrements, minPriceIncrement), 1);
            }

            // With price 1234.5 and increment 0.01 this gives 0.1, 0.2, 0.5, 1 up to 50; the
            // division drops trailing zeros from each step.
            var pgIncrements = stepFactorList.Select(x => ((decimal)x) * minInc / 1.0000000000M).ToList();

            // Decimal equality ignores scale, so 0.010 matches 0.01 and is not inserted twice.
            if (includeDefault && !pgIncrements.Contains(minPriceIncrement))
            {
                pgIncrements.Insert(0, minPriceIncrement / 1.0000000000M);
            }

            return pgIncrements;
        }
    }
}
