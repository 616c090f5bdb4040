using System.Diagnostics.CodeAnalysis;

namespace MITEVEX.Core.Utilities
{
    public static class Extensions
    {
        /// <summary>
        /// Reads JSON text with the program's serializer options.
        /// </summary>
        public static T? Deserialize<T>(this string json) => SWSerializer.Deserialize<T>(json);

        /// <summary>
        /// Awaiting Task.WhenAll rethrows only the first failure; this rethrows an AggregateException
        /// holding every inner exception, so no failed task goes unreported.
        /// </summary>
        public static async Task WithAggregatedExceptions(this Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch when (task.Exception is { InnerExceptions.Count: > 1 })
            {
                throw task.Exception;
            }
        }

        public static async Task<T> WithAggregatedExceptions<T>(this Task<T> task)
        {
            try
            {
                return await task.ConfigureAwait(false);
            }
            catch when (task.Exception is { InnerExceptions.Count: > 1 })
            {
                throw task.Exception;
            }
        }

        /// <summary>
        /// True for null or for a sequence (a string, a list, a set) without items.
        /// </summary>
        public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IEnumerable<T>? source) => source == null || !source.Any();
    }
}
