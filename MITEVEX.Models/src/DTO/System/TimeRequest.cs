/*
 * Tracks REST request duration summaries per exchange: a dictionary maps each exchange to its min,
 * max, median and quartile figures, and Update overwrites those figures while reporting whether
 * anything changed.
 */
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;
using MITEVEX.Engine.Utilities;

namespace MITEVEX.Models.DTO.System
{
    public class RestRequestDurationSnapshot
    {
        public SWConcDictionary<ExchangeName, RestRequestDuration> RestRequestInfoPerExchange { get; } = new SWConcDictionary<ExchangeName, RestRequestDuration>();
    }

    public class RestRequestDuration
    {
        /// <summary>
        /// Setters are private, so Update and the constructors are the only ways to change these
        /// values; the parameterless constructor leaves all five at zero.
        /// </summary>
        public double Min { get; private set; }
        public double Max { get; private set; }
        public double Median { get; private set; }
        public double FirstQuartile { get; private set; }
        public double ThirdQuartile { get; private set; }

        public RestRequestDuration() { }

        public RestRequestDuration(double min, double max, double median, double firstQuartile, double thirdQuartile)
        {
            Update(min, max, median, firstQuartile, thirdQuartile);
        }


        /// <summary>
        /// Each value is compared and assigned on its own, so the result is true if at least one
        /// differs; calling twice with the same five numbers returns false the second time. A NaN
        /// argument never equals the stored value, so it always counts as a change.
        /// </summary>
        public bool Update(double min, double max, double median, double firstQuartile, double thirdQuartile)
        {
            bool updated = false;
            if (Min != min)
            { 
                Min = min;
                updated = true;
            }
            if (Max != max)
            {
                Max = max;
                updated = true;
            }
            if (Median != median)
            {
                Median = median;
                updated = true; 
            }
            if (FirstQuartile != firstQuartile)
            {
                FirstQuartile = firstQuartile;
                updated = true;
            }
            if (ThirdQuartile != thirdQuartile)
            {
                ThirdQuartile = thirdQuartile;
                updated = true;
            }
            return updated;
        }
    }
}
