/*
 * Swarm settings: a clip size with optional variability and an orders-per-second rate; the clip
 * count is derived the same way as for the other sized algos.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class SwarmParams : ExecutionAlgoParameters
{
    public int NumberOfClips => (IndividualOrderQuantity != 0) ? (int)Math.Round(TotalOrderQuantity / IndividualOrderQuantity) : 0;

    public decimal IndividualOrderQuantity { get; set; }

    public decimal? SizeVariability { get; set; }

    public int OrdersPerSecond { get; set; }
}
