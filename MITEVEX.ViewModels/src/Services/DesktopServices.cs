/*
 * Resolves the desktop's process-wide services once at startup and exposes them as static
 * properties layered on GlobalServices. Initialize must run before any getter: it first gives the
 * diagnostic tool to the buffer manager and the dock diagnostics, then initializes the base
 * GlobalServices. After that it resolves each required service into a static field, throwing on
 * the first one that is missing. InstrumentsService is built here from the favourites service, a
 * currency converter and the diagnostic tool instead of being resolved. Each getter throws rather
 * than return null, and most of them also demand that the base initialization has run.
 */
using Dock.Model.Controls;
using Dock.Model.Core;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using System.Text;
using System.Threading;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.Services
{
    /// <summary>
    /// Services live in static fields, so one set serves the whole process and a second Initialize
    /// call overwrites each field with what the new provider resolves.
    /// </summary>
    public class DesktopServices : GlobalServices
    {
        /// <summary>
        /// Every field stays null until Initialize assigns it; the matching getter turns that null
        /// into an exception.
        /// </summary>
        private static IEngineSettingsService? _engineSettingsService;

        private static IUISettingsService? _uiSettingsService;

        private static ITelegramSettingsService? _telegramSettingsService;

        private static ITradingDefaultsSettingsService? _tradingDefaultsSettingsService;

        private static InstrumentsService? _instrumentsService;

        private static ISubWay? _subway;

        private static IWindowDialogService? _windowDialogService;

        private static ICredentials? _credentials;

        private static IUserService? _userService;

        private static INotificationService? _notificationService;

        private static IEngineSideBillingPolicy? _billingPolicy;

        private static ISleepHelper? _sleepHelper;

        private static IFavouriteInstrumentsService? _favouriteInstrumentService;

        /// <summary>
        /// If a lookup throws partway, the fields assigned before it stay set and the later ones
        /// stay null, so a getter can still fail afterwards.
        /// </summary>
        public static void Initialize(IServiceProvider serviceProvider)
        {
            // GetRequiredService throws on its own for these two, unlike the GetService lookups
            // below, which throw through explicit null checks.
            var diagnosticTool = serviceProvider.GetRequiredService<IDiagnosticTool>();
            var factory = serviceProvider.GetRequiredService<IFactory>();

            // The buffer manager gets the diagnostic tool before the base services are
            // initialized.
            serviceProvider.GetRequiredService<IBufferManager>().InjectDiagnosticTool(diagnosticTool);
            // Has no effect unless the factory is a DockFactoryBase; see
            // DockDiagnosticsRegistration.Register.
            DockDiagnosticsRegistration.Register(diagnosticTool, factory);

            // Base initialization runs before the local lookups; the getters below check it
            // through ThrowExceptionIfNotInitialized.
            GlobalServices.Initialize(serviceProvider);


            // GetService returns null for an unregistered type, and "as" yields null for an object
            // of the wrong type, so both cases reach the same exception.
            var engineSettingsService = serviceProvider.GetService(typeof(IEngineSettingsService)) as IEngineSettingsService;

            if (engineSettingsService is null)
            {
                throw new Exception("IEngineSettingsService not registered with the service provider");
            }

            _engineSettingsService = engineSettingsService;


            var uiSettingsService = serviceProvider.GetService(typeof(IUISettingsService)) as IUISettingsService;

            if (uiSettingsService is null)
            {
                throw new Exception("IUISettingsService not registered with the service provider");
            }

            _uiSettingsService = uiSettingsService;


            var telegramSettingsService = serviceProvider.GetService(typeof(ITelegramSettingsService)) as ITelegramSettingsService;

            if (telegramSettingsService is null)
            {
                throw new Exception("ITelegramSettingsService not registered with the service provider");
            }

            _telegramSettingsService = telegramSettingsService;


            var tradingDefaultsSettingsService = serviceProvider.GetService(typeof(ITradingDefaultsSettingsService)) as ITradingDefaultsSettingsService;

            if (tradingDefaultsSettingsService is null)
            {
                throw new Exception("ITradingDefaultsSettingsService not registered with the service provider");
            }

            _tradingDefaultsSettingsService = tradingDefaultsSettingsService;


            var theSubway = serviceProvider.GetService(typeof(ISubWay)) as ISubWay;

            if (theSubway is null)
            {
                throw new Exception("ISubWay not registered with the service provider");
            }

            _subway = theSubway;

            // Resolved before InstrumentsService is created, because that creation takes this
            // service as its first argument.
            var favInstrumentsService = serviceProvider.GetService(typeof(IFavouriteInstrumentsService)) as IFavouriteInstrumentsService;

            if (favInstrumentsService is null)
            {
                throw new Exception("IFavouriteInstrumentsService not registered with the service provider");
            }

            _favouriteInstrumentService = favInstrumentsService;


            // The converter is only passed to CreateInstance and is not kept in a field of this
            // class.
            var currencyConverter = serviceProvider.GetService(typeof(ITheCurrencyConverter)) as ITheCurrencyConverter;

            if (currencyConverter is null)
            {
                throw new Exception("ITheCurrencyConverter not registered with the service provider");
            }

            // The result of CreateInstance is what the InstrumentsService getter returns; nothing
            // reads this service from the provider.
            _instrumentsService = InstrumentsService.CreateInstance(favInstrumentsService, currencyConverter, diagnosticTool);

            var theWindowDialogService = serviceProvider.GetService(typeof(IWindowDialogService)) as IWindowDialogService;

            if (theWindowDialogService is null)
            {
                throw new Exception("IWindowDialogService not registered with the service provider");
            }

            _windowDialogService = theWindowDialogService;


            // The lookup key is ICredentialsManager, but the result is cast to ICredentials; if
            // the registered object does not implement ICredentials, the cast gives null and the
            // ICredentials message below is thrown.
            var theCredentialsManager = serviceProvider.GetService(typeof(ICredentialsManager)) as ICredentials;

            if (theCredentialsManager is null)
            {
                throw new Exception("ICredentials not registered with the service provider");
            }

            _credentials = theCredentialsManager;


            var theUserService = serviceProvider.GetService(typeof(IUserService)) as IUserService;

            if (theUserService is null)
            {
                throw new Exception("IUserService not registered with the service provider");
            }

            _userService = theUserService;


            var theNotificationService = serviceProvider.GetService(typeof(INotificationService)) as INotificationService;

            if (theNotificationService is null)
            {
                throw new Exception("INotificationService not registered with the service provider");
            }

            _notificationService = theNotificationService;


            var billingPolicy = serviceProvider.GetService(typeof(IEngineSideBillingPolicy)) as IEngineSideBillingPolicy;

            if (billingPolicy is null)
            {
                throw new Exception("IEngineSideBillingPolicy not registered with the service provider");
            }

            _billingPolicy = billingPolicy;


            // This is the last check, so only after it passes has every field been set.
            var sleepHelper = serviceProvider.GetService(typeof(ISleepHelper)) as ISleepHelper;

            if (sleepHelper is null)
            {
                throw new Exception("ISleepHelper not registered with the service provider");
            }

            _sleepHelper = sleepHelper;

        }

        /// <summary>
        /// The base check comes first, so a call before Initialize gets the base exception rather
        /// than the null-field one.
        /// </summary>
        public static InstrumentsService InstrumentsService
        {
            get
            {
                GlobalServices.ThrowExceptionIfNotInitialized();

                if (_instrumentsService is null)
                {
                    throw new Exception("InstrumentsService has not been created yet");
                }

                return _instrumentsService;
            }
        }

        public static IFavouriteInstrumentsService FavouriteInstrumentsService
        {
            get
            {
                GlobalServices.ThrowExceptionIfNotInitialized();

                if (_favouriteInstrumentService is null)
                {
                    throw new Exception("FavouriteInstrumentsService has not been set");
                }

                return _favouriteInstrumentService;
            }
        }

        public static IEngineSettingsService EngineSettingsService
        {
            get
            {
                GlobalServices.ThrowExceptionIfNotInitialized();

                if (_engineSettingsService is null)
                {
                    throw new Exception("IEngineSettingsService has not been set");
                }

                return _engineSettingsService;
            }
        }

        public static IUISettingsService UISettingsService
        {
            get
            {
                GlobalServices.ThrowExceptionIfNotInitialized();

                if (_uiSettingsService is null)
                {
                    throw new Exception("IUISettingsService has not been set");
                }

                return _uiSettingsService;
            }
        }

        public static ITelegramSettingsService TelegramSettingsService
        {
            get
            {
                // This getter and TradingDefaultsSettingsService skip
                // ThrowExceptionIfNotInitialized, so they fail only when their own field is null.
                if (_telegramSettingsService is null)
                {
                    throw new Exception("ITelegramSettingsService has not been set");
                }

                return _telegramSettingsService;
            }
        }

        public static ITradingDefaultsSettingsService TradingDefaultsSettingsService
        {
            get
            {
                if (_tradingDefaultsSettingsService is null)
                {
                    throw new Exception("ITradingDefaultsSettingsService has not been set");
                }

                return _tradingDefaultsSettingsService;
            }
        }

        public static ISubWay Subway
        {
            get
            {
                GlobalServices.ThrowExceptionIfNotInitialized();

                if (_subway is null)
                {
                    throw new Exception("DesktopServices.Subway has not been set");
                }

                return _subway;
            }
        }

        public static ICredentials Credentials
        {
            get
            {

                GlobalServices.ThrowExceptionIfNotInitialized();

                if (_credentials is null)
                {
                    throw new Exception("DesktopServices.Credentials has not been set");
                }


                return _credentials;
            }
        }

        public static IUserService UserService
        {
            get
            {

                GlobalServices.ThrowExceptionIfNotInitialized();

                if (_userService is null)
                {
                    throw new Exception("DesktopServices.UserService has not been set");
                }


                return _userService;
            }
        }

        public static IWindowDialogService WindowDialogService
        {
            get
            {
                GlobalServices.ThrowExceptionIfNotInitialized();

                if(_windowDialogService is null)
                {
                    throw new Exception("DesktopServices.WindowDialogService has not been set");
                }

                return _windowDialogService;
            }
        }

        public static INotificationService NotificationService
        {
            get
            {
                GlobalServices.ThrowExceptionIfNotInitialized();

                if (_notificationService is null)
                {
                    throw new Exception("DesktopServices.NotificationService has not been set");
                }

                return _notificationService;
            }
        }

        public static IEngineSideBillingPolicy BillingPolicy
        {
            get
            {
                GlobalServices.ThrowExceptionIfNotInitialized();

                if (_billingPolicy is null)
                {
                    throw new Exception("DesktopServices.BillingPolicy has not been set");
                }

                return _billingPolicy;
            }
        }

        public static ISleepHelper SleepHelper
        {
            get
            {
                GlobalServices.ThrowExceptionIfNotInitialized();

                if (_sleepHelper is null)
                {
                    throw new Exception("DesktopServices.SleepHelper has not been set");
                }

                return _sleepHelper;
            }
        }
    }

    /// <summary>
    /// Adds a "Dock state" section to the diagnostic tool's report for whichever dock factory was
    /// registered last.
    /// </summary>
    public static class DockDiagnosticsRegistration
    {
        /// <summary>
        /// Guards the factory swap and the registered flag together, so concurrent Register calls
        /// add the callback at most once.
        /// </summary>
        private static readonly Lock SyncRoot = new();
        private static DockFactoryBase? _dockFactory;
        private static bool _isRegistered;

        public static void Register(IDiagnosticTool diagnosticTool, IFactory factory)
        {
            ArgumentNullException.ThrowIfNull(diagnosticTool);
            ArgumentNullException.ThrowIfNull(factory);

            // Any other IFactory returns here without touching the stored factory, so a factory
            // stored earlier is still the one reported.
            if (factory is not DockFactoryBase dockFactory)
            {
                return;
            }

            using (SyncRoot.EnterScope())
            {
                // The factory is stored before the flag check, so every later call updates which
                // factory is reported even though the callback is registered only once.
                _dockFactory = dockFactory;

                if (_isRegistered)
                {
                    return;
                }

                // The flag is set after registration inside the lock; if RegisterDiagnosticMethod
                // throws, the flag stays false and a later call tries again.
                diagnosticTool.RegisterDiagnosticMethod(AppendDockDiagnosticAsync);
                _isRegistered = true;
            }
        }

        private static Task AppendDockDiagnosticAsync(StringBuilder sb)
        {
            // The field is read once into a local outside the lock, so the null check and the
            // summary call use the same reference even if Register swaps it meanwhile.
            DockFactoryBase? dockFactory = _dockFactory;

            if (dockFactory is null)
            {
                return Task.CompletedTask;
            }

            // The leading blank line separates this section from whatever the report already
            // holds.
            sb.AppendLine();
            sb.AppendLine("Dock state");
            sb.AppendLine(dockFactory.GetDockStateSummary(layout: null));

            // The work is synchronous, so the method returns a completed task to fit the async
            // callback shape.
            return Task.CompletedTask;
        }
    }
}
