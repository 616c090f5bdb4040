using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Engine.Billing;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Emails;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Nannies;
using MITEVEX.Engine.PC;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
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
        public static void AddEngineServices(IServiceCollection services)
        {
            services.AddSingleton<BufferManager>();
            services.AddSingleton<IBufferManager>(provider => provider.GetRequiredService<BufferManager>());
            services.AddSingleton<OnlineMonitor>();
            services.AddSingleton<SWDateTime>();
            services.AddSingleton<PCHealthMonitor>();
            services.AddSingleton<ConnectivityMonitor>();
            services.AddSingleton<SleepHelper>();
            services.AddSingleton<ISleepHelper>(provider => provider.GetRequiredService<SleepHelper>());
            services.AddSingleton<SystemStatusNanny>();
            services.AddSingleton<INanny<SystemPerformanceSnapshot, NannyStatus>>(provider => provider.GetRequiredService<SystemStatusNanny>());
            services.AddSingleton<BuffersNanny>();
            services.AddSingleton<INanny<BufferSnapshots, NannyStatus>>(provider => provider.GetRequiredService<BuffersNanny>());
            services.AddSingleton<InternetHealthNanny>();
            services.AddSingleton<INanny<InternetHealthSnapshot, InternetStatus>>(provider => provider.GetRequiredService<InternetHealthNanny>());

            services.AddSingleton<TimeHelper>();
            services.AddSingleton<TimeSyncNanny>();
            services.AddSingleton<INanny<TimeDataSnapshot, NannyStatus>>(provider => provider.GetRequiredService<TimeSyncNanny>());
            services.AddSingleton<ISystemService>(provider =>
                OperatingSystem.IsWindows() ? ActivatorUtilities.CreateInstance<SystemServiceWindows>(provider)
                : OperatingSystem.IsMacOS() ? ActivatorUtilities.CreateInstance<SystemServiceMac>(provider)
                : ActivatorUtilities.CreateInstance<SystemServiceLinux>(provider));

            services.AddSingleton<SW_WebService>();
            services.AddSingleton<INewDelhiServerManagementClient, NewDelhiServerManagementClient>();
            services.AddSingleton<IFavouriteInstrumentsService, FavouriteInstrumentsService>();
            services.AddSingleton<EmailService>();
            services.AddSingleton<CredentialsManager>();
            services.AddSingleton<ICredentialsManager>(provider => provider.GetRequiredService<CredentialsManager>());
            services.AddSingleton<ICredentials>(provider => provider.GetRequiredService<CredentialsManager>());

            // The billing policy resolves policies 2 to 5 through the cashier, so it is set up with
            // it as soon as it is made.
            services.AddSingleton<Cashier>();
            services.AddSingleton(provider =>
            {
                var policy = ActivatorUtilities.CreateInstance<EngineSideBillingPolicy>(provider);
                policy.Setup(provider.GetRequiredService<Cashier>());
                return policy;
            });
            services.AddSingleton<IEngineSideBillingPolicy>(provider => provider.GetRequiredService<EngineSideBillingPolicy>());

            services.AddSingleton<KeyFileManager>();
            services.AddSingleton<ClassificationHelper>();
            services.AddSingleton<IClassificationHelper>(provider => provider.GetRequiredService<ClassificationHelper>());
        }

        /// <summary>
        /// Makes the folders the engine keeps its settings in before anything reads them.
        /// </summary>
        public static void SetupEngineEnvironment()
        {
            FilePathService.GetSettingsFolder();
            FilePathService.GetAutomationsFolder();
        }
    }
}
