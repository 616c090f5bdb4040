/*
 * Declares the per-algo-kind services that creating an execution algo draws on. These are the
 * billing policy, the permitted exchanges, parameter creation and cloning, validation, minimum
 * sizes and scale-order quantities and prices.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces.Algos.Execution;

/// <summary>
/// Creates, clones and validates execution algos.
/// </summary>
public interface IExecutionAlgoHelper
{
    IEngineSideBillingPolicy GetBillingPolicy();
    List<ExchangeName> GetPermissionedExchangesForAlgo(ExecutionAlgoName algoName);
    /// <summary>
    /// outstandingVolumeOnly is passed through to the cloning, as it is to CloneAlgoFrom below.
    /// </summary>
    Task<ExecutionAlgoParameters> CloneAlgoParameters(ISessionAlgo algo, bool outstandingVolumeOnly);
    Task<AlgoCreationFeedback> CloneAlgoFrom(ISessionAlgo algo, bool outstandingVolumeOnly, OrderCreationSource creationSource);
    /// <summary>
    /// The tuple's bool comes with nullable algo and parameters, so callers read the bool before
    /// using the other two.
    /// </summary>
    Task<(bool, ISessionAlgo?, ExecutionAlgoParameters?)> InstantiateSessionAlgo(ExecutionAlgoName algoName, string apiKeyUniqueId);
    bool ReduceOnlySupportedForAlgo(ExecutionAlgoName algoName, SWInstrumentDTO swInstrument);
    /// <summary>
    /// algoParameters is nullable, so callers check the returned bool before using it.
    /// </summary>
    bool CreateAlgoParameters(ExecutionAlgoName algoName, out ExecutionAlgoParameters? algoParameters);
    bool HasLimitOrders(ExecutionAlgoParameters prms, out string warningMessage);
    string GetAlgoDescription(ExecutionAlgoName algoName);
    bool TryGetLimitPrice(ExecutionAlgoParameters executionAlgoParameters, out decimal? limitPrice);
    /// <summary>
    /// Validation takes the order's creation source as well as the parameters, so the same
    /// parameters may be judged differently by source.
    /// </summary>
    Task<List<ValidationFeedback>> GetValdidationFeedBack(ExecutionAlgoName algoName, ExecutionAlgoParameters prms, OrderCreationSource orderCreationSource);
    bool GetAlgoCacheAndLogFilePath(Guid algoGuid, out List<string> filePaths);
    bool OrderCreationSourceWasAnyOfTheAlgos(OrderCreationSource source);
    AccountInstrumentDTO GetAccountInstrument(string apiKeyUniqueId, string symbolSW);
    /// <summary>
    /// The minimum quantity and the minimum value are asked for in different currencies: quantity
    /// in the default quantity currency, value either in its own currency or converted to the
    /// default quantity currency.
    /// </summary>
    decimal GetMinQuantityOrValueMultiplier(ExecutionAlgoName algoName);
    decimal? GetMinQuantityForAlgoInDefaultQuantityCurrency(ExecutionAlgoName algoName, SWInstrumentDTO instrumentDTO);
    decimal? GetMinValueForAlgoInMinValueCurrency(ExecutionAlgoName algoName, SWInstrumentDTO instrumentDTO);
    decimal? GetMinValueForAlgoInDefaultQuantityCurrency(ExecutionAlgoName algoName, decimal? instrumentMinValueInDefaultQuantityCurrency);
    /// <summary>
    /// scaleFactor and minValueInDefaultCurrency are optional and default to 0, so callers may
    /// leave them out.
    /// </summary>
    List<decimal[]> GetScaleAlgoTradeQuantitiesAndPrices(ISWInstrument instrument, decimal totalOrderQty, decimal individualOrderQty,
        decimal lowerPrice, decimal upperPrice, decimal scaleFactor = 0, decimal minValueInDefaultCurrency = 0);
}
