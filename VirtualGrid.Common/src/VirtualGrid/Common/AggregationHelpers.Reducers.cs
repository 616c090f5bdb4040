using System;
using System.Collections.Generic;

namespace VirtualGrid.Common
{
    public static partial class AggregationHelpers
    {
        /// <summary>
        /// Sums the decimal values; values of any other type are skipped.
        /// </summary>
        private static decimal AggregateDecimal<TValue>(IEnumerable<TValue> values)
        {
            decimal sum = 0m;
            foreach (TValue value in values)
            {
                if (value is decimal number)
                    sum += number;
            }

            return sum;
        }

        /// <summary>
        /// Sums the non-null values. With no non-null value the result is null.
        /// </summary>
        private static decimal? AggregateNullableDecimal<TValue>(IEnumerable<TValue> values)
        {
            decimal? sum = null;
            foreach (TValue value in values)
            {
                if (value is decimal number)
                    sum = (sum ?? 0m) + number;
            }

            return sum;
        }

        private static int AggregateInt<TValue>(IEnumerable<TValue> values)
        {
            int sum = 0;
            foreach (TValue value in values)
            {
                if (value is int number)
                    sum += number;
            }

            return sum;
        }

        /// <summary>
        /// The latest time wins; no values give default(DateTime).
        /// </summary>
        private static DateTime AggregateDateTime<TValue>(IEnumerable<TValue> values)
        {
            DateTime latest = default;
            foreach (TValue value in values)
            {
                if (value is DateTime time && time > latest)
                    latest = time;
            }

            return latest;
        }

        /// <summary>
        /// Like strings: the one value all non-null entries share, else null. {true, null} gives
        /// true and {true, false} gives null.
        /// </summary>
        private static bool? AggregateNullableBoolean<TValue>(IEnumerable<TValue> values)
        {
            bool? shared = null;
            foreach (TValue value in values)
            {
                if (value is not bool flag)
                    continue;

                if (shared is null)
                    shared = flag;
                else if (shared != flag)
                    return null;
            }

            return shared;
        }
    }
}
