using MITEVEX.Core.Utilities;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine
{
    public static class EngineExtensions
    {
        public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

        /// <summary>
        /// The start of the interval the time falls in, for an interval given in ticks.
        /// </summary>
        public static DateTime Trim(this DateTime dateTime, long intervalTicks) => new(dateTime.Ticks - dateTime.Ticks % intervalTicks, dateTime.Kind);

        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? items) => items == null || !items.Any();

        /// <summary>
        /// The parameters as text; a key given twice keeps its first value.
        /// </summary>
        public static Dictionary<string, string> ToStringStringDictionary(this StringObjectPairCollection parameters)
        {
            var dictionary = new Dictionary<string, string>();
            foreach (var (key, value) in parameters)
            {
                dictionary.TryAdd(key, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
            }
            return dictionary;
        }

        /// <summary>
        /// Runs the actions together and waits for all of them. An action still running after
        /// stallAfter is logged once with its owner, so a stuck subscriber can be found.
        /// </summary>
        public static async Task WhenAllWithStallDiagnostics(this List<(Delegate Owner, Func<Task> Action)> actions, ILogger logger, string name, TimeSpan stallAfter)
        {
            var running = actions.Select(a => (a.Owner, Task: a.Action())).ToList();
            var all = Task.WhenAll(running.Select(r => r.Task));
            if (await Task.WhenAny(all, Task.Delay(stallAfter)) != all)
            {
                foreach (var (owner, task) in running.Where(r => !r.Task.IsCompleted))
                {
                    await logger.Warn($"{name}: {owner.Target?.GetType().Name ?? "static"}.{owner.Method.Name} has not finished after {stallAfter.TotalSeconds:F0} s.");
                }
            }
            await all.WithAggregatedExceptions();
        }
    }
}
