/*
 * Reduces a sequence of values to one value by dispatching on the type argument to a per-type
 * aggregator. Empty collections, unsupported types and any exception all yield default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VirtualGrid.Common
{
    public static partial class AggregationHelpers
    {
        public static TValue Aggregate<TValue>(IEnumerable<TValue> values)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(values);

                // Only collections that report a Count of zero take this shortcut; an empty lazy
                // sequence still goes through the type-specific path.
                if (values is IReadOnlyCollection<TValue> { Count: 0 })
                {
                    return default!;
                }

                if (typeof(TValue) == typeof(decimal))
                {
                    return (TValue)(object)AggregateDecimal(values);
                }

                if (typeof(TValue) == typeof(decimal?))
                {
                    // GetValueOrDefault flattens a null aggregate to 0m rather than null.
                    return (TValue)(object)AggregateNullableDecimal(values).GetValueOrDefault();
                }

                if (typeof(TValue) == typeof(int))
                {
                    return (TValue)(object)AggregateInt(values);
                }

                if (typeof(TValue) == typeof(string))
                {
                    return (TValue)(object)AggregateString(values)!;
                }

                if (typeof(TValue) == typeof(DateTime))
                {
                    return (TValue)(object)AggregateDateTime(values)!;
                }

                if (typeof(TValue) == typeof(bool?))
                {
                    return (TValue)(object)AggregateNullableBoolean(values);
                }

                return default!;
            }
            catch (Exception exc)
            {
                // Any failure, including a null argument, is printed and swallowed, so callers
                // never see an exception.
                Console.WriteLine(exc);
                return default!;
            }
        }

        private static string AggregateString<TValue>(IEnumerable<TValue> values)
        {
            // Non-null strings are collected without duplicates, compared ordinally.
            HashSet<string> stringValues = new(StringComparer.Ordinal);

            foreach (TValue value in values)
            {
                switch (value)
                {
                    case string text when text is not null:
                        stringValues.Add(text);
                        break;
                }
            }

            // A value is returned only when all non-null inputs agree: {"a", "a", null} gives "a",
            // while {"a", "b"} gives an empty string.
            return stringValues.Count switch
            {
                0 => string.Empty,
                1 => stringValues.First(),
                _ => string.Empty,
            };
        }
    }
}
