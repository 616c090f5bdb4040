/*
 * Bundles the services an automation component uses and is built the same way as the algo package.
 * Logger, online monitor and buffer manager go to BaseServicesPackage, and the remaining ten
 * arguments are held in get-only properties assigned once in the constructor. No argument is
 * checked for null, so a missing service surfaces only when a consumer reads its property.
 */
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.PC;
using MITEVEX.Engine.UserInterface;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.ServicePackages
{
    /// <summary>
    /// The algo set without SleepHelper, plus the diagnostic tool, execution algo manager and
    /// engine-required user interface.
    /// </summary>
    public class AutomationServicePackage : BaseServicesPackage
    {
        public SubWay SubWay { get; }
        public SWFunnel Funnel { get; }
        public TheCurrencyConverter TheCurrencyConverter { get; }
        public IEngineSideBillingPolicy EngineSideBillingPolicy { get; }
        /// <summary>
        /// Declared as the concrete DiagnosticTool, while ExchangeServicePackage declares this
        /// service as IDiagnosticTool, so the members reachable here may differ from those
        /// reachable there.
        /// </summary>
        public DiagnosticTool DiagnosticTool { get; }
        public ExecutionAlgoManager ExecutionAlgoManager { get; }
        public EngineRequiredUserInterface EngineRequiredUserInterface { get; }
        public ICredentialsManager CredentialsManager { get; }
        public IEngineSettingsService EngineSettingsService { get; }
        public IEmailService EmailService { get; }

        /// <summary>
        /// The billingPolicy argument ends up in EngineSideBillingPolicy. Logger, online monitor
        /// and buffer manager are held by the base.
        /// </summary>
        public AutomationServicePackage(
            ILogger logger,
            SubWay subWay,
            SWFunnel funnel,
            OnlineMonitor onlineMonitor,
            TheCurrencyConverter theCurrencyConverter,
            DiagnosticTool diagnosticTool,
            IBufferManager bufferManager,
            ExecutionAlgoManager executionAlgoManager,
            EngineRequiredUserInterface engineRequiredUserInterface,
            ICredentialsManager credentialsManager,
            IEngineSettingsService engineSettingsService,
            IEngineSideBillingPolicy billingPolicy,
            IEmailService emailService
            )
            : base(logger, onlineMonitor, bufferManager)
        {
            // The constructor parameters come in a different order from both these assignments and
            // the base call, with onlineMonitor fourth and bufferManager seventh. Positional
            // callers must follow the parameter list, not the property list.
            SubWay = subWay;
            Funnel = funnel;
            TheCurrencyConverter = theCurrencyConverter;
            DiagnosticTool = diagnosticTool;
            ExecutionAlgoManager = executionAlgoManager;
            EngineRequiredUserInterface = engineRequiredUserInterface;
            CredentialsManager = credentialsManager;
            EngineSettingsService = engineSettingsService;
            EngineSideBillingPolicy = billingPolicy;
            EmailService = emailService;
        }
    }
}
