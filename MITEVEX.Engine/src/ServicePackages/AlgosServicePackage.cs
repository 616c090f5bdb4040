/*
 * Gathers the services an algo uses into one object whose properties are get-only and set once, in
 * the constructor. Logger, online monitor and buffer manager travel up to BaseServicesPackage, and
 * the other eight arguments are stored here unchanged. Nothing is checked for null, so a null
 * argument shows up only when a consumer uses that property.
 */
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.PC;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.ServicePackages
{
    /// <summary>
    /// Shared services handed to algos as one object. It is the only package with SleepHelper.
    /// </summary>
    public class AlgosServicePackage : BaseServicesPackage
    {
        public SubWay SubWay { get; }
        public SWFunnel Funnel { get; }
        public TheCurrencyConverter TheCurrencyConverter { get; }
        public IEngineSideBillingPolicy EngineSideBillingPolicy { get; }
        public IEngineSettingsService EngineSettingsService { get; }
        public ICredentialsManager CredentialsManager { get; }
        public IEmailService EmailService { get; }
        public SleepHelper SleepHelper { get; }

        /// <summary>
        /// The billingPolicy argument is exposed as EngineSideBillingPolicy. Logger, online monitor
        /// and buffer manager go to the base.
        /// </summary>
        public AlgosServicePackage(
            ILogger logger,
            IBufferManager bufferManager,
            SubWay subWay,
            SWFunnel funnel,
            TheCurrencyConverter theCurrencyConverter,
            OnlineMonitor onlineMonitor,
            IEngineSettingsService engineSettingsService,
            ICredentialsManager credentialsManager,
            IEngineSideBillingPolicy billingPolicy,
            IEmailService emailService,
            SleepHelper sleepHelper)
            : base(logger, onlineMonitor, bufferManager)
        {
            // Each line sets a different property and none reads another, so assignments can be
            // added or reordered without changing the result.
            SubWay = subWay;
            Funnel = funnel;
            TheCurrencyConverter = theCurrencyConverter;
            EngineSettingsService = engineSettingsService;
            CredentialsManager = credentialsManager;
            EngineSideBillingPolicy = billingPolicy;
            EmailService = emailService;
            // SleepHelper is stored like the other services, and no setup or start call is made on
            // it here.
            SleepHelper = sleepHelper;
        }
    }
}
