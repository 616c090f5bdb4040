using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    /// <summary>
    /// Credential state could be expensive to produce so it's cached in SWEngine; we don't want to recompute credentials every evaluateAndExecute call
    /// </summary>
    public interface ICredentials : IBillingCredentials
    {


        /// <summary>
        /// Each list covers a different permission: catered-for exchanges, full trading, or a
        /// single execution algo.
        /// </summary>
        List<ExchangeName> GetPermissionedCateredForExchanges();

        List<ExchangeName> GetPermissionedFullTradeExchanges();

        List<ExchangeName> GetPermissionedExchangesForAlgo(ExecutionAlgoName algoName);
    }
}
