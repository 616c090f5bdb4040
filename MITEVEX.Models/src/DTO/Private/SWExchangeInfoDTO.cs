/*
 * Reports the loading state and the order and position counts of one loaded account, together with
 * its key and node ids.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// The state of one loaded account (an SWExchange).
/// </summary>
public record SWExchangeInfoDTO : IHasNodeId
{
    /// <summary>
    /// A record, so two infos compare KeyDTO by value, field by field.
    /// </summary>
    public ApiKeyDTO KeyDTO { get; set; }
    public SWExchangeLoadingStatus LoadingStatus { get; set; }
    public bool IsFullyLoadedAndReady { get; set; }
    public bool KeyValid { get; set; }
    public bool IsDisposed { get; set; }
    public bool IsMainAccount { get; set; }
    public int ActiveOrdersCount { get; set; }
    public int PositionsCount { get; set; }
    public string NodeIds { get; set; }
}
