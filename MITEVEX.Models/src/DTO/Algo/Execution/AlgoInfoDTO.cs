/*
 * Settable record that describes one execution algo as a whole. Because it is a record, two
 * instances are equal when all their properties match, but UniqueOrderIds is compared by
 * reference.
 */
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Algo.Execution;

/// <summary>
/// Identity, state and lifetime of one execution algo. UniqueOrderIds maps the client order ids the
/// algo placed.
/// </summary>
public record AlgoInfoDTO
{
    public Guid AlgoGuid { get; set; }
    public ExecutionAlgoName AlgoName { get; set; }
    public AlgorithmState State { get; set; }
    public AlgorithmDisplayState DisplayState { get; set; }
    public AlgorithmStopReason AlgoStopReason { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite Site { get; set; }
    public string AccountName { get; set; }
    public string ApiKeyUniqueId { get; set; }
    public string SymbolSW { get; set; }
    public string SymbolExchange { get; set; }
    public OrderCreationSource CreationSource { get; set; }
    /// <summary>
    /// CreatedUTC cannot be null. StartedUTC and EndedUTC are nullable, so they can stay unset.
    /// </summary>
    public DateTime CreatedUTC { get; set; }
    public DateTime? StartedUTC { get; set; }
    public DateTime? EndedUTC { get; set; }
    public bool HadUnfilledOrders { get; set; }
    public bool HadCompleted { get; set; }
    public DateTime? LogsSent { get; set; }
    public bool? ComputerSettingsAllowSleepWhenAlgoStarted { get; set; }
    /// <summary>
    /// Starts as an empty dictionary rather than null, so callers can add ids without creating it
    /// first.
    /// </summary>
    public SWConcDictionary<string, string> UniqueOrderIds { get; set; } = new();
}
