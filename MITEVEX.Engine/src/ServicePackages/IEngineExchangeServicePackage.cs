/*
 * Adds ten exchange-side services to the base three as get-only properties. Most of them are
 * concrete classes rather than interfaces, so an implementation must supply those exact types.
 */
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Engine.Billing;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Services;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;

namespace MITEVEX.Engine.ServicePackages
{
    /// <summary>
    /// The services the exchanges, their requestors, sockets and currency converters are handed.
    /// </summary>
    public interface IEngineExchangeServicePackage : IEngineBaseServicesPackage
    {
        TheCurrencyConverter TheCurrencyConverter { get; }
        ExecutionAlgoManager ExecutionAlgoManager { get; }
        BosSocketTracker BosSocketTracker { get; }
        IDiagnosticTool DiagnosticTool { get; }
        ExchangeErrorHelper ExchangeErrorHelper { get; }
        SyncSendCoordinator SyncSendCoordinator { get; }
        IEngineSettingsService EngineSettingsService { get; }
        Cashier Cashier { get; }
        SW_WebService SW_WebService { get; }
        JsonErrors JsonErrors { get; }
    }
}
