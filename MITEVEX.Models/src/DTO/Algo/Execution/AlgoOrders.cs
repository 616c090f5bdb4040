using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution;

/// <summary>
/// The orders of one algo at one moment.
/// </summary>
public class AlgoOrders
{
    public Guid AlgoGuid { get; set; }
    public DateTime DateTimeUTC { get; set; }
    public List<SWOrderDTO> Orders { get; set; } = new();
}
