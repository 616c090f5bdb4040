/*
 * Iceberg settings: a fixed clip size, a limit price and an optional size variability.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class IcebergParams : ExecutionAlgoParameters
{
    /// <summary>
    /// Clip count is the total divided by the clip size, rounded half to even: 10/4 = 2.5 gives 2,
    /// and a zero clip size gives 0.
    /// </summary>
    public int NumberOfClips => (IndividualOrderQuantity != 0) ? (int)Math.Round(TotalOrderQuantity / IndividualOrderQuantity) : 0;

    public decimal IndividualOrderQuantity { get; set; }

    public decimal LimitPrice { get; set; }

    public decimal? SizeVariability { get; set; }
}
