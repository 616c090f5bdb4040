/*
 * Extension helpers for the Deribit code. ToChartTrades turns column-wise chart data into one
 * trade object per tick. GetDeliveryMonthSymbol maps a date's month to one letter. UpdateToOnly
 * trims a concurrent set and fills it so that it ends up with exactly the items given. The methods
 * share only the constant month-letter string.
 */
using System;
using System.Collections.Generic;

namespace MITEVEX.Engine.Exchanges.Deribit
{
    internal static class DeribitExtensions
    {
        public static List<Deribit_Chart_Trade> ToChartTrades(this Deribit_Chart_Data deribitChartData, string instrumentName, string resolution)
        {
            // Capacity is the tick count, which after the length check below is also the number of
            // trades added.
            var list = new List<Deribit_Chart_Trade>(deribitChartData.Ticks.Count);

            // Cost is not part of this check. Ticks, Open, High, Low, Close and Volume must all be
            // the same length, or the method throws before building anything.
            if (deribitChartData.Ticks.Count != deribitChartData.Open.Count ||
                deribitChartData.Ticks.Count != deribitChartData.High.Count ||
                deribitChartData.Ticks.Count != deribitChartData.Low.Count ||
                deribitChartData.Ticks.Count != deribitChartData.Close.Count ||
                deribitChartData.Ticks.Count != deribitChartData.Volume.Count
                )
            {
                throw new Exception("Could not generate List<Deribit_Chart_Trade> from Deribit_Chart_Data as data lists have inconsistent legnths");
            }

            // One trade per index i. A shorter Cost list is allowed: with 3 ticks and 2 cost
            // entries, the third trade gets Cost 0.
            for (var i = 0; i < deribitChartData.Ticks.Count; i++)
            {
                list.Add(new Deribit_Chart_Trade()
                {
                    Tick = deribitChartData.Ticks[i],
                    Open = deribitChartData.Open[i],
                    High = deribitChartData.High[i],
                    Low = deribitChartData.Low[i],
                    Close = deribitChartData.Close[i],
                    Volume = deribitChartData.Volume[i],
                    Cost = i < deribitChartData.Cost.Count ? deribitChartData.Cost[i] : 0,
                    InstrumentName = instrumentName,
                    Interval = resolution,
                });
            }

            return list;
        }

        /// <summary>
        /// The index is the month minus one, so March (month 3) reads index 2, which is 'H'.
        /// </summary>
        private const string _deliveryMonthSymbols = "FGHJKMNQUVXZ";

        /// <summary>
        /// The futures month code of the date: F for January through Z for December.
        /// </summary>
        public static char GetDeliveryMonthSymbol(this DateTime date) => _deliveryMonthSymbols[date.Month - 1];

        /// <summary>
        /// Leaves the set holding exactly the given items.
        /// </summary>
        public static void UpdateToOnly<T>(this ConcurrentCollections.ConcurrentHashSet<T> set, IEnumerable<T> items)
        {
            // Duplicate items collapse into a single entry here.
            var keep = items.ToHashSet();
            // The items to remove are copied with ToList before any TryRemove call, so the set is
            // not changed while it is being enumerated.
            foreach (var item in set.Where(i => !keep.Contains(i)).ToList()) set.TryRemove(item);
            foreach (var item in keep) set.Add(item);
        }
    }
}
