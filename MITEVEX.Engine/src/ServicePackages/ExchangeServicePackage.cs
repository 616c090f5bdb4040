/*
 * Bundles the services an exchange connection uses and exposes them through
 * IEngineExchangeServicePackage, as well as through IEngineBaseServicesPackage via its base. The
 * constructor passes logger, online monitor and buffer manager to BaseServicesPackage and assigns
 * the other twelve arguments once to get-only properties. There are no null checks, so a missing
 * service fails only when a consumer reads it.
 */
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Utilities;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Engine.Billing;
using MITEVEX.Engine.Services;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.ServicePackages
{
    /// <summary>
    /// Unlike the other packages, it has no SubWay or Funnel. It holds the concrete
    /// EngineSideBillingPolicy rather than the IEngineSideBillingPolicy interface, and the web
    /// service directly.
    /// </summary>
    public class ExchangeServicePackage : BaseServicesPackage, IEngineExchangeServicePackage
    {
        public TheCurrencyConverter TheCurrencyConverter { get; }
        public ExecutionAlgoManager ExecutionAlgoManager { get; }
        public BosSocketTracker BosSocketTracker { get; }
        public ExchangeErrorHelper ExchangeErrorHelper { get; }
        public SyncSendCoordinator SyncSendCoordinator { get; }
        public IEngineSettingsService EngineSettingsService { get; }
        public Cashier Cashier { get; }
        public SW_WebService SW_WebService { get; }
        public JsonErrors JsonErrors { get; }
        /// <summary>
        /// Declared through the IDiagnosticTool interface, while AutomationServicePackage declares
        /// the concrete DiagnosticTool, so only interface members are reachable through this
        /// package.
        /// </summary>
        public IDiagnosticTool DiagnosticTool { get; }
        /// <summary>
        /// Because the type is concrete here, a caller holding only an IEngineSideBillingPolicy
        /// reference cannot pass it to the constructor without a cast.
        /// </summary>
        public EngineSideBillingPolicy EngineSideBillingPolicy { get; }
        public INewDelhiConnectionAuthenticator NewDelhiConnectionAuthenticator { get; }

        /// <summary>
        /// Logger, online monitor and buffer manager go to the base. Every other argument maps
        /// one-to-one onto the property of the same name.
        /// </summary>
        public ExchangeServicePackage(
            ILogger logger,
            OnlineMonitor onlineMonitor,
            TheCurrencyConverter theCurrencyConverter,
            IBufferManager bufferManager,
            ExecutionAlgoManager executionAlgoManager,
            BosSocketTracker bosSocketTracker,
            ExchangeErrorHelper exchangeErrorHelper,
            SyncSendCoordinator syncSendCoordinator,
            IEngineSettingsService engineSettingsService,
            Cashier cashier,
            SW_WebService sW_WebService,
            JsonErrors jsonErrors,
            IDiagnosticTool diagnosticTool,
            EngineSideBillingPolicy engineSideBillingPolicy,
            INewDelhiConnectionAuthenticator newDelhiConnectionAuthenticator)
            : base(logger, onlineMonitor, bufferManager)
        {
            // The parameter order differs from the base call: theCurrencyConverter sits between
            // onlineMonitor and bufferManager, so positional callers must follow this
            // constructor's list rather than the base constructor's.
            TheCurrencyConverter = theCurrencyConverter;
            ExecutionAlgoManager = executionAlgoManager;
            BosSocketTracker = bosSocketTracker;
            ExchangeErrorHelper = exchangeErrorHelper;
            SyncSendCoordinator = syncSendCoordinator;
            EngineSettingsService = engineSettingsService;
            Cashier = cashier;
            SW_WebService = sW_WebService;
            JsonErrors = jsonErrors;
            DiagnosticTool = diagnosticTool;
            EngineSideBillingPolicy = engineSideBillingPolicy;
            // None of these assignments reads another property, so their order can change freely.
            NewDelhiConnectionAuthenticator = newDelhiConnectionAuthenticator;
        }
    }
}
