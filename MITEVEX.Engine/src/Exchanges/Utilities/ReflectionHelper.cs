using System.Collections.Concurrent;
using System.Reflection;

namespace MITEVEX.Engine.Utilities.Reflection
{
    /// <summary>
    /// The public readable instance properties of T and cached getters for them, one helper per
    /// type.
    /// </summary>
    public class ReflectionHelper<T>
    {
        public static ReflectionHelper<T> Instance { get; } = new();

        private readonly List<PropertyInfo> _properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToList();
        private readonly ConcurrentDictionary<PropertyInfo, Func<T, object?>> _getters = new();

        public List<PropertyInfo> GetPropertyInfosList() => _properties.ToList();

        public Func<T, object?> GetGetter(PropertyInfo propertyInfo)
        {
            return _getters.GetOrAdd(propertyInfo, pi => instance => pi.GetValue(instance));
        }
    }
}

namespace MITEVEX.Engine.Utilities
{
    public static class DecimalStatistics
    {
        /// <summary>
        /// The middle value, or the mean of the two middle values; 0 for no values.
        /// </summary>
        public static decimal Median(this IEnumerable<decimal> values)
        {
            var sorted = values.OrderBy(v => v).ToList();
            if (sorted.Count == 0)
            {
                return 0;
            }
            int middle = sorted.Count / 2;
            return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
        }

        /// <summary>
        /// The sample standard deviation (n - 1 in the denominator); 0 for fewer than two values.
        /// </summary>
        public static decimal SampleStandardDeviation(this IEnumerable<decimal> values)
        {
            var list = values.ToList();
            if (list.Count < 2)
            {
                return 0;
            }
            decimal mean = list.Average();
            decimal variance = list.Sum(v => (v - mean) * (v - mean)) / (list.Count - 1);
            return (decimal)Math.Sqrt((double)variance);
        }
    }
}
