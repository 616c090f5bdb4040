/*
 * Builds the engine's part of the dependency-injection container. Every registration is a
 * singleton, and nothing is constructed until first resolved, so registration order does not
 * matter except among the Telegram controllers. Many classes are registered once as themselves and
 * then aliased to their interfaces through factories, so all names share one instance. A few
 * factories choose the implementation by platform or build type at first resolution.
 */
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.Utilities.Credentials;
using MITEVEX.Engine.Algos.Bots;
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Engine.Automations;
using MITEVEX.Engine.Billing;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Emails;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Engine.Exchanges.ApiKeyHelpers;
using MITEVEX.Engine.Nannies;
using MITEVEX.Engine.PC;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.TelegramBot;
using MITEVEX.Engine.TelegramBot.Controllers;
using MITEVEX.Engine.TelegramBot.Services;
using MITEVEX.Engine.TelegramBot.Telemetry;
using MITEVEX.Engine.TelegramBot.Trade;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Engine.UserInterface;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;

namespace MITEVEX.Engine.Startup
{
    /// <summary>
    /// Registers the engine's services with the program's service collection. The program itself
    /// registers the logger, the settings, user and e-mail services and the billing interfaces, and
    /// hands in the app-version and re-authentication services the engine uses.
    /// </summary>
    public static class EngineStartup
    {
        /// <summary>
        /// Resolving anything registered here before the program has registered the logger,
        /// settings and other services it supplies fails inside GetRequiredService with an
        /// InvalidOperationException.
        /// </summary>
        public static void AddEngineServices(IServiceCollection services)
        {
            services.AddSingleton<BufferManager>();
            // This factory alias returns the same BufferManager instance. Writing
            // AddSingleton<IBufferManager, BufferManager>() instead would make the container build
            // a second, separate instance.
            services.AddSingleton<IBufferManager>(provider => provider.GetRequiredService<BufferManager>());
            services.AddSingleton<OnlineMonitor>();
            services.AddSingleton<SWDateTime>();
            // IClock is mapped straight to SWClock, so SWClock itself cannot be resolved by its
            // own type.
            services.AddSingleton<IClock, SWClock>();
            services.AddSingleton<PCHealthMonitor>();
            services.AddSingleton<ConnectivityMonitor>();
            services.AddSingleton<SleepHelper>();
            services.AddSingleton<ISleepHelper>(provider => provider.GetRequiredService<SleepHelper>());
            services.AddSingleton<SystemStatusNanny>();
            // Each nanny is resolved by its snapshot and status type pair. Every pair registered
            // here is distinct, so no registration hides another.
            services.AddSingleton<INanny<SystemPerformanceSnapshot, NannyStatus>>(provider => provider.GetRequiredService<SystemStatusNanny>());
            services.AddSingleton<BuffersNanny>();
            services.AddSingleton<INanny<BufferSnapshots, NannyStatus>>(provider => provider.GetRequiredService<BuffersNanny>());
            services.AddSingleton<InternetHealthNanny>();
            services.AddSingleton<INanny<InternetHealthSnapshot, InternetStatus>>(provider => provider.GetRequiredService<InternetHealthNanny>());

            services.AddSingleton<TimeHelper>();
            services.AddSingleton<TimeSyncNanny>();
            services.AddSingleton<INanny<TimeDataSnapshot, NannyStatus>>(provider => provider.GetRequiredService<TimeSyncNanny>());
            // The platform is checked at the first resolution. Any system that is neither Windows
            // nor macOS gets the Linux service. ActivatorUtilities fills the constructor
            // parameters from the provider.
            services.AddSingleton<ISystemService>(provider =>
                OperatingSystem.IsWindows() ? ActivatorUtilities.CreateInstance<SystemServiceWindows>(provider)
                : OperatingSystem.IsMacOS() ? ActivatorUtilities.CreateInstance<SystemServiceMac>(provider)
                : ActivatorUtilities.CreateInstance<SystemServiceLinux>(provider));

            services.AddSingleton<SW_WebService>();
            services.AddSingleton<INewDelhiServerManagementClient, NewDelhiServerManagementClient>();
            services.AddSingleton<IFavouriteInstrumentsService, FavouriteInstrumentsService>();
            services.AddSingleton<EmailService>();
            services.AddSingleton<CredentialsManager>();
            // One CredentialsManager instance serves both ICredentialsManager and ICredentials.
            services.AddSingleton<ICredentialsManager>(provider => provider.GetRequiredService<CredentialsManager>());
            services.AddSingleton<ICredentials>(provider => provider.GetRequiredService<CredentialsManager>());

            // The billing policy resolves policies 2 to 5 through the cashier, so it is set up with
            // it as soon as it is made.
            services.AddSingleton<Cashier>();
            // The service type is taken from the factory's return type, EngineSideBillingPolicy.
            // IEngineSideBillingPolicy and ExchangeServicePackage resolve through it and so
            // receive the instance that has already been set up.
            services.AddSingleton(provider =>
            {
                var policy = ActivatorUtilities.CreateInstance<EngineSideBillingPolicy>(provider);
                policy.Setup(provider.GetRequiredService<Cashier>());
                return policy;
            });
            services.AddSingleton<IEngineSideBillingPolicy>(provider => provider.GetRequiredService<EngineSideBillingPolicy>());

            services.AddSingleton<KeyFileManager>();
            services.AddSingleton<IKeyFileManager>(provider => provider.GetRequiredService<KeyFileManager>());
            services.AddSingleton<ApiKeyPreLoadService>();
            // ApiKeyPreLoadService serves both IApiKeyPreLoadService and IBranTheBuilder as one
            // instance.
            services.AddSingleton<IApiKeyPreLoadService>(provider => provider.GetRequiredService<ApiKeyPreLoadService>());
            services.AddSingleton<IBranTheBuilder>(provider => provider.GetRequiredService<ApiKeyPreLoadService>());
            services.AddSingleton<ClassificationHelper>();
            services.AddSingleton<IClassificationHelper>(provider => provider.GetRequiredService<ClassificationHelper>());

            // The exchanges. SubWay gets its exchange services, key file and funnel from
            // PopulateServices once the program has them all.
            services.AddSingleton<PrivateRestLogger>();
            services.AddSingleton<PublicRestLogger>();
            services.AddSingleton<RateLimitMonitor>();
            services.AddSingleton<IRateLimitMonitor>(provider => provider.GetRequiredService<RateLimitMonitor>());
            services.AddSingleton<RateLimitNanny>();
            services.AddSingleton<INanny<RateLimitSnapshot, RateLimitStatus>>(provider => provider.GetRequiredService<RateLimitNanny>());
            services.AddSingleton<StabilityNanny>();
            services.AddSingleton<INanny<StabilitySnapshots, NannyStatus>>(provider => provider.GetRequiredService<StabilityNanny>());
            services.AddSingleton<RestRequestsDurationNanny>();
            services.AddSingleton<INanny<RestRequestDurationSnapshot, NannyStatus>>(provider => provider.GetRequiredService<RestRequestsDurationNanny>());
            services.AddSingleton<SecurityChecker>();
            services.AddSingleton<SecurityNanny>();
            services.AddSingleton<HelicopterMom>();
            services.AddSingleton<SubWay>();
            services.AddSingleton<ISubWay>(provider => provider.GetRequiredService<SubWay>());
            // The factory is mapped directly, so it is created only when IFunctionalTesterFactory
            // is resolved.
            services.AddSingleton<IFunctionalTesterFactory, Exchanges.TradeTesting.FunctionalTesterFactory>();
            services.AddSingleton<SWFunnel>();
            services.AddSingleton<ISWFunnel>(provider => provider.GetRequiredService<SWFunnel>());
            services.AddSingleton<TheCurrencyConverter>();
            services.AddSingleton<ITheCurrencyConverter>(provider => provider.GetRequiredService<TheCurrencyConverter>());
            services.AddSingleton<BosSocketTracker>();
            services.AddSingleton<IBosSocketTracker>(provider => provider.GetRequiredService<BosSocketTracker>());
            services.AddSingleton<ExchangeErrorHelper>();
            services.AddSingleton<SyncSendCoordinator>();
            services.AddSingleton<JsonErrors>();
            services.AddSingleton<IJsonErrors>(provider => provider.GetRequiredService<JsonErrors>());
            services.AddSingleton<DiagnosticTool>();
            services.AddSingleton<IDiagnosticTool>(provider => provider.GetRequiredService<DiagnosticTool>());
            // The client side's signer for trading servers: Debug builds send unsigned requests,
            // others sign with a per-user key registered with the web service.
            services.AddSingleton<INewDelhiClientKeyRegistrar>(provider => provider.GetRequiredService<SW_WebService>());
            // The settings folder path is read when the store is first resolved, not at
            // registration.
            services.AddSingleton<IPrivateKeyStore>(_ => new FilePrivateKeyStore(FilePathService.GetSettingsFolder()));
            // IsDebug is checked at first resolution. In Debug the signer is created with new,
            // outside the container, so it gets no injected dependencies. It must itself implement
            // INewDelhiConnectionAuthenticator.
            services.AddSingleton<INewDelhiConnectionAuthenticator>(provider => BuildConfigStatics.IsDebug
                ? new DebugNewDelhiRequestSigner()
                : ActivatorUtilities.CreateInstance<NewDelhiConnectionAuthenticator>(provider));
            services.AddSingleton<INewDelhiStatusClient, NewDelhiStatusClient>();
            services.AddSingleton<NewDelhiStatusSource>();
            // The fifteen arguments are passed by position and must follow the constructor's
            // parameter order, so a new constructor parameter needs a matching change here.
            // ExecutionAlgoManager is registered further down, which works because resolution
            // happens later. ILogger and IEngineSettingsService come from the program's own
            // registrations.
            services.AddSingleton(provider => new ExchangeServicePackage(
                provider.GetRequiredService<ILogger>(), provider.GetRequiredService<OnlineMonitor>(), provider.GetRequiredService<TheCurrencyConverter>(),
                provider.GetRequiredService<IBufferManager>(), provider.GetRequiredService<ExecutionAlgoManager>(), provider.GetRequiredService<BosSocketTracker>(),
                provider.GetRequiredService<ExchangeErrorHelper>(), provider.GetRequiredService<SyncSendCoordinator>(), provider.GetRequiredService<IEngineSettingsService>(),
                provider.GetRequiredService<Cashier>(), provider.GetRequiredService<SW_WebService>(), provider.GetRequiredService<JsonErrors>(),
                provider.GetRequiredService<IDiagnosticTool>(), provider.GetRequiredService<EngineSideBillingPolicy>(), provider.GetRequiredService<INewDelhiConnectionAuthenticator>()));

            // Execution algos, bots and automations.
            services.AddSingleton<AlgosServicePackage>();
            services.AddSingleton<ExecutionAlgoManager>();
            services.AddSingleton<IExecutionAlgoManager>(provider => provider.GetRequiredService<ExecutionAlgoManager>());
            // The helper is taken from the manager's property rather than built by the container.
            // Resolving ExecutionAlgoHelper therefore constructs ExecutionAlgoManager first, and
            // both registrations return that one helper.
            services.AddSingleton(provider => provider.GetRequiredService<ExecutionAlgoManager>().ExecutionAlgoHelper);
            services.AddSingleton<IExecutionAlgoHelper>(provider => provider.GetRequiredService<ExecutionAlgoHelper>());
            services.AddSingleton<BotServicePackage>();
            services.AddSingleton<BotFather>();
            services.AddSingleton<IBotFather>(provider => provider.GetRequiredService<BotFather>());
            services.AddSingleton<BotHelper>();
            services.AddSingleton<IBotHelper>(provider => provider.GetRequiredService<BotHelper>());
            services.AddSingleton<EngineRequiredUserInterface>();
            services.AddSingleton<AutomationServicePackage>();
            services.AddSingleton<AutomationManager>();
            services.AddSingleton<IAutomationManager>(provider => provider.GetRequiredService<AutomationManager>());

            // The Telegram bot and its screens; it polls the Bot API once the program resolves it.
            services.AddSingleton<ITelegramUsageTelemetry, TelegramUsageTelemetry>();
            services.AddSingleton<ITradeEntrySessionStore, TradeEntrySessionStore>();
            services.AddSingleton<TelegramWatchlistService>();
            // The controllers are all registered under BaseTelegramController. Resolving
            // IEnumerable<BaseTelegramController> yields all nine in this order, while resolving a
            // single one gives the last, WatchlistTelegramController.
            services.AddSingleton<BaseTelegramController, AccountsTelegramController>();
            services.AddSingleton<BaseTelegramController, AlgorithmsTelegramController>();
            services.AddSingleton<BaseTelegramController, BalancesTelegramController>();
            services.AddSingleton<BaseTelegramController, ExposuresTelegramController>();
            services.AddSingleton<BaseTelegramController, HomeTelegramController>();
            services.AddSingleton<BaseTelegramController, OrdersTelegramController>();
            services.AddSingleton<BaseTelegramController, PositionsTelegramController>();
            services.AddSingleton<BaseTelegramController, TradeTelegramController>();
            services.AddSingleton<BaseTelegramController, WatchlistTelegramController>();
            services.AddSingleton<SWTelegramBot>();
            // Only this resolution, or one of SWTelegramBot itself, creates the bot. Until the
            // program asks for it, no polling starts.
            services.AddSingleton<ISWTelegramBot>(provider => provider.GetRequiredService<SWTelegramBot>());
        }

        /// <summary>
        /// Makes the folders the engine keeps its settings in before anything reads them.
        /// </summary>
        public static void SetupEngineEnvironment()
        {
            // The returned paths are discarded because the calls are made only for their effect on
            // the folders. This must run before any service that reads or writes these folders is
            // used.
            FilePathService.GetSettingsFolder();
            FilePathService.GetAutomationsFolder();
        }
    }
}
