/*
 * Time slice settings: the order is split into clips of IndividualOrderQuantity spread over
 * TotalTimeSpanInSeconds, with an order type, optional price caps and time and size variability.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class TimeSliceParams : ExecutionAlgoParameters
{
    public long TimeIntervalInSeconds
    {
        get
        {
            // The interval is the span divided by the clip count with integer division, so 100 s
            // and 3 clips give 33; zero clips returns 0 and avoids dividing by zero.
            if (NumberOfClips == 0)
                return 0;

            return TotalTimeSpanInSeconds / NumberOfClips;
        }
    }

    public int NumberOfClips => (IndividualOrderQuantity != 0) ? (int)Math.Round(TotalOrderQuantity / IndividualOrderQuantity) : 0;

    public decimal IndividualOrderQuantity { get; set; }

    public long TotalTimeSpanInSeconds { get; set; }

    public TimeSliceOrderTypes OrderType { get; set; }

    public decimal? LimitPrice { get; set; }

    public decimal? WouldFillPrice { get; set; }

    public decimal? TimeVariability { get; set; }

    public decimal? SizeVariability { get; set; }

    public decimal? MaxSlippage { get; set; }
}
