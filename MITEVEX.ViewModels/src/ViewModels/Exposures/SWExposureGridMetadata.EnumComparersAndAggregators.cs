/*
 * Folds and orders nullable enum values for the exposure grid. The aggregators collapse a set of
 * values into one: the value every element shares, or null when they differ. The comparers give a
 * sort order that puts null first and then compares the text each enum member maps to with ordinal
 * string comparison, not the underlying numbers. The two nested classes share no state, and their
 * methods can be called in any order.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Exposures;

public partial class SWExposureGridMetadata
{
    /// <summary>
    /// All four methods follow the same rule, so a change to one usually belongs in the others too.
    /// </summary>
    private static class EnumAggregators
    {
        /// <summary>
        /// Returns the value shared by every element, or null. For example, [A, A, A] gives A,
        /// while [A, B, A] gives null as soon as it reads B, without reading the third element. A
        /// null result is ambiguous: empty input, mixed input and all-null input all produce it.
        /// </summary>
        public static Nullable<PositionSide> Aggregate_SW_Models_EngineModels_PositionSide_(IEnumerable<Nullable<PositionSide>> values)
        {
            // The sequence is walked once through a single enumerator, which is disposed on every
            // return path.
            using var enumerator = values.GetEnumerator();
            // Empty input has no common value, so it yields null.
            if (!enumerator.MoveNext())
            {
                return null;
            }

            var first = enumerator.Current;
            // Each later element is checked only against the first; because equality is
            // transitive, this proves that all of them match.
            while (enumerator.MoveNext())
            {
                // The default comparer for Nullable treats two nulls as equal and a null and a
                // value as different. So [null, null] ends with null as the common value, while
                // [null, X] returns null as a mismatch.
                if (!EqualityComparer<Nullable<PositionSide>>.Default.Equals(first, enumerator.Current))
                {
                    return null;
                }
            }

            return first;
        }

        /// <summary>
        /// Same fold as the position-side aggregator, applied to SWDataType.
        /// </summary>
        public static Nullable<SWDataType> Aggregate_SW_Models_EngineModels_SWDataType_(IEnumerable<Nullable<SWDataType>> values)
        {
            using var enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                return null;
            }

            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<Nullable<SWDataType>>.Default.Equals(first, enumerator.Current))
                {
                    return null;
                }
            }

            return first;
        }

        /// <summary>
        /// Same fold for ExchangeName: rows that all share one exchange yield that exchange, and a
        /// single differing row yields null.
        /// </summary>
        public static Nullable<ExchangeName> Aggregate_SW_WebService_Models_ExchangeName_(IEnumerable<Nullable<ExchangeName>> values)
        {
            using var enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                return null;
            }

            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<Nullable<ExchangeName>>.Default.Equals(first, enumerator.Current))
                {
                    return null;
                }
            }

            return first;
        }

        /// <summary>
        /// Same fold for ExchangeSite: [Live, Live] yields Live, and [Live, Test] yields null.
        /// </summary>
        public static Nullable<ExchangeSite> Aggregate_SW_WebService_Models_ExchangeSite_(IEnumerable<Nullable<ExchangeSite>> values)
        {
            using var enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                return null;
            }

            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<Nullable<ExchangeSite>>.Default.Equals(first, enumerator.Current))
                {
                    return null;
                }
            }

            return first;
        }
    }

    private static partial class EnumComparers
    {
        /// <summary>
        /// Two nulls compare equal, and null sorts before any value. Non-null values are ordered by
        /// the ordinal comparison of their text, so only the sign of the result carries meaning,
        /// not its size.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_PositionSide_(Nullable<PositionSide> left, Nullable<PositionSide> right)
        {
            if (!left.HasValue)
            {
                if (!right.HasValue)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }

            // At this point left has a value, so the only case left is a null right, which must
            // sort before it.
            if (!right.HasValue)
            {
                return 1;
            }

            // CompareOrdinal compares UTF-16 code units, so case matters: any text starting with
            // an uppercase letter sorts before text starting with a lowercase one.
            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_PositionSide(left.Value), GetEnumText_SW_Models_EngineModels_PositionSide(right.Value));
        }

        /// <summary>
        /// Same null-first, ordinal-text order, applied to SWDataType.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_SWDataType_(Nullable<SWDataType> left, Nullable<SWDataType> right)
        {
            if (!left.HasValue)
            {
                if (!right.HasValue)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }

            if (!right.HasValue)
            {
                return 1;
            }

            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_SWDataType(left.Value), GetEnumText_SW_Models_EngineModels_SWDataType(right.Value));
        }

        /// <summary>
        /// Maps each named member to its own name. A value with no name falls through to ToString,
        /// which for an undefined enum value gives its number as digits; for example, a value of 99
        /// becomes "99".
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeName(ExchangeName value)
        {
            return value switch
            {
                ExchangeName.All => "All",
                ExchangeName.AltCoinTrader => "AltCoinTrader",
                ExchangeName.Backtesting => "Backtesting",
                ExchangeName.Binance => "Binance",
                ExchangeName.BitMEX => "BitMEX",
                ExchangeName.Bitfinex => "Bitfinex",
                ExchangeName.Bitget => "Bitget",
                ExchangeName.Bybit => "Bybit",
                ExchangeName.CoinGecko => "CoinGecko",
                ExchangeName.Coinbase => "Coinbase",
                ExchangeName.CustomBalance => "CustomBalance",
                ExchangeName.Deribit => "Deribit",
                ExchangeName.Etherscan => "Etherscan",
                ExchangeName.FTX => "FTX",
                ExchangeName.FTXUS => "FTXUS",
                ExchangeName.FXCM => "FXCM",
                ExchangeName.GateIO => "GateIO",
                ExchangeName.HTX => "HTX",
                ExchangeName.Hyperliquid => "Hyperliquid",
                ExchangeName.KrakenFutures => "KrakenFutures",
                ExchangeName.KrakenSpot => "KrakenSpot",
                ExchangeName.Lighter => "Lighter",
                ExchangeName.Luno => "Luno",
                ExchangeName.None => "None",
                ExchangeName.OKX => "OKX",
                ExchangeName.Reserved1DontUse => "Reserved1DontUse",
                ExchangeName.Reserved2DontUse => "Reserved2DontUse",
                ExchangeName.Reserved3DontUse => "Reserved3DontUse",
                ExchangeName.Reserved4DontUse => "Reserved4DontUse",
                ExchangeName.Reserved5DontUse => "Reserved5DontUse",
                ExchangeName.Reserved6DontUse => "Reserved6DontUse",
                ExchangeName.Reserved7DontUse => "Reserved7DontUse",
                ExchangeName.Reserved8DontUse => "Reserved8DontUse",
                ExchangeName.Reserved9DontUse => "Reserved9DontUse",
                ExchangeName.SimExchange => "SimExchange",
                ExchangeName.Trezor => "Trezor",
                ExchangeName.UPbit => "UPbit",
                ExchangeName.VALR => "VALR",
                ExchangeName.Zerion => "Zerion",
                ExchangeName.dYdX => "dYdX",
                _ => value.ToString() ?? string.Empty,
            };
        }

        /// <summary>
        /// Same mapping for the two named sites. An undefined value becomes its digits, which sort
        /// ordinally before "Live" and "Test" because digits come before letters.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeSite(ExchangeSite value)
        {
            return value switch
            {
                ExchangeSite.Live => "Live",
                ExchangeSite.Test => "Test",
                _ => value.ToString() ?? string.Empty,
            };
        }

        /// <summary>
        /// Orders exchanges by name, case-sensitively, with null first. A name that starts with a
        /// lowercase letter lands after every name that starts with an uppercase one.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeName_(Nullable<ExchangeName> left, Nullable<ExchangeName> right)
        {
            if (!left.HasValue)
            {
                if (!right.HasValue)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }

            if (!right.HasValue)
            {
                return 1;
            }

            return string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeName(left.Value), GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
        }

        /// <summary>
        /// Null comes first, then "Live" before "Test" because 'L' comes before 'T'.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeSite_(Nullable<ExchangeSite> left, Nullable<ExchangeSite> right)
        {
            if (!left.HasValue)
            {
                if (!right.HasValue)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }

            if (!right.HasValue)
            {
                return 1;
            }

            // Comparing the mapped text rather than the enum values means that adding or
            // renumbering members never changes this order, as long as their names stay the same.
            return string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeSite(left.Value), GetEnumText_SW_WebService_Models_ExchangeSite(right.Value));
        }
    }
}
