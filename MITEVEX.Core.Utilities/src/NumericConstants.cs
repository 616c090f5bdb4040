/*
 * Gathers a fixed set of decimal and int values as static readonly fields, each named after its
 * value, so markup can pick a number by field name.
 */
namespace MITEVEX.Core.Utilities
{
    /// <summary>
    /// Boxed numbers for XAML converter parameters, which cannot write typed literals.
    /// </summary>
    public static class NumericConstants
    {
        /// <summary>
        /// Percentages are stored as fractions of one: DecimalFiftyPercent is 0.5m and
        /// DecimalEightyPercent is 0.8m.
        /// </summary>
        public static readonly decimal DecimalZero = 0m;
        public static readonly decimal DecimalOne = 1m;
        public static readonly decimal DecimalTenPercent = 0.1m;
        public static readonly decimal DecimalTwentyPercent = 0.2m;
        public static readonly decimal DecimalFiftyPercent = 0.5m;
        public static readonly decimal DecimalEightyPercent = 0.8m;

        /// <summary>
        /// Zero and one exist in both types, so pick the field whose type the converter expects.
        /// </summary>
        public static readonly int IntMinusFive = -5;
        public static readonly int IntMinusOne = -1;
        public static readonly int IntZero = 0;
        public static readonly int IntOne = 1;
        public static readonly int IntTwo = 2;
        public static readonly int IntThree = 3;
        public static readonly int IntFive = 5;
        public static readonly int IntTwentyFive = 25;
        public static readonly int IntFifty = 50;
        public static readonly int IntSeventyFive = 75;
        public static readonly int IntOneHundred = 100;
    }
}
