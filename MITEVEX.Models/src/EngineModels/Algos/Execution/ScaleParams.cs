/*
 * Scale algo settings: lower and upper price bounds, a clip size, a distribution type with an
 * optional factor, and an off-book flag.
 */
using System.ComponentModel;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class ScaleParams : ExecutionAlgoParameters
{
    /// <summary>
    /// Clip count uses the same rounding as the other sized algos: 100 over 30 rounds 3.33 to 3.
    /// </summary>
    public int NumberOfClips => (IndividualOrderQuantity != 0) ? (int)Math.Round(TotalOrderQuantity / IndividualOrderQuantity) : 0;

    public decimal LowerPrice { get; set; }

    public decimal UpperPrice { get; set; }

    public decimal IndividualOrderQuantity { get; set; }

    [Browsable(false)]
    public ScaleDistributionType DistributionType { get; set; }

    public decimal? DistributionFactor { get; set; }

    public bool OffBook { get; set; }
}
