/*
 * Defines subscription descriptors: a candle subscription keyed by symbol and interval, a
 * string-based general subscription, and a single-instance empty marker.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.SubscriptionModels
{
    public class EmptyBufferType
    {
        /// <summary>
        /// The private constructor makes Empty the only instance, so it can be compared by
        /// reference.
        /// </summary>
        private EmptyBufferType() { }
        public static readonly EmptyBufferType Empty = new();
    }

    public class SWCandleSubscription
    {
        public string SymbolSW { get; set; }

        public Interval Interval { get; set; }

        public override bool Equals(object? obj)
        {
            return obj is SWCandleSubscription subscription &&
                   SymbolSW == subscription.SymbolSW &&
                   Interval == subscription.Interval;
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal subscriptions hash alike, and
        /// the multiplications wrap on overflow. The properties are settable, so they must not
        /// change while an instance serves as a set or dictionary key.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 1242912659;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SymbolSW);
            hashCode = hashCode * -1521134295 + Interval.GetHashCode();
            return hashCode;
        }
    }

    public class SWSubscription
    {
        public string Channel { get; set; }
        public string SymbolSW { get; set; }
        public string CurrencyType { get; set; }
        public string Interval { get; set; }
        public string? InvocationTargetClassName { get; set; }
        public string? InvocationTargetMethodName { get; set; }
    }
}
