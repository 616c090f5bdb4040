/*
 * Provides sort and roll-up helpers for the order grid metadata, one of each per nullable enum
 * type. Each comparer puts an empty value before any value. Otherwise it compares the two values
 * ordinally by the text from the matching GetEnumText_ method, so the order follows that text and
 * not the numeric enum values. Each aggregator reduces a sequence of one enum type to the single
 * value all its elements share. It returns null when the sequence is empty or holds any differing
 * element. The methods hold no state of their own and can be called in any order.
 */
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Orders;

public partial class SWOrderGridMetadata
{
    private static partial class EnumComparers
    {
        /// <summary>
        /// Orders two nullable TriggerReferencePrice values. Null comes first and two nulls are
        /// equal; otherwise the enum texts are compared ordinally. Callers should read only the
        /// sign, because the value from CompareOrdinal is not reduced to -1, 0 or 1.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_TriggerReferencePrice_(
            global::MITEVEX.Models.EngineModels.TriggerReferencePrice? left,
            global::MITEVEX.Models.EngineModels.TriggerReferencePrice? right)
        {
            // A missing left value sorts first. Null against null gives 0, and null against a
            // value gives -1, so empty cells gather at the start of an ascending order.
            if (!left.HasValue)
                return right.HasValue ? -1 : 0;

            // Reached only when left has a value, so a null right makes left the greater one.
            if (!right.HasValue)
                return 1;

            // CompareOrdinal compares UTF-16 code units, so it is case-sensitive and ignores
            // culture. For example, "Zeta" sorts before "alpha" because 'Z' (90) is below 'a'
            // (97). Two different members whose text is identical compare as 0.
            return string.CompareOrdinal(
                GetEnumText_SW_Models_EngineModels_TriggerReferencePrice(left.Value),
                GetEnumText_SW_Models_EngineModels_TriggerReferencePrice(right.Value));
        }
        /// <summary>
        /// Applies the same null-first, ordinal-text rule to OrderActionText. The null checks must
        /// stay ahead of .Value, which throws on an empty nullable.
        /// </summary>
        public static int Compare_SW_ViewModels_ViewModels_Orders_OrderActionText_(
            global::MITEVEX.ViewModels.ViewModels.Orders.OrderActionText? left,
            global::MITEVEX.ViewModels.ViewModels.Orders.OrderActionText? right)
        {
            if (!left.HasValue)
                return right.HasValue ? -1 : 0;

            if (!right.HasValue)
                return 1;

            return string.CompareOrdinal(
                GetEnumText_SW_ViewModels_ViewModels_Orders_OrderActionText(left.Value),
                GetEnumText_SW_ViewModels_ViewModels_Orders_OrderActionText(right.Value));
        }
        /// <summary>
        /// ExchangeInstrumentKind uses the same rule, so rows without a kind are placed before all
        /// rows that have one.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeInstrumentKind_(
            global::MITEVEX.WebService.Models.ExchangeInstrumentKind? left,
            global::MITEVEX.WebService.Models.ExchangeInstrumentKind? right)
        {
            if (!left.HasValue)
                return right.HasValue ? -1 : 0;

            if (!right.HasValue)
                return 1;

            return string.CompareOrdinal(
                GetEnumText_SW_WebService_Models_ExchangeInstrumentKind(left.Value),
                GetEnumText_SW_WebService_Models_ExchangeInstrumentKind(right.Value));
        }
        /// <summary>
        /// The ExchangeName order depends only on the text from
        /// GetEnumText_SW_WebService_Models_ExchangeName, so changing that text changes the sort
        /// order without touching this method.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeName_(
            global::MITEVEX.WebService.Models.ExchangeName? left,
            global::MITEVEX.WebService.Models.ExchangeName? right)
        {
            if (!left.HasValue)
                return right.HasValue ? -1 : 0;

            if (!right.HasValue)
                return 1;

            return string.CompareOrdinal(
                GetEnumText_SW_WebService_Models_ExchangeName(left.Value),
                GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
        }
        /// <summary>
        /// Any new comparer should keep the two null checks in this order so that results stay
        /// antisymmetric: (null, X) gives -1 and (X, null) gives 1.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeSite_(
            global::MITEVEX.WebService.Models.ExchangeSite? left,
            global::MITEVEX.WebService.Models.ExchangeSite? right)
        {
            if (!left.HasValue)
                return right.HasValue ? -1 : 0;

            if (!right.HasValue)
                return 1;

            return string.CompareOrdinal(
                GetEnumText_SW_WebService_Models_ExchangeSite(left.Value),
                GetEnumText_SW_WebService_Models_ExchangeSite(right.Value));
        }
    }

    /// <summary>
    /// Each aggregator collapses one column's values across several rows into one value: the common
    /// value when every element matches, else null.
    /// </summary>
    private static class EnumAggregators
    {
        /// <summary>
        /// With A and B as two members: [A, A] gives A, [A, B] gives null, [] gives null and [null,
        /// null] gives null. A null result can therefore mean empty, mixed or all missing, and the
        /// result alone does not tell these apart.
        /// </summary>
        public static global::MITEVEX.Models.EngineModels.BuySell? Aggregate_SW_Models_EngineModels_BuySell_(IEnumerable<global::MITEVEX.Models.EngineModels.BuySell?> values)
        {
            // The using statement disposes the enumerator even when the loop returns early with
            // null.
            using var iterator = values.GetEnumerator();
            // An empty sequence has no common value.
            if (!iterator.MoveNext())
                return null;

            // The first element is the reference value, and every later element is compared
            // against it.
            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                // The default comparer for a nullable type treats two nulls as equal and a null as
                // unequal to any value. So a null mixed with values makes the result null. The
                // loop returns at the first mismatch and never reads the remaining elements.
                if (!EqualityComparer<global::MITEVEX.Models.EngineModels.BuySell?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            // Every element matched the first. A one-element sequence returns that element as is.
            return first;
        }
        /// <summary>
        /// InstrumentKind follows the same all-equal-or-null rule: [K] returns K and [K, K, K]
        /// returns K.
        /// </summary>
        public static global::MITEVEX.Models.EngineModels.InstrumentKind? Aggregate_SW_Models_EngineModels_InstrumentKind_(IEnumerable<global::MITEVEX.Models.EngineModels.InstrumentKind?> values)
        {
            using var iterator = values.GetEnumerator();
            if (!iterator.MoveNext())
                return null;

            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                if (!EqualityComparer<global::MITEVEX.Models.EngineModels.InstrumentKind?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            return first;
        }
        public static global::MITEVEX.Models.EngineModels.OrderSide? Aggregate_SW_Models_EngineModels_OrderSide_(IEnumerable<global::MITEVEX.Models.EngineModels.OrderSide?> values)
        {
            using var iterator = values.GetEnumerator();
            if (!iterator.MoveNext())
                return null;

            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                if (!EqualityComparer<global::MITEVEX.Models.EngineModels.OrderSide?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            return first;
        }
        /// <summary>
        /// For OrderState, rows that all share a state yield that state, while a single differing
        /// row yields null.
        /// </summary>
        public static global::MITEVEX.Models.EngineModels.OrderState? Aggregate_SW_Models_EngineModels_OrderState_(IEnumerable<global::MITEVEX.Models.EngineModels.OrderState?> values)
        {
            using var iterator = values.GetEnumerator();
            if (!iterator.MoveNext())
                return null;

            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                if (!EqualityComparer<global::MITEVEX.Models.EngineModels.OrderState?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            return first;
        }
        public static global::MITEVEX.Models.EngineModels.OrderType? Aggregate_SW_Models_EngineModels_OrderType_(IEnumerable<global::MITEVEX.Models.EngineModels.OrderType?> values)
        {
            using var iterator = values.GetEnumerator();
            if (!iterator.MoveNext())
                return null;

            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                if (!EqualityComparer<global::MITEVEX.Models.EngineModels.OrderType?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            return first;
        }
        /// <summary>
        /// For PositionSide, [null, P] returns null because the null first element differs from P.
        /// [P, null] returns null for the same reason.
        /// </summary>
        public static global::MITEVEX.Models.EngineModels.PositionSide? Aggregate_SW_Models_EngineModels_PositionSide_(IEnumerable<global::MITEVEX.Models.EngineModels.PositionSide?> values)
        {
            using var iterator = values.GetEnumerator();
            if (!iterator.MoveNext())
                return null;

            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                if (!EqualityComparer<global::MITEVEX.Models.EngineModels.PositionSide?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            return first;
        }
        public static global::MITEVEX.Models.EngineModels.TimeInForce? Aggregate_SW_Models_EngineModels_TimeInForce_(IEnumerable<global::MITEVEX.Models.EngineModels.TimeInForce?> values)
        {
            using var iterator = values.GetEnumerator();
            if (!iterator.MoveNext())
                return null;

            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                if (!EqualityComparer<global::MITEVEX.Models.EngineModels.TimeInForce?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            return first;
        }
        /// <summary>
        /// This aggregator uses default enum equality, not the enum text the comparer above uses.
        /// So two distinct members with identical text still count as different here.
        /// </summary>
        public static global::MITEVEX.Models.EngineModels.TriggerReferencePrice? Aggregate_SW_Models_EngineModels_TriggerReferencePrice_(
            IEnumerable<global::MITEVEX.Models.EngineModels.TriggerReferencePrice?> values)
        {
            using var iterator = values.GetEnumerator();
            if (!iterator.MoveNext())
                return null;

            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                if (!EqualityComparer<global::MITEVEX.Models.EngineModels.TriggerReferencePrice?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            return first;
        }
        /// <summary>
        /// OrderActionText is likewise compared by enum value here, not by its text.
        /// </summary>
        public static global::MITEVEX.ViewModels.ViewModels.Orders.OrderActionText? Aggregate_SW_ViewModels_ViewModels_Orders_OrderActionText_(
            IEnumerable<global::MITEVEX.ViewModels.ViewModels.Orders.OrderActionText?> values)
        {
            using var iterator = values.GetEnumerator();
            if (!iterator.MoveNext())
                return null;

            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                if (!EqualityComparer<global::MITEVEX.ViewModels.ViewModels.Orders.OrderActionText?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            return first;
        }
        public static global::MITEVEX.WebService.Models.ExchangeInstrumentKind? Aggregate_SW_WebService_Models_ExchangeInstrumentKind_(
            IEnumerable<global::MITEVEX.WebService.Models.ExchangeInstrumentKind?> values)
        {
            using var iterator = values.GetEnumerator();
            if (!iterator.MoveNext())
                return null;

            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                if (!EqualityComparer<global::MITEVEX.WebService.Models.ExchangeInstrumentKind?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            return first;
        }
        /// <summary>
        /// For ExchangeName, rows spread over several exchanges roll up to null.
        /// </summary>
        public static global::MITEVEX.WebService.Models.ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(
            IEnumerable<global::MITEVEX.WebService.Models.ExchangeName?> values)
        {
            using var iterator = values.GetEnumerator();
            if (!iterator.MoveNext())
                return null;

            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                if (!EqualityComparer<global::MITEVEX.WebService.Models.ExchangeName?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            return first;
        }
        /// <summary>
        /// All the aggregators share this pattern, so a change to the null or empty handling must
        /// be repeated in each one to keep the columns consistent.
        /// </summary>
        public static global::MITEVEX.WebService.Models.ExchangeSite? Aggregate_SW_WebService_Models_ExchangeSite_(
            IEnumerable<global::MITEVEX.WebService.Models.ExchangeSite?> values)
        {
            using var iterator = values.GetEnumerator();
            if (!iterator.MoveNext())
                return null;

            var first = iterator.Current;
            while (iterator.MoveNext())
            {
                if (!EqualityComparer<global::MITEVEX.WebService.Models.ExchangeSite?>.Default.Equals(first, iterator.Current))
                    return null;
            }

            return first;
        }
    }
}
