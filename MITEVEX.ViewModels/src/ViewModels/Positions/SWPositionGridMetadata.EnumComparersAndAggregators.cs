using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using System.Collections.Generic;

namespace MITEVEX.ViewModels.ViewModels.Positions;

public partial class SWPositionGridMetadata
{
    #region EnumComparers

    /// <summary>
    /// Provides enum comparison helpers by comparing enum values through their
    /// text representations.
    /// </summary>
    private static partial class EnumComparers
    {
        /// <summary>
        /// Compares 2 nullable <see cref="MITEVEX.Models.EngineModels.MarginMode"/> values
        /// by converting each value to its text.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_MarginMode_(MarginMode? left, MarginMode? right)
        {
            // A missing value sorts before any present value, and two missing values compare
            // equal, so empty cells group at the start of an ascending sort.
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            // Order follows the enum's text, not its numeric value. Ordinal comparison is
            // case-sensitive and goes by UTF-16 code unit, so "Z" sorts before "a".
            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_MarginMode(left.Value), GetEnumText_SW_Models_EngineModels_MarginMode(right.Value));
        }

        /// <summary>
        /// Compares 2 nullable <see cref="MITEVEX.Models.EngineModels.PositionSide"/> values
        /// by converting each value to its text.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_PositionSide_(PositionSide? left, PositionSide? right)
        {
            // Same ordering as the margin mode comparer: missing values first, then ordinal text.
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_PositionSide(left.Value), GetEnumText_SW_Models_EngineModels_PositionSide(right.Value));
        }

        /// <summary>
        /// Compares 2 nullable <see cref="MITEVEX.WebService.Models.ExchangeName"/> values
        /// by converting each value to its text.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeName_(ExchangeName? left, ExchangeName? right)
        {
            // Same ordering as the margin mode comparer: missing values first, then ordinal text.
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            return string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeName(left.Value), GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
        }

        /// <summary>
        /// Compares 2 nullable <see cref="MITEVEX.WebService.Models.ExchangeSite"/> values
        /// by converting each value to its text.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeSite_(ExchangeSite? left, ExchangeSite? right)
        {
            // Same ordering as the margin mode comparer: missing values first, then ordinal text.
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            return string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeSite(left.Value), GetEnumText_SW_WebService_Models_ExchangeSite(right.Value));
        }
    }

    #endregion

    #region EnumAggregators

    /// <summary>
    /// Provides enum aggregation helpers that keep a value only when exactly 1
    /// distinct source enum value is present in the projected group.
    /// </summary>
    private static class EnumAggregators
    {
        /// <summary>
        /// Aggregates nullable <see cref="MITEVEX.Models.EngineModels.BuySell"/> values by
        /// keeping a value only when exactly one distinct source enum value is present.
        /// Otherwise, it returns <c>null</c> to represent ambiguity.
        /// </summary>
        public static BuySell? Aggregate_SW_Models_EngineModels_BuySell_(IEnumerable<BuySell?> values)
        {
            // The using disposes the enumerator on every return path, including the early exit on
            // a mismatch.
            using var enumerator = values.GetEnumerator();

            // An empty group yields null, the same as a mixed group, so callers cannot tell the
            // two apart.
            if (!enumerator.MoveNext())
            {
                return null;
            }

            // Every later value is checked against the first, and null counts as a value. So [x,
            // x] gives x, [x, null] gives null, and an all-null group gives null.
            var sample = enumerator.Current;

            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<BuySell?>.Default.Equals(sample, enumerator.Current))
                {
                    // Stops at the first mismatch, so the rest of the sequence is never
                    // enumerated.
                    return null;
                }
            }

            return sample;
        }

        /// <summary>
        /// Aggregates nullable <see cref="MITEVEX.Models.EngineModels.InstrumentKind"/> values by
        /// keeping a value only when exactly one distinct source enum value is present.
        /// Otherwise, it returns <c>null</c> to represent ambiguity.
        /// </summary>
        public static InstrumentKind? Aggregate_SW_Models_EngineModels_InstrumentKind_(IEnumerable<InstrumentKind?> values)
        {
            // Same rules as the BuySell aggregator: empty, mixed or all-null input gives null.
            using var enumerator = values.GetEnumerator();

            if (!enumerator.MoveNext())
            {
                return null;
            }

            var sample = enumerator.Current;

            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<InstrumentKind?>.Default.Equals(sample, enumerator.Current))
                {
                    return null;
                }
            }

            return sample;
        }

        /// <summary>
        /// Aggregates nullable <see cref="MITEVEX.Models.EngineModels.MarginMode"/> values by
        /// keeping a value only when exactly one distinct source enum value is present.
        /// Otherwise, it returns <c>null</c> to represent ambiguity.
        /// </summary>
        public static MarginMode? Aggregate_SW_Models_EngineModels_MarginMode_(IEnumerable<MarginMode?> values)
        {
            // Same rules as the BuySell aggregator: empty, mixed or all-null input gives null.
            using var enumerator = values.GetEnumerator();

            if (!enumerator.MoveNext())
            {
                return null;
            }

            var sample = enumerator.Current;

            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<MarginMode?>.Default.Equals(sample, enumerator.Current))
                {
                    return null;
                }
            }

            return sample;
        }

        /// <summary>
        /// Aggregates nullable <see cref="MITEVEX.Models.EngineModels.PositionSide"/> values by
        /// keeping a value only when exactly one distinct source enum value is present.
        /// Otherwise, it returns <c>null</c> to represent ambiguity.
        /// </summary>
        public static PositionSide? Aggregate_SW_Models_EngineModels_PositionSide_(IEnumerable<PositionSide?> values)
        {
            // Same rules as the BuySell aggregator: empty, mixed or all-null input gives null.
            using var enumerator = values.GetEnumerator();

            if (!enumerator.MoveNext())
            {
                return null;
            }

            var sample = enumerator.Current;

            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<PositionSide?>.Default.Equals(sample, enumerator.Current))
                {
                    return null;
                }
            }

            return sample;
        }

        /// <summary>
        /// Aggregates nullable <see cref="MITEVEX.WebService.Models.ExchangeName"/> values by
        /// keeping a value only when exactly one distinct source enum value is present.
        /// Otherwise, it returns <c>null</c> to represent ambiguity.
        /// </summary>
        public static ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(IEnumerable<ExchangeName?> values)
        {
            // Same rules as the BuySell aggregator: empty, mixed or all-null input gives null.
            using var enumerator = values.GetEnumerator();

            if (!enumerator.MoveNext())
            {
                return null;
            }

            var sample = enumerator.Current;

            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<ExchangeName?>.Default.Equals(sample, enumerator.Current))
                {
                    return null;
                }
            }

            return sample;
        }

        /// <summary>
        /// Aggregates nullable <see cref="MITEVEX.WebService.Models.ExchangeSite"/> values by
        /// keeping a value only when exactly one distinct source enum value is present.
        /// Otherwise, it returns <c>null</c> to represent ambiguity.
        /// </summary>
        public static ExchangeSite? Aggregate_SW_WebService_Models_ExchangeSite_(IEnumerable<ExchangeSite?> values)
        {
            // Same rules as the BuySell aggregator: empty, mixed or all-null input gives null.
            using var enumerator = values.GetEnumerator();

            if (!enumerator.MoveNext())
            {
                return null;
            }

            var sample = enumerator.Current;

            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<ExchangeSite?>.Default.Equals(sample, enumerator.Current))
                {
                    return null;
                }
            }

            return sample;
        }
    }

    #endregion
}
