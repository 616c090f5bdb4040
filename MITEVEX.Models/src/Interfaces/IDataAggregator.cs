/*
 * Aggregates a sequence of rows into one context object in a fixed order: suspend notifications,
 * reset the context, add each row, complete the aggregation, then restart notifications. The
 * interface leaves every step to the implementer and gives a default multi-row method that runs
 * this shared sequence.
 */
namespace MITEVEX.Models.Interfaces
{
    public interface IDataAggregator
    {
        // A generic interface to aggregate by row
        object CreateEmptyRow();
        void ResetRow(object aggregatedContext);
        void CompleteAggregationRow(object aggregatedContext);
        void SuspendNotifications(object aggregatedContext);
        void RestartNotifications(object aggregatedContext);
        void AggregateSingleRowToContext(object aggregatedContext, object rowToAggregateFrom);

        /// <summary>
        /// Implementers may override this; otherwise it runs the sequence in DoRowAggregation.
        /// </summary>
        void AggregateMultipleRowsToContext(
            object aggregatedContext,
            IEnumerable<object> rowsGroupToAggregateFrom)
            => DataAggrUtils.DoRowAggregation(this, aggregatedContext, rowsGroupToAggregateFrom);
    }

    public static class DataAggrUtils
    {
        public static void DoRowAggregation(
            this IDataAggregator dataAggregator,
            object aggregatedContext,
            IEnumerable<object> rowsToAggregateFrom)
        {
            // A null sequence leaves the context untouched, while an empty one still resets and
            // completes it, giving an empty aggregate.
            if (rowsToAggregateFrom == null)
            {
                return;
            }

            dataAggregator.SuspendNotifications(aggregatedContext);
            dataAggregator.ResetRow(aggregatedContext);

            foreach (var row in rowsToAggregateFrom)
            {
                dataAggregator.AggregateSingleRowToContext(aggregatedContext, row);
            }

            dataAggregator.CompleteAggregationRow(aggregatedContext);
            dataAggregator.RestartNotifications(aggregatedContext);
        }
    }
}
