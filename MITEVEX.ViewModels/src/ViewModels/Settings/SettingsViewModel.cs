/*
 * Backs the settings dialog: it copies the engine, UI, Telegram and trading-defaults settings from
 * their services into observable properties, lets the pages edit them, and writes them back.
 * ShowUserSettingsDialog builds the view model and shows it. On any result other than Two, the
 * result DoNoWork returns for Cancel, it calls ApplyChanges, which turns the properties back into
 * DTOs, reloads the properties from those DTOs and then persists them; Cancel instead runs
 * RestoreStartupSettings with snapshots taken at setup. Seven properties also save themselves
 * through a throttled subscription, which IsBusyUpdatingObservables keeps quiet while the engine
 * and UI loaders write. A ten-second timer refreshes the shown IP address, and Dispose stops it,
 * the auto-save and the lazily made page view models.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Toasts;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.ViewModels.Settings
{
    public partial class SettingsViewModel : ViewModelBase, IDoWorkDialogContent, IDisposable
    {
        #region Fields / Publics

        /// <summary>
        /// Upper bound for the toast count, shared by the load clamp, the save clamp and the change
        /// hook; the lower bound of 1 is written inline at each of those three places.
        /// </summary>
        private const int MaxToastNotificationLimit = 8;

        /// <summary>
        /// The observable collection that displays if item is currently saved or being edited
        /// </summary>
        public ObservableCollection<QuantityOrderbookQuantityViewModelItem> QuantityOrdebookQuantities { get; } = [];

        /// <summary>
        /// The observable collection that displays if item is currently saved or being edited
        /// </summary>
        public ObservableCollection<ClosePositionWithAlgoTemplateViewModel> ClosePositionsAlgoParams { get; } = [];

        /// <summary>
        /// Each entry pairs a user with a checkbox. Loaders add every stored user checked, and only
        /// checked entries are written back, so unchecking a user drops it on the next save.
        /// </summary>
        public ObservableCollection<SelectableTelegramUser> TelegramAuthorizedUsers { get; } = [];

        /// <summary>
        /// Set once, from the startupPage passed to ShowUserSettingsDialog.
        /// </summary>
        [ObservableProperty] private SettingsViewPage selectedPage;
        /// <summary>
        /// True while the engine or UI loader writes properties; the auto-save filter reads it so
        /// those writes do not start a save. Both loaders reset it in finally, so an exception
        /// cannot leave it set.
        /// </summary>
        [ObservableProperty] private bool isBusyUpdatingObservables = false;

        /// <summary>
        /// These three show "-" until the signed-in user and the first IP lookup fill them in.
        /// </summary>
        [ObservableProperty] private string activeUser = "-";
        [ObservableProperty] private string ip = "-";
        [ObservableProperty] private string iPLocation = "-";
        /// <summary>
        /// Sorted currency codes taken from the exchange instance fetched in DoInitialSetup; stays
        /// empty if that lookup returns null or fails.
        /// </summary>
        [ObservableProperty] private List<string> currencies = new List<string>();
        /// <summary>
        /// Starts as USD and is overwritten by the engine settings load. It is one of the
        /// auto-saved properties, and the orderbook quantity rows receive its value when they are
        /// built.
        /// </summary>
        [ObservableProperty] public partial string SelectedUserCurrency { get; set; } = "USD";
        [ObservableProperty] public partial bool PrivacyMode { get; set; } = false;
        [ObservableProperty] public partial bool DarkTheme { get; set; }
        [ObservableProperty] private bool acknowledgedOrdersOnCompletion = false;
        [ObservableProperty] private bool hideDust;
        [ObservableProperty] private decimal dustLimit;
        [ObservableProperty] private bool showKeyExpiryNotification;
        [ObservableProperty] private int keyExpiryNotificationWithinDays;
        /// <summary>
        /// Also set through SetQuantityInputMode.
        /// </summary>
        [ObservableProperty] private QuantityInputOption selectedQuantityInputView;
        [ObservableProperty] private bool quickFillAddsToCurrentValue = false;
        /// <summary>
        /// Five quick-fill slots. A zero slot is left out when saving; on load, a stored list
        /// shorter than five fills the remaining slots from the default quantities.
        /// </summary>
        [ObservableProperty] private decimal quickFillIncrement1 = 0m;
        [ObservableProperty] private decimal quickFillIncrement2 = 0m;
        [ObservableProperty] private decimal quickFillIncrement3 = 0m;
        [ObservableProperty] private decimal quickFillIncrement4 = 0m;
        [ObservableProperty] private decimal quickFillIncrement5 = 0m;
        /// <summary>
        /// Five price widget slots. Zero slots are left out when saving, and missing entries load
        /// as zero, so zero marks an unused slot.
        /// </summary>
        [ObservableProperty] private decimal priceWidgetIncrement1 = 0m;
        [ObservableProperty] private decimal priceWidgetIncrement2 = 0m;
        [ObservableProperty] private decimal priceWidgetIncrement3 = 0m;
        [ObservableProperty] private decimal priceWidgetIncrement4 = 0m;
        [ObservableProperty] private decimal priceWidgetIncrement5 = 0m;
        [ObservableProperty] private bool priceSelectorShowIncrmementButtons = false;
        [ObservableProperty] private bool pricingWidgetShowSelectAndExecute = false;
        /// <summary>
        /// Held as a percentage for editing; the DTO stores a fraction, so loading multiplies by
        /// 100 and saving divides by 100.
        /// </summary>
        [ObservableProperty] private decimal maxSlippageForMarketOrders;
        [ObservableProperty] public partial bool IsSimpleQuickTradingView { get; set; }
        /// <summary>
        /// Orderbook level and minimum and maximum clip size for each of the four adaptive chase
        /// presets; ResetAdaptiveChase restores these twelve.
        /// </summary>
        [ObservableProperty] private decimal adaptiveChasePassiveOrderbookLevel;
        [ObservableProperty] private decimal adaptiveChasePassiveMinClipSize;
        [ObservableProperty] private decimal adaptiveChasePassiveMaxClipSize;
        [ObservableProperty] private decimal adaptiveChaseNeutralOrderbookLevel;
        [ObservableProperty] private decimal adaptiveChaseNeutralMinClipSize;
        [ObservableProperty] private decimal adaptiveChaseNeutralMaxClipSize;
        [ObservableProperty] private decimal adaptiveChaseAggressiveOrderbookLevel;
        [ObservableProperty] private decimal adaptiveChaseAggressiveMinClipSize;
        [ObservableProperty] private decimal adaptiveChaseAggressiveMaxClipSize;
        [ObservableProperty] private decimal adaptiveChaseCustomOrderbookLevel;
        [ObservableProperty] private decimal adaptiveChaseCustomMinClipSize;
        [ObservableProperty] private decimal adaptiveChaseCustomMaxClipSize;
        /// <summary>
        /// Limit chase and wick catcher clip sizes; ResetLimitChaseAndWickCatcher restores these
        /// four.
        /// </summary>
        [ObservableProperty] private decimal limitChaseMinClipSize;
        [ObservableProperty] private decimal limitChaseMaxClipSize;
        [ObservableProperty] private decimal wickCatcherMinClipSize;
        [ObservableProperty] private decimal wickCatcherMaxClipSize;
        /// <summary>
        /// The template chosen in the list. The edit, delete and move commands act on it, and a
        /// null selection makes them do nothing.
        /// </summary>
        [ObservableProperty] private ClosePositionWithAlgoTemplateViewModel? selectedClosePositionsAlgo;
        /// <summary>
        /// Seven confirmation flags, copied one to one between the UI DTO and these properties in
        /// both directions.
        /// </summary>
        [ObservableProperty] private bool confirmOrderPlacement = false;
        [ObservableProperty] private bool confirmAlgoCreation = false;
        [ObservableProperty] private bool confirmCloseAtMarket = false;
        [ObservableProperty] private bool confirmQuickTrade = false;
        [ObservableProperty] private bool confirmOrderCancellation = false;
        [ObservableProperty] private bool confirmOrderAmendment = false;
        [ObservableProperty] private bool confirmAutomationCreation = false;
        /// <summary>
        /// Kept within 1 to MaxToastNotificationLimit by the change hook, and clamped again on load
        /// and on save.
        /// </summary>
        [ObservableProperty] private int maxToastNotificationCount;
        [ObservableProperty] private bool toastNotificationDoNotDisturb = false;
        [ObservableProperty] public partial bool TelegramIsEnabled { get; set; } = false;
        [ObservableProperty] public partial string TelegramBotToken { get; set; } = "";
        [ObservableProperty] private bool telegramAutoPing;
        /// <summary>
        /// Also set through SetTelegramPingOption.
        /// </summary>
        [ObservableProperty] private PingMetric telegramSelectedAutoPingOption;
        [ObservableProperty] public partial bool TelegramPrivacyMode { get; set; } = true;
        [ObservableProperty] private bool telegramTradeQuickFillAddsToCurrentValue = false;
        /// <summary>
        /// Four quantity presets and three price distance presets, matching the indexes the
        /// Telegram loader reads and the arrays the Telegram saver builds.
        /// </summary>
        [ObservableProperty] private decimal telegramQuantityPreset1;
        [ObservableProperty] private decimal telegramQuantityPreset2;
        [ObservableProperty] private decimal telegramQuantityPreset3;
        [ObservableProperty] private decimal telegramQuantityPreset4;
        [ObservableProperty] private decimal telegramPriceDistancePreset1;
        [ObservableProperty] private decimal telegramPriceDistancePreset2;
        [ObservableProperty] private decimal telegramPriceDistancePreset3;
        [ObservableProperty] private bool hotKeysEnabled;

        #endregion

        #region CTor
        /// <summary>
        /// Subscription of the ten-second IP refresh; disposed in Dispose.
        /// </summary>
        private readonly IDisposable _ipUpdateDisposable;
        /// <summary>
        /// Null until DoInitialSetup reaches its subscription, which comes after the currency
        /// lookup. It also stays null if an earlier step in DoInitialSetup throws, so Dispose calls
        /// it with the null-conditional operator.
        /// </summary>
        private IDisposable? _autoSaveDisposable;

        /// <summary>
        /// Private: callers get an instance only through ShowUserSettingsDialog, which also shows,
        /// applies and disposes it.
        /// </summary>
        private SettingsViewModel(SettingsViewPage startupPage)
        {
            SelectedPage = startupPage;
            // The returned task is not awaited. The stored settings are loaded before the first
            // await inside DoInitialSetup, the currency lookup; the constructor returns there, and
            // the currency list and the auto-save subscription follow afterwards.
            DoInitialSetup();

            // Rx Interval first fires after ten seconds, so the IP fields show "-" until then.
            // Select starts an UpdateIPAddressInfo task on each tick without awaiting it, so a
            // slow lookup can overlap the next one; each task catches its own errors.
            _ipUpdateDisposable = Observable
               .Interval(TimeSpan.FromSeconds(10))
               .Select(_ => UpdateIPAddressInfo())
               .Subscribe();
        }

        /// <summary>
        /// These are the values before any edit. RestoreStartupSettings writes them back on Cancel.
        /// DoInitialSetup assigns them before its first await, so before the dialog shows.
        /// </summary>
        EngineSettingsDTO _engineSettingsOnStartupDTO = new EngineSettingsDTO();
        UISettingsDTO _uiSettingsOnStartupDTO = new UISettingsDTO();
        TelegramSettingsDTO _telegramSettingsOnStartupDTO = new TelegramSettingsDTO();
        TradingDefaultsSettingsDTO _tradingDefaultsOnStartupDTO = new TradingDefaultsSettingsDTO();

        /// <summary>
        /// Fills the Cancel snapshot and all properties from the services, then loads the currency
        /// list, then starts auto-save. The outer try covers every step, so a failure in the
        /// loading part is logged and the later steps, the auto-save subscription included, do not
        /// run.
        /// </summary>
        private async Task DoInitialSetup()
        {
            try
            {
                // Falls back to "-" when nobody is signed in or the email is null.
                ActiveUser = DesktopServices.Credentials.SignedInUser?.Email ?? "-";

                // Each snapshot is the clone its service returns; the same objects feed the
                // properties below and later RestoreStartupSettings.
                _engineSettingsOnStartupDTO = DesktopServices.EngineSettingsService.GetEngineSettingsClone();
                _uiSettingsOnStartupDTO = DesktopServices.UISettingsService.GetUISettingsClone();
                _telegramSettingsOnStartupDTO = DesktopServices.TelegramSettingsService.GetTelegramSettingsClone();
                _tradingDefaultsOnStartupDTO = DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone();

                // The engine load runs first because it sets SelectedUserCurrency, which the UI
                // load hands to each orderbook quantity row.
                UpdateEngineObservablesFromDTO(_engineSettingsOnStartupDTO);
                UpdateTelegramObservablesFromDTO(_telegramSettingsOnStartupDTO);
                UpdateTradingDefaultsObservablesFromDTO(_tradingDefaultsOnStartupDTO);
                UpdateUIObservablesFromDTO(_uiSettingsOnStartupDTO);

                // If no instance is returned, or the lookup fails, Currencies stays empty and the
                // rest of the setup still runs.
                try
                {
                    // The instance's currencies are projected to their CurrencySW value and sorted
                    // ascending before replacing Currencies.
                    IBob? bob = await DesktopServices.Subway.GetBob(MITEVEX.WebService.Models.ExchangeName.ST, MITEVEX.WebService.Models.ExchangeSite.Bare, true);
                    if (bob is not null)
                        Currencies = bob.GetSWCurrencies().Select(x => x.CurrencySW).OrderBy(x => x).ToList();
                }
                catch (Exception ex)
                {
                    // Only logged, so the auto-save subscription below is still created.
                    await GlobalServices.Logger.Error(ex);
                }

                // Only these seven properties save automatically. Every other edit reaches the
                // services only through ApplyChanges, which runs on OK, after Telegram
                // authorization, or when one of these seven changes. Skip(1) drops the value
                // WhenAnyValue emits on subscribe. The busy flag is read at the moment the
                // property changed, so the UI and engine loads (Cancel, reset, ApplyChanges) do
                // not trigger a save. Throttle merges changes made within 150 ms into a single
                // save. The subscription is made after the initial loads above, and disposed in
                // Dispose, so no save follows once the dialog has closed.
                _autoSaveDisposable = this.WhenAnyValue(
                      x => x.TelegramIsEnabled
                    , x => x.TelegramBotToken
                    , x => x.DarkTheme
                    , x => x.PrivacyMode
                    , x => x.SelectedUserCurrency
                    , x => x.IsSimpleQuickTradingView
                    , x => x.TelegramPrivacyMode
                ).Skip(1)
                .Where(_ => !IsBusyUpdatingObservables)
                .Throttle(TimeSpan.FromMilliseconds(150))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async _ => await ApplyChanges());
            }
            catch (Exception ex)
            {
                // Covers the snapshot and property loads and the subscription; the currency lookup
                // has its own catch above.
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Asks ISystemService for the current address and shows it with the location formatted as
        /// "City, Country". On failure the previous values stay shown and the error is logged.
        /// </summary>
        private async Task UpdateIPAddressInfo()
        {
            try
            {
                // GetRequiredService throws if the service is not registered; that also lands in
                // the catch.
                var ipInfo = await Ioc.Default.GetRequiredService<MITEVEX.Models.Interfaces.ISystemService>().GetCurrentIP();
                Ip = ipInfo.Ip;
                IPLocation = ipInfo.City + ", " + ipInfo.Country;
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Copies the engine DTO into properties under the busy flag. A failure part way is logged
        /// and leaves the remaining properties at their earlier values.
        /// </summary>
        private void UpdateEngineObservablesFromDTO(EngineSettingsDTO engineSettingsDTO)
        {
            IsBusyUpdatingObservables = true;
            try
            {
                SelectedUserCurrency = engineSettingsDTO.UserBaseCurrency;
                HideDust = engineSettingsDTO.HideDust;
                DustLimit = engineSettingsDTO.DustLimit;
                ShowKeyExpiryNotification = engineSettingsDTO.ShowKeyExpiryNotification;
                KeyExpiryNotificationWithinDays = engineSettingsDTO.KeyExpiryNotificationWithinDays;

                // Telegram secrets
                TelegramIsEnabled = engineSettingsDTO.TelegramEnabled;
                // The list is rebuilt, not merged, so after each load it holds exactly the stored
                // users, all checked.
                TelegramAuthorizedUsers.Clear();
                foreach (var item in engineSettingsDTO.TelegramSecrets.AuthorizedUsers)
                {
                    TelegramAuthorizedUsers.Add(new SelectableTelegramUser(true, item));
                }
                TelegramBotToken = engineSettingsDTO.TelegramSecrets.BotToken;
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
            finally
            {
                IsBusyUpdatingObservables = false;
            }
        }

        /// <summary>
        /// Copies the Telegram DTO into properties. It reads four quantity presets and three price
        /// distance presets by index, so the normalized lists must hold at least that many entries,
        /// or an index exception reaches the caller.
        /// </summary>
        private void UpdateTelegramObservablesFromDTO(TelegramSettingsDTO telegramSettingsDTO)
        {
            // Normalization runs before indexing, and its result replaces the parameter.
            telegramSettingsDTO = TelegramSettingsDTO.NormalizeTradePresets(telegramSettingsDTO);

            TelegramAutoPing = telegramSettingsDTO.Ping_AutoPing;
            TelegramSelectedAutoPingOption = telegramSettingsDTO.Ping_MetricToShow;
            TelegramPrivacyMode = telegramSettingsDTO.PrivacyMode;
            TelegramTradeQuickFillAddsToCurrentValue = telegramSettingsDTO.TradeQuickFillAddsToCurrentValue;
            TelegramQuantityPreset1 = telegramSettingsDTO.TradeQuantityPresets[0];
            TelegramQuantityPreset2 = telegramSettingsDTO.TradeQuantityPresets[1];
            TelegramQuantityPreset3 = telegramSettingsDTO.TradeQuantityPresets[2];
            TelegramQuantityPreset4 = telegramSettingsDTO.TradeQuantityPresets[3];
            TelegramPriceDistancePreset1 = telegramSettingsDTO.LimitPriceDistancePresets[0];
            TelegramPriceDistancePreset2 = telegramSettingsDTO.LimitPriceDistancePresets[1];
            TelegramPriceDistancePreset3 = telegramSettingsDTO.LimitPriceDistancePresets[2];
        }

        /// <summary>
        /// Copies the sixteen clip size and orderbook level values and rebuilds the close-position
        /// template list from the DTO's dictionary.
        /// </summary>
        private void UpdateTradingDefaultsObservablesFromDTO(TradingDefaultsSettingsDTO settings)
        {
            AdaptiveChasePassiveOrderbookLevel = settings.AdaptiveChasePassiveOrderbookLevel;
            AdaptiveChasePassiveMinClipSize = settings.AdaptiveChasePassiveMinClipSize;
            AdaptiveChasePassiveMaxClipSize = settings.AdaptiveChasePassiveMaxClipSize;
            AdaptiveChaseNeutralOrderbookLevel = settings.AdaptiveChaseNeutralOrderbookLevel;
            AdaptiveChaseNeutralMinClipSize = settings.AdaptiveChaseNeutralMinClipSize;
            AdaptiveChaseNeutralMaxClipSize = settings.AdaptiveChaseNeutralMaxClipSize;
            AdaptiveChaseAggressiveOrderbookLevel = settings.AdaptiveChaseAggressiveOrderbookLevel;
            AdaptiveChaseAggressiveMinClipSize = settings.AdaptiveChaseAggressiveMinClipSize;
            AdaptiveChaseAggressiveMaxClipSize = settings.AdaptiveChaseAggressiveMaxClipSize;
            AdaptiveChaseCustomOrderbookLevel = settings.AdaptiveChaseCustomOrderbookLevel;
            AdaptiveChaseCustomMinClipSize = settings.AdaptiveChaseCustomMinClipSize;
            AdaptiveChaseCustomMaxClipSize = settings.AdaptiveChaseCustomMaxClipSize;
            LimitChaseMinClipSize = settings.LimitChaseMinClipSize;
            LimitChaseMaxClipSize = settings.LimitChaseMaxClipSize;
            WickCatcherMinClipSize = settings.WickCatcherMinClipSize;
            WickCatcherMaxClipSize = settings.WickCatcherMaxClipSize;

            // Rebuilt in the order Values yields its entries. Only TWAP and adaptive chase
            // configurations become rows; a value of any other type is skipped.
            ClosePositionsAlgoParams.Clear();
            foreach (var item in settings.ClosePositionsAlgoParams.Values)
            {
                // Each row wraps an inner view model of the matching type, which the save path and
                // EditClosePositionAlgo test for again with pattern matches.
                if (item is ClosePositionWithTWAPConfiguration closePositionWithTWAPConfiguration)
                {
                    ClosePositionsAlgoParams.Add(new ClosePositionWithAlgoTemplateViewModel()
                    {
                        SelectedExecutionAlgoName = item.ExecutionAlgoName,
                        AlgoTemplateName = item.DisplayName,
                        ClosePositionWithAlgo = new ClosePositionWithSmartTWAPViewModel()
                        {
                            Deviation = closePositionWithTWAPConfiguration.Deviation,
                            Timespan = closePositionWithTWAPConfiguration.TotalTimeSpanInSeconds
                        }
                    });
                }
                else if (item is ClosePositionWithAdaptiveChaseConfiguration closePositionWithAdaptiveChaseConfiguration)
                {
                    ClosePositionsAlgoParams.Add(new ClosePositionWithAlgoTemplateViewModel()
                    {
                        SelectedExecutionAlgoName = item.ExecutionAlgoName,
                        AlgoTemplateName = item.DisplayName,
                        ClosePositionWithAlgo = new ClosePositionWithAdaptiveChaseViewModel()
                        {
                            SelectedChaseAggressionLevel = closePositionWithAdaptiveChaseConfiguration.ChaseAggressionLevel,
                            SelectedMinSizeAggressionLevel = closePositionWithAdaptiveChaseConfiguration.MinSizeAggressionLevel,
                            SelectedMaxSizeAggressionLevel = closePositionWithAdaptiveChaseConfiguration.MaxSizeAggressionLevel,
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Copies the UI DTO into properties under the busy flag. The defaults check below throws
        /// before most fields are set, so if it fails only the theme and privacy flags change and
        /// the rest keep their earlier values.
        /// </summary>
        private void UpdateUIObservablesFromDTO(UISettingsDTO uiSettingsDTO)
        {
            IsBusyUpdatingObservables = true;
            try
            {
                DarkTheme = uiSettingsDTO.DarkTheme;
                PrivacyMode = uiSettingsDTO.PrivacyMode;
                AcknowledgedOrdersOnCompletion = uiSettingsDTO.AcknowledgedOrdersOnCompletion;

                // The defaults must hold exactly five quick-trade quantities, one per slot,
                // because the slot fallbacks below index them from [0] to [4].
                var quickFillQuantities = DesktopServices.UISettingsService.GetUISettingsDefaults().QuickTradeQuantities;
                var QUICK_TRADE_BUTTONS_COUNT = 5;
                if (quickFillQuantities.Count != QUICK_TRADE_BUTTONS_COUNT) throw new Exception($"The number of quick fill quantities is expected to be {QUICK_TRADE_BUTTONS_COUNT} - Devs investigate");

                SelectedQuantityInputView = uiSettingsDTO.QuantityInputView;
                QuickFillAddsToCurrentValue = uiSettingsDTO.QuickFillAddsToCurrentValue;

                // Sort works on the DTO's own list, so the object passed in, the startup snapshot
                // included, is left sorted.
                uiSettingsDTO.QuickTradeQuantities.Sort();
                // Example: a stored [50, 10, 25] sorts to [10, 25, 50]; slots 1 to 3 take those
                // values and slots 4 and 5 take defaults [3] and [4]. An empty stored list shows
                // all five defaults.
                QuickFillIncrement1 = uiSettingsDTO.QuickTradeQuantities.Count > 0 ? uiSettingsDTO.QuickTradeQuantities[0] : quickFillQuantities[0];
                QuickFillIncrement2 = uiSettingsDTO.QuickTradeQuantities.Count > 1 ? uiSettingsDTO.QuickTradeQuantities[1] : quickFillQuantities[1];
                QuickFillIncrement3 = uiSettingsDTO.QuickTradeQuantities.Count > 2 ? uiSettingsDTO.QuickTradeQuantities[2] : quickFillQuantities[2];
                QuickFillIncrement4 = uiSettingsDTO.QuickTradeQuantities.Count > 3 ? uiSettingsDTO.QuickTradeQuantities[3] : quickFillQuantities[3];
                QuickFillIncrement5 = uiSettingsDTO.QuickTradeQuantities.Count > 4 ? uiSettingsDTO.QuickTradeQuantities[4] : quickFillQuantities[4];

                // Missing entries load as zero instead of a default; the saver skips zeros, so a
                // stored list of two loads as two filled slots and three empty ones.
                PriceWidgetIncrement1 = uiSettingsDTO.PricingWidgetIncrement.Count > 0 ? uiSettingsDTO.PricingWidgetIncrement[0] : 0;
                PriceWidgetIncrement2 = uiSettingsDTO.PricingWidgetIncrement.Count > 1 ? uiSettingsDTO.PricingWidgetIncrement[1] : 0;
                PriceWidgetIncrement3 = uiSettingsDTO.PricingWidgetIncrement.Count > 2 ? uiSettingsDTO.PricingWidgetIncrement[2] : 0;
                PriceWidgetIncrement4 = uiSettingsDTO.PricingWidgetIncrement.Count > 3 ? uiSettingsDTO.PricingWidgetIncrement[3] : 0;
                PriceWidgetIncrement5 = uiSettingsDTO.PricingWidgetIncrement.Count > 4 ? uiSettingsDTO.PricingWidgetIncrement[4] : 0;

                PriceSelectorShowIncrmementButtons = uiSettingsDTO.PriceSelectorShowIncrmementButtons;
                PricingWidgetShowSelectAndExecute = uiSettingsDTO.PricingWidgetShowSelectAndExecute;
                // Example: a stored 0.005 displays as 0.5.
                MaxSlippageForMarketOrders = uiSettingsDTO.MaxSlippageForMarketOrders * 100;

                IsSimpleQuickTradingView = uiSettingsDTO.IsSimpleQuickTradingView;

                // An empty or null list falls back to the default quantities.
                var quantityOrderbookQuantities = uiSettingsDTO.QuantityOrderbookQuantities;
                if (quantityOrderbookQuantities == null || quantityOrderbookQuantities.Count == 0)
                {
                    quantityOrderbookQuantities = [.. DesktopServices.UISettingsService.GetUISettingsDefaults().QuantityOrderbookQuantities];
                }
                QuantityOrdebookQuantities.Clear();
                // Rows are sorted ascending; each gets the current currency for display and the
                // remove command so it can delete itself.
                QuantityOrdebookQuantities.AddRange(quantityOrderbookQuantities.Order().Select(x => new QuantityOrderbookQuantityViewModelItem(x, SelectedUserCurrency, RemoveQuickFillQuantityCommand)));

                ConfirmOrderPlacement = uiSettingsDTO.ConfirmOrderPlacement;
                ConfirmAlgoCreation = uiSettingsDTO.ConfirmAlgoCreation;
                ConfirmCloseAtMarket = uiSettingsDTO.ConfirmCloseAtMarket;
                ConfirmQuickTrade = uiSettingsDTO.ConfirmQuickTrade;
                ConfirmOrderCancellation = uiSettingsDTO.ConfirmOrderCancellation;
                ConfirmOrderAmendment = uiSettingsDTO.ConfirmOrderAmendment;
                ConfirmAutomationCreation = uiSettingsDTO.ConfirmAutomationCreation;

                // Example with the limit of 8: a stored 0 loads as 1 and a stored 20 loads as 8.
                MaxToastNotificationCount = Math.Clamp(uiSettingsDTO.MaxToastNotificationCount, 1, MaxToastNotificationLimit);
                ToastNotificationDoNotDisturb = uiSettingsDTO.ToastNotificationDoNotDisturb;

                HotKeysEnabled = uiSettingsDTO.HotKeysEnabled;
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
            finally
            {
                IsBusyUpdatingObservables = false;
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Asks for confirmation, then loads defaults into every property and persists them at
        /// once. The startup snapshot is not changed, so a Cancel afterwards still writes the
        /// settings from before the dialog back.
        /// </summary>
        [RelayCommand]
        private async Task ResetToDefault()
        {
            try
            {
                string msg = "You are about to restore the application's Settings file to its default state."
                + Environment.NewLine + Environment.NewLine
                + "When logging in again, you will need to re-enter your email address, reopen your key files, and reconfigure your settings."
                + Environment.NewLine + Environment.NewLine
                + "Are you sure you want to continue?";
                // Only DialogResult.One goes on; any other result leaves everything as it was.
                var result = await DesktopServices.WindowDialogService.ShowDialog(title: "Restore Default Configuration", msg, "Yes", "No");
                if (result == MITEVEX.Core.ViewModels.ViewModels.Dialogs.DialogResult.One)
                {
                    // Engine and Telegram defaults are newly constructed DTOs, while UI and
                    // trading defaults come from their services. Observables are refreshed before
                    // the defaults are persisted, the engine ones first: they set the currency the
                    // UI step builds the orderbook quantity rows with.
                    EngineSettingsDTO defaultEngineSettings = new EngineSettingsDTO();
                    TelegramSettingsDTO defaultTelegramSettings = new TelegramSettingsDTO();
                    UISettingsDTO defaultUISettings = DesktopServices.UISettingsService.GetUISettingsDefaults();
                    TradingDefaultsSettingsDTO defaultTradingDefaults = DesktopServices.TradingDefaultsSettingsService.GetTradingDefaults();
                    UpdateEngineObservablesFromDTO(defaultEngineSettings);
                    UpdateUIObservablesFromDTO(defaultUISettings);
                    UpdateTelegramObservablesFromDTO(defaultTelegramSettings);
                    UpdateTradingDefaultsObservablesFromDTO(defaultTradingDefaults);
                    // Toast placement is reset along with the other defaults.
                    ResetToastPlacementCore();
                    // The engine and Telegram updates are called without await; the UI and trading
                    // defaults updates are awaited in turn.
                    DesktopServices.EngineSettingsService.UpdateTo(defaultEngineSettings);
                    DesktopServices.TelegramSettingsService.UpdateTo(defaultTelegramSettings);
                    await DesktopServices.UISettingsService.UpdateTo(defaultUISettings);
                    await DesktopServices.TradingDefaultsSettingsService.UpdateTo(defaultTradingDefaults);
                }
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Command form of ResetToastPlacementCore; an exception from the service lookup is logged
        /// and its task returned as the command's task.
        /// </summary>
        [RelayCommand]
        private Task ResetToastPlacement()
        {
            try
            {
                ResetToastPlacementCore();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Sets the shared ToastOptions placement to bottom right and has the toast service reset
        /// its placement. GetRequiredService throws if either is not registered.
        /// </summary>
        private static void ResetToastPlacementCore()
        {
            var options = Ioc.Default.GetRequiredService<ToastOptions>();
            options.Placement = ToastPlacement.BottomRight;
            Ioc.Default.GetRequiredService<IToastService>().ResetPlacement();
        }


        /// <summary>
        /// Builds a UI DTO from the properties on top of a clone of the current UI settings, so any
        /// field this method does not set keeps its stored value.
        /// </summary>
        private UISettingsDTO GetNewUISettingsDTOFromObservables()
        {
            var x = DesktopServices.UISettingsService.GetUISettingsClone();
            x.DarkTheme = DarkTheme;
            x.PrivacyMode = PrivacyMode;
            x.AcknowledgedOrdersOnCompletion = AcknowledgedOrdersOnCompletion;
            x.QuantityInputView = SelectedQuantityInputView;
            x.QuickFillAddsToCurrentValue = QuickFillAddsToCurrentValue;
            // Slots are written in slot order and zero slots are dropped. Example: slots [10, 0,
            // 25, 0, 0] save as [10, 25], and the loader sorts them back into slots 1 and 2.
            x.QuickTradeQuantities.Clear();
            if (QuickFillIncrement1 != 0m)
                x.QuickTradeQuantities.Add(QuickFillIncrement1);
            if (QuickFillIncrement2 != 0m)
                x.QuickTradeQuantities.Add(QuickFillIncrement2);
            if (QuickFillIncrement3 != 0m)
                x.QuickTradeQuantities.Add(QuickFillIncrement3);
            if (QuickFillIncrement4 != 0m)
                x.QuickTradeQuantities.Add(QuickFillIncrement4);
            if (QuickFillIncrement5 != 0m)
                x.QuickTradeQuantities.Add(QuickFillIncrement5);

            // Same rule for the price widget, but the loader does not sort these. Example: [0, 5,
            // 0, 0, 1] saves as [5, 1] and reloads with slot 1 at 5, slot 2 at 1 and the rest at
            // zero.
            x.PricingWidgetIncrement.Clear();
            if (PriceWidgetIncrement1 != 0m)
                x.PricingWidgetIncrement.Add(PriceWidgetIncrement1);
            if (PriceWidgetIncrement2 != 0m)
                x.PricingWidgetIncrement.Add(PriceWidgetIncrement2);
            if (PriceWidgetIncrement3 != 0m)
                x.PricingWidgetIncrement.Add(PriceWidgetIncrement3);
            if (PriceWidgetIncrement4 != 0m)
                x.PricingWidgetIncrement.Add(PriceWidgetIncrement4);
            if (PriceWidgetIncrement5 != 0m)
                x.PricingWidgetIncrement.Add(PriceWidgetIncrement5);

            x.PriceSelectorShowIncrmementButtons = PriceSelectorShowIncrmementButtons;
            x.PricingWidgetShowSelectAndExecute = PricingWidgetShowSelectAndExecute;
            // Converts the percentage back to a fraction: 0.5 saves as 0.005.
            x.MaxSlippageForMarketOrders = MaxSlippageForMarketOrders / 100;
            x.IsSimpleQuickTradingView = IsSimpleQuickTradingView;

            // Rows without a quantity, such as one just added and not yet filled in, are left out;
            // the rest are saved in ascending order.
            x.QuantityOrderbookQuantities = QuantityOrdebookQuantities.Where(x => x.Quantity.HasValue).Select(x => x.Quantity!.Value).Order().ToList();

            x.ConfirmOrderPlacement = ConfirmOrderPlacement;
            x.ConfirmAlgoCreation = ConfirmAlgoCreation;
            x.ConfirmCloseAtMarket = ConfirmCloseAtMarket;
            x.ConfirmQuickTrade = ConfirmQuickTrade;
            x.ConfirmOrderCancellation = ConfirmOrderCancellation;
            x.ConfirmOrderAmendment = ConfirmOrderAmendment;
            x.ConfirmAutomationCreation = ConfirmAutomationCreation;

            // Clamped here as well, in addition to the change hook on the property.
            x.MaxToastNotificationCount = Math.Clamp(MaxToastNotificationCount, 1, MaxToastNotificationLimit);
            x.ToastNotificationDoNotDisturb = ToastNotificationDoNotDisturb;

            x.HotKeysEnabled = HotKeysEnabled;

            return x;
        }

        /// <summary>
        /// Builds an engine DTO on a clone of the current engine settings, so fields not set here
        /// keep their stored values.
        /// </summary>
        private EngineSettingsDTO GetNewEngineSettingsDTOFromObservables()
        {
            var x = DesktopServices.EngineSettingsService.GetEngineSettingsClone();
            x.UserBaseCurrency = SelectedUserCurrency;
            x.HideDust = HideDust;
            x.DustLimit = DustLimit;
            x.ShowKeyExpiryNotification = ShowKeyExpiryNotification;
            x.KeyExpiryNotificationWithinDays = KeyExpiryNotificationWithinDays;
            x.TelegramEnabled = TelegramIsEnabled;
            // Only checked users are kept. Example: three listed users with one unchecked save as
            // two, and the reload in ApplyChanges then lists only those two.
            x.TelegramSecrets.AuthorizedUsers = TelegramAuthorizedUsers.Where(x => x.IsChecked).Select(x => x.TelegramUser).ToList();
            x.TelegramSecrets.BotToken = TelegramBotToken;
            return x;
        }

        /// <summary>
        /// Builds a Telegram DTO on a clone of the current settings and returns it normalized, the
        /// same step the loader applies.
        /// </summary>
        private TelegramSettingsDTO GetNewTelegramSettingsDTOFromObservables()
        {
            var x = DesktopServices.TelegramSettingsService.GetTelegramSettingsClone();
            x.Ping_AutoPing = TelegramAutoPing;
            x.Ping_MetricToShow = TelegramSelectedAutoPingOption;
            x.PrivacyMode = TelegramPrivacyMode;
            x.TradeQuickFillAddsToCurrentValue = TelegramTradeQuickFillAddsToCurrentValue;
            x.TradeQuantityPresets = [TelegramQuantityPreset1, TelegramQuantityPreset2, TelegramQuantityPreset3, TelegramQuantityPreset4];
            x.LimitPriceDistancePresets = [TelegramPriceDistancePreset1, TelegramPriceDistancePreset2, TelegramPriceDistancePreset3];
            return TelegramSettingsDTO.NormalizeTradePresets(x);
        }

        /// <summary>
        /// Builds the trading defaults by copying the clone with the sixteen edited values and
        /// replacing its close-position templates.
        /// </summary>
        private TradingDefaultsSettingsDTO GetNewTradingDefaultsSettingsDTOFromObservables()
        {
            var value = DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone();
            // A with expression on a record creates a new instance carrying these values; its
            // other members come from the clone.
            value = value with
            {
                AdaptiveChasePassiveOrderbookLevel = AdaptiveChasePassiveOrderbookLevel,
                AdaptiveChasePassiveMinClipSize = AdaptiveChasePassiveMinClipSize,
                AdaptiveChasePassiveMaxClipSize = AdaptiveChasePassiveMaxClipSize,
                AdaptiveChaseNeutralOrderbookLevel = AdaptiveChaseNeutralOrderbookLevel,
                AdaptiveChaseNeutralMinClipSize = AdaptiveChaseNeutralMinClipSize,
                AdaptiveChaseNeutralMaxClipSize = AdaptiveChaseNeutralMaxClipSize,
                AdaptiveChaseAggressiveOrderbookLevel = AdaptiveChaseAggressiveOrderbookLevel,
                AdaptiveChaseAggressiveMinClipSize = AdaptiveChaseAggressiveMinClipSize,
                AdaptiveChaseAggressiveMaxClipSize = AdaptiveChaseAggressiveMaxClipSize,
                AdaptiveChaseCustomOrderbookLevel = AdaptiveChaseCustomOrderbookLevel,
                AdaptiveChaseCustomMinClipSize = AdaptiveChaseCustomMinClipSize,
                AdaptiveChaseCustomMaxClipSize = AdaptiveChaseCustomMaxClipSize,
                LimitChaseMinClipSize = LimitChaseMinClipSize,
                LimitChaseMaxClipSize = LimitChaseMaxClipSize,
                WickCatcherMinClipSize = WickCatcherMinClipSize,
                WickCatcherMaxClipSize = WickCatcherMaxClipSize,
            };

            // The dictionary is emptied and refilled from the rows in list order. Each template is
            // stored under a new Guid, so the keys change on every save.
            value.ClosePositionsAlgoParams.Clear();
            foreach (var item in ClosePositionsAlgoParams)
            {
                // A null row, a row whose algo name is neither TWAP nor adaptive chase, or a row
                // whose inner model does not match its algo name is skipped without an error.
                if (item is not null && item.SelectedExecutionAlgoName == ExecutionAlgoName.TWAP)
                {
                    if (item.ClosePositionWithAlgo is ClosePositionWithSmartTWAPViewModel twapModel)
                    {
                        ClosePositionWithTWAPConfiguration configuration =
                            new ClosePositionWithTWAPConfiguration(ExecutionAlgoName.TWAP, item.AlgoTemplateName, Guid.NewGuid(), twapModel.Deviation, twapModel.Timespan);

                        value.ClosePositionsAlgoParams[configuration.Guid] = configuration;
                    }
                    // Keeps a TWAP row from reaching the adaptive chase test.
                    continue;
                }

                if (item is not null && item.SelectedExecutionAlgoName == ExecutionAlgoName.AdaptiveChase)
                {
                    if (item.ClosePositionWithAlgo is ClosePositionWithAdaptiveChaseViewModel adaptiveChaseModel)
                    {
                        ClosePositionWithAdaptiveChaseConfiguration configuration =
                            new ClosePositionWithAdaptiveChaseConfiguration(ExecutionAlgoName.AdaptiveChase, item.AlgoTemplateName,
                            Guid.NewGuid(), adaptiveChaseModel.SelectedChaseAggressionLevel,
                            adaptiveChaseModel.SelectedMinSizeAggressionLevel, adaptiveChaseModel.SelectedMaxSizeAggressionLevel);

                        value.ClosePositionsAlgoParams[configuration.Guid] = configuration;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Saves every property to the four services. Runs on OK, from the auto-save subscription
        /// and after Telegram authorization.
        /// </summary>
        private async Task ApplyChanges()
        {
            try
            {
                // All four DTOs are built before any reload, because each reload writes properties
                // that a later builder would read. The reloads then show the saved form: sorted
                // rows, dropped zero slots, the clamped count, unchecked users removed.
                UISettingsDTO newUISettings = GetNewUISettingsDTOFromObservables();
                EngineSettingsDTO newEngineSettings = GetNewEngineSettingsDTOFromObservables();
                TelegramSettingsDTO newTelegramSettings = GetNewTelegramSettingsDTOFromObservables();
                TradingDefaultsSettingsDTO newTradingDefaults = GetNewTradingDefaultsSettingsDTOFromObservables();

                // Temp model updates until the actual update call has finished
                UpdateUIObservablesFromDTO(newUISettings);
                UpdateEngineObservablesFromDTO(newEngineSettings);
                UpdateTelegramObservablesFromDTO(newTelegramSettings);
                UpdateTradingDefaultsObservablesFromDTO(newTradingDefaults);

                // The UI and trading defaults updates are awaited; the engine and Telegram updates
                // are called directly. A failure part way is logged, and services already updated
                // keep the new values.
                await DesktopServices.UISettingsService.UpdateTo(newUISettings);
                DesktopServices.EngineSettingsService.UpdateTo(newEngineSettings);
                DesktopServices.TelegramSettingsService.UpdateTo(newTelegramSettings);
                await DesktopServices.TradingDefaultsSettingsService.UpdateTo(newTradingDefaults);
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Writes the snapshot taken in DoInitialSetup back to the properties and the services. It
        /// has no catch, so a failure propagates to DoNoWork.
        /// </summary>
        private async Task RestoreStartupSettings()
        {
            // Temp model updates until the actual update call has finished
            UpdateUIObservablesFromDTO(_uiSettingsOnStartupDTO);
            UpdateEngineObservablesFromDTO(_engineSettingsOnStartupDTO);
            UpdateTelegramObservablesFromDTO(_telegramSettingsOnStartupDTO);
            UpdateTradingDefaultsObservablesFromDTO(_tradingDefaultsOnStartupDTO);

            // Here the engine and Telegram settings are written first and the UI settings last.
            DesktopServices.EngineSettingsService.UpdateTo(_engineSettingsOnStartupDTO);
            DesktopServices.TelegramSettingsService.UpdateTo(_telegramSettingsOnStartupDTO);
            await DesktopServices.TradingDefaultsSettingsService.UpdateTo(_tradingDefaultsOnStartupDTO);
            await DesktopServices.UISettingsService.UpdateTo(_uiSettingsOnStartupDTO);
        }

        /// <summary>
        /// Each orderbook quantity row calls this with itself as the parameter. Remove on null or
        /// on an item not in the collection returns false and changes nothing.
        /// </summary>
        [RelayCommand]
        private Task RemoveQuickFillQuantity(QuantityOrderbookQuantityViewModelItem? item)
        {
            try
            {
                QuantityOrdebookQuantities.Remove(item);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Adds an empty row; until a quantity is entered, the saver leaves it out.
        /// </summary>
        [RelayCommand]
        private Task AddQuickFillQuantity()
        {
            try
            {
                QuantityOrdebookQuantities.Add(new QuantityOrderbookQuantityViewModelItem(null, SelectedUserCurrency, RemoveQuickFillQuantityCommand));
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Runs the authorization dialog when the bot is enabled and has a token; otherwise shows a
        /// message saying which of the two is missing.
        /// </summary>
        [RelayCommand]
        private async Task AuthorizeTelegramBot()
        {
            try
            {
                if (TelegramIsEnabled && !string.IsNullOrEmpty(TelegramBotToken))
                {
                    ISWTelegramBot? telegramBot = Ioc.Default.GetRequiredService<ISWTelegramBot>();
                    if (telegramBot == null)
                    {
                        var errorMsg = "Unable to create the Telegram Bot service.";
                        await DesktopServices.WindowDialogService.ShowDialog(null, errorMsg, "Close");
                        return;
                    }

                    // The authorization view model gets the bot; the new users are read from it
                    // once its dialog closes.
                    var dialog = new AuthorizeTelegramViewModel(telegramBot);

                    // The dialog result is not checked, so new users are processed whichever way
                    // the dialog was closed.
                    await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig()
                    {
                        Content = dialog,
                        YesText = "Close",
                        InitialSize = new DialogSize(370, 485)
                    });

                    var newUsers = dialog.GetNewUsers();
                    foreach (HelloMessageBufferArgs item in newUsers)
                    {
                        // For each new user, the first message in that chat is deleted and a
                        // confirmation is sent before the user is added as checked.
                        await telegramBot.DeleteMessageAsync(item.ChatId, item.InitialMessageId, false);
                        await telegramBot.SendMessageAsync(item.ChatId, "Successfully authorized. Apply your new settings in Ixnoren and then click /home to start", true);
                        TelegramAuthorizedUsers.Add(new SelectableTelegramUser(true, item.User));
                    }

                    // Saves at once, together with every other pending edit in the dialog. A later
                    // Cancel still writes back the snapshot from when the dialog opened, which
                    // does not contain these users.
                    await ApplyChanges();

                    dialog.Dispose();
                    return;
                }

                // Enabled but with an empty token.
                if (TelegramIsEnabled)
                {
                    var warnMsg = "You need to add your bot token before you can authorize users to use your bot.";
                    await DesktopServices.WindowDialogService.ShowDialog(null, warnMsg, "Close");
                    return;
                }

                // Reached only when the bot is not enabled.
                var enableMsg = "You need to have the bot enabled in order to authorize telegram accounts.";
                await DesktopServices.WindowDialogService.ShowDialog(null, enableMsg, "Close");
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Opens a dialog on a new template; Create (DialogResult.One) appends it to the list. The
        /// template is disposed after the dialog whichever button was used.
        /// </summary>
        [RelayCommand]
        private async Task AddClosePositionAlgo()
        {
            try
            {
                var closePositionAlgoTemplate = new ClosePositionWithAlgoTemplateViewModel();
                if (await DesktopServices.WindowDialogService.ShowDialog("Close Positions Algo", closePositionAlgoTemplate, "Create", "Close", new DialogSize(400, 400)) == DialogResult.One)
                {
                    ClosePositionsAlgoParams.Add(closePositionAlgoTemplate);
                }
                closePositionAlgoTemplate.Dispose();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Edits the selected template through a copy, so closing the dialog without Apply leaves
        /// the row unchanged.
        /// </summary>
        [RelayCommand]
        private async Task EditClosePositionAlgo()
        {
            try
            {
                if (SelectedClosePositionsAlgo is null)
                    return;

                // The copy takes the name and algo name first; its inner model must then already
                // be of the type that algo name matches, otherwise NotSupportedException is thrown
                // and logged and no dialog opens.
                var closePositionAlgoTemplate = new ClosePositionWithAlgoTemplateViewModel();
                closePositionAlgoTemplate.AlgoTemplateName = SelectedClosePositionsAlgo.AlgoTemplateName;
                closePositionAlgoTemplate.SelectedExecutionAlgoName = SelectedClosePositionsAlgo.SelectedExecutionAlgoName;

                // An algo name other than TWAP or adaptive chase, or a selected row whose inner
                // model does not match its name, also throws here.
                if (SelectedClosePositionsAlgo.SelectedExecutionAlgoName == ExecutionAlgoName.TWAP)
                {
                    if (SelectedClosePositionsAlgo.ClosePositionWithAlgo is ClosePositionWithSmartTWAPViewModel smartTWAPViewModel)
                    {
                        if (closePositionAlgoTemplate.ClosePositionWithAlgo is ClosePositionWithSmartTWAPViewModel newModel)
                        {
                            newModel.Deviation = smartTWAPViewModel.Deviation;
                            newModel.Timespan = smartTWAPViewModel.Timespan;
                        }
                        else
                            throw new NotSupportedException();
                    }
                    else
                        throw new NotSupportedException();
                }
                else if (SelectedClosePositionsAlgo.SelectedExecutionAlgoName == ExecutionAlgoName.AdaptiveChase)
                {
                    if (SelectedClosePositionsAlgo.ClosePositionWithAlgo is ClosePositionWithAdaptiveChaseViewModel adaptiveChaseViewModel)
                    {
                        if (closePositionAlgoTemplate.ClosePositionWithAlgo is ClosePositionWithAdaptiveChaseViewModel newModel)
                        {
                            newModel.SelectedChaseAggressionLevel = adaptiveChaseViewModel.SelectedChaseAggressionLevel;
                            newModel.SelectedMinSizeAggressionLevel = adaptiveChaseViewModel.SelectedMinSizeAggressionLevel;
                            newModel.SelectedMaxSizeAggressionLevel = adaptiveChaseViewModel.SelectedMaxSizeAggressionLevel;
                        }
                        else
                            throw new NotSupportedException();
                    }
                    else
                        throw new NotSupportedException();
                }
                else
                    throw new NotSupportedException();

                // On Apply the name and algo name are written to the selected row first, then the
                // inner values are copied according to the algo name the row now has. A type
                // mismatch at that point throws after the name and algo name have already changed.
                if (await DesktopServices.WindowDialogService.ShowDialog("Close Positions Algo", closePositionAlgoTemplate, "Apply", "Close", new DialogSize(400, 400)) == DialogResult.One)
                {
                    SelectedClosePositionsAlgo.AlgoTemplateName = closePositionAlgoTemplate.AlgoTemplateName;
                    SelectedClosePositionsAlgo.SelectedExecutionAlgoName = closePositionAlgoTemplate.SelectedExecutionAlgoName;
                    if (SelectedClosePositionsAlgo.SelectedExecutionAlgoName == ExecutionAlgoName.TWAP)
                    {
                        if (SelectedClosePositionsAlgo.ClosePositionWithAlgo is ClosePositionWithSmartTWAPViewModel smartTWAPViewModel)
                        {
                            if (closePositionAlgoTemplate.ClosePositionWithAlgo is ClosePositionWithSmartTWAPViewModel newModel)
                            {
                                smartTWAPViewModel.Deviation = newModel.Deviation;
                                smartTWAPViewModel.Timespan = newModel.Timespan;
                            }
                            else
                                throw new NotSupportedException();
                        }
                        else
                            throw new NotSupportedException();
                    }
                    else if (SelectedClosePositionsAlgo.SelectedExecutionAlgoName == ExecutionAlgoName.AdaptiveChase)
                    {
                        if (SelectedClosePositionsAlgo.ClosePositionWithAlgo is ClosePositionWithAdaptiveChaseViewModel adaptiveChaseViewModel)
                        {
                            if (closePositionAlgoTemplate.ClosePositionWithAlgo is ClosePositionWithAdaptiveChaseViewModel newModel)
                            {
                                adaptiveChaseViewModel.SelectedChaseAggressionLevel = newModel.SelectedChaseAggressionLevel;
                                adaptiveChaseViewModel.SelectedMinSizeAggressionLevel = newModel.SelectedMinSizeAggressionLevel;
                                adaptiveChaseViewModel.SelectedMaxSizeAggressionLevel = newModel.SelectedMaxSizeAggressionLevel;
                            }
                            else
                                throw new NotSupportedException();
                        }
                        else
                            throw new NotSupportedException();
                    }
                    else
                        throw new NotSupportedException();
                }

                // The copy is disposed after either button.
                closePositionAlgoTemplate.Dispose();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Removes the selected template; with no selection, Remove(null) finds nothing and the
        /// list stays as it is.
        /// </summary>
        [RelayCommand]
        private Task DeleteClosePositionAlgo()
        {
            try
            {
                ClosePositionsAlgoParams.Remove(SelectedClosePositionsAlgo);
            }
            catch (Exception ex)
            {
                return GlobalServices.Logger.Error_UI(ex);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Example with three rows: the row at index 2 moves to 1; at index 0, newIndex is -1,
        /// fails the bounds check, and nothing moves.
        /// </summary>
        [RelayCommand]
        private Task MoveClosePositionAlgoUp()
        {
            try
            {
                if (SelectedClosePositionsAlgo is null)
                    return Task.CompletedTask;

                if (ClosePositionsAlgoParams.Contains(SelectedClosePositionsAlgo))
                {
                    int index = ClosePositionsAlgoParams.IndexOf(SelectedClosePositionsAlgo);
                    int newIndex = index - 1;
                    if (index != newIndex && newIndex >= 0 && newIndex < ClosePositionsAlgoParams.Count)
                    {
                        ClosePositionsAlgoParams.Move(index, newIndex);
                        // Selection is set again to the row now at newIndex, which is the one just
                        // moved.
                        SelectedClosePositionsAlgo = ClosePositionsAlgoParams[newIndex];
                    }
                }
            }
            catch (Exception ex)
            {
                return GlobalServices.Logger.Error_UI(ex);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Example with three rows: the row at index 0 moves to 1; at index 2, newIndex 3 equals
        /// Count and nothing moves.
        /// </summary>
        [RelayCommand]
        private Task MoveClosePositionAlgoDown()
        {
            try
            {
                if (SelectedClosePositionsAlgo is null)
                    return Task.CompletedTask;

                if (ClosePositionsAlgoParams.Contains(SelectedClosePositionsAlgo))
                {
                    int index = ClosePositionsAlgoParams.IndexOf(SelectedClosePositionsAlgo);
                    int newIndex = index + 1;
                    if (index != newIndex && newIndex >= 0 && newIndex < ClosePositionsAlgoParams.Count)
                    {
                        ClosePositionsAlgoParams.Move(index, newIndex);
                        SelectedClosePositionsAlgo = ClosePositionsAlgoParams[newIndex];
                    }
                }
            }
            catch (Exception ex)
            {
                return GlobalServices.Logger.Error_UI(ex);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Restores only the twelve adaptive chase values from the service defaults. It changes
        /// properties only: the values reach the service on OK, and Cancel restores the startup
        /// ones.
        /// </summary>
        [RelayCommand]
        private Task ResetAdaptiveChase()
        {
            try
            {
                var defaultTradingDefaultsSettings = DesktopServices.TradingDefaultsSettingsService.GetTradingDefaults();
                AdaptiveChasePassiveOrderbookLevel = defaultTradingDefaultsSettings.AdaptiveChasePassiveOrderbookLevel;
                AdaptiveChasePassiveMinClipSize = defaultTradingDefaultsSettings.AdaptiveChasePassiveMinClipSize;
                AdaptiveChasePassiveMaxClipSize = defaultTradingDefaultsSettings.AdaptiveChasePassiveMaxClipSize;
                AdaptiveChaseNeutralOrderbookLevel = defaultTradingDefaultsSettings.AdaptiveChaseNeutralOrderbookLevel;
                AdaptiveChaseNeutralMinClipSize = defaultTradingDefaultsSettings.AdaptiveChaseNeutralMinClipSize;
                AdaptiveChaseNeutralMaxClipSize = defaultTradingDefaultsSettings.AdaptiveChaseNeutralMaxClipSize;
                AdaptiveChaseAggressiveOrderbookLevel = defaultTradingDefaultsSettings.AdaptiveChaseAggressiveOrderbookLevel;
                AdaptiveChaseAggressiveMinClipSize = defaultTradingDefaultsSettings.AdaptiveChaseAggressiveMinClipSize;
                AdaptiveChaseAggressiveMaxClipSize = defaultTradingDefaultsSettings.AdaptiveChaseAggressiveMaxClipSize;
                AdaptiveChaseCustomOrderbookLevel = defaultTradingDefaultsSettings.AdaptiveChaseCustomOrderbookLevel;
                AdaptiveChaseCustomMinClipSize = defaultTradingDefaultsSettings.AdaptiveChaseCustomMinClipSize;
                AdaptiveChaseCustomMaxClipSize = defaultTradingDefaultsSettings.AdaptiveChaseCustomMaxClipSize;
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Works like ResetAdaptiveChase for the four limit chase and wick catcher values.
        /// </summary>
        [RelayCommand]
        private Task ResetLimitChaseAndWickCatcher()
        {
            try
            {
                var defaultTradingDefaultsSettings = DesktopServices.TradingDefaultsSettingsService.GetTradingDefaults();
                LimitChaseMinClipSize = defaultTradingDefaultsSettings.LimitChaseMinClipSize;
                LimitChaseMaxClipSize = defaultTradingDefaultsSettings.LimitChaseMaxClipSize;
                WickCatcherMinClipSize = defaultTradingDefaultsSettings.WickCatcherMinClipSize;
                WickCatcherMaxClipSize = defaultTradingDefaultsSettings.WickCatcherMaxClipSize;
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Command form of the setter, so the view can pass the option as a command parameter.
        /// </summary>
        [RelayCommand]
        private void SetQuantityInputMode(QuantityInputOption option)
        {
            try
            {
                SelectedQuantityInputView = option;
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Command form of the setter, so the view can pass the metric as a command parameter.
        /// </summary>
        [RelayCommand]
        private void SetTelegramPingOption(PingMetric metric)
        {
            try
            {
                TelegramSelectedAutoPingOption = metric;
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Stops the IP refresh timer and the auto-save.
        /// </summary>
        public void Dispose()
        {
            _ipUpdateDisposable.Dispose();
            _autoSaveDisposable?.Dispose();
            // Pages made through Page are disposed as well, and the list is cleared.
            foreach (var page in _pages)
            {
                page.Dispose();
            }
            _pages.Clear();
        }

        /// <summary>
        /// Every page built by Page, kept so Dispose can reach it.
        /// </summary>
        private readonly List<SettingsPageViewModel> _pages = [];

        /// <summary>
        /// Creates the page on first access with this view model as its argument and stores it in
        /// the given field and in _pages; later calls return the stored instance.
        /// </summary>
        private T Page<T>(ref T? field, Func<SettingsViewModel, T> create) where T : SettingsPageViewModel
        {
            if (field == null)
            {
                field = create(this);
                _pages.Add(field);
            }
            return field;
        }

        private MITEVEX.ViewModels.Settings.SettingsGeneralViewModel? _generalPage;
        private MITEVEX.ViewModels.Settings.SettingsInputBoxesViewModel? _inputBoxesPage;
        private SettingsTradingViewModel? _tradingPage;
        private MITEVEX.Core.ViewModels.Popups.AlgoDefaultsViewModel? _algoDefaultsPage;
        private MITEVEX.ViewModels.Settings.SettingsTradeConfirmationsViewModel? _tradeConfirmationsPage;
        private SettingsToastNotificationsViewModel? _toastNotificationsPage;
        private MITEVEX.ViewModels.Settings.SettingsTelegramBotViewModel? _telegramBotPage;
        private MITEVEX.ViewModels.Settings.SettingsHotKeysViewModel? _hotKeysPage;

        // The dialog's pages, each made on first use and disposed with this view model. Each
        // page's view takes its page as DataContext.
        public MITEVEX.ViewModels.Settings.SettingsGeneralViewModel GeneralPage => Page(ref _generalPage, x => new(x));
        public MITEVEX.ViewModels.Settings.SettingsInputBoxesViewModel InputBoxesPage => Page(ref _inputBoxesPage, x => new(x));
        public SettingsTradingViewModel TradingPage => Page(ref _tradingPage, x => new(x));
        public MITEVEX.Core.ViewModels.Popups.AlgoDefaultsViewModel AlgoDefaultsPage => Page(ref _algoDefaultsPage, x => new(x));
        public MITEVEX.ViewModels.Settings.SettingsTradeConfirmationsViewModel TradeConfirmationsPage => Page(ref _tradeConfirmationsPage, x => new(x));
        public SettingsToastNotificationsViewModel ToastNotificationsPage => Page(ref _toastNotificationsPage, x => new(x));
        public MITEVEX.ViewModels.Settings.SettingsTelegramBotViewModel TelegramBotPage => Page(ref _telegramBotPage, x => new(x));
        public MITEVEX.ViewModels.Settings.SettingsHotKeysViewModel HotKeysPage => Page(ref _hotKeysPage, x => new(x));

        /// <summary>
        /// Button texts for the IDoWorkDialogContent interface.
        /// </summary>
        public string YesText => "OK";
        public string CancelText => "Cancel";

        /// <summary>
        /// Saving is not done here: OK returns One straight away, and ShowUserSettingsDialog calls
        /// ApplyChanges after the dialog closes.
        /// </summary>
        public Task<DialogResult> DoYesWork()
        {
            return Task.FromResult(DialogResult.One);
        }

        /// <summary>
        /// Cancel restores the startup snapshot and returns Two, the result ShowUserSettingsDialog
        /// treats as Cancel.
        /// </summary>
        public async Task<DialogResult> DoNoWork()
        {
            await RestoreStartupSettings();

            return DialogResult.Two;
        }

        /// <summary>
        /// Creates the view model, shows it and applies it unless the result is Two; any other
        /// result, not only One, saves the edits. The view model is disposed afterwards.
        /// </summary>
        public static async Task ShowUserSettingsDialog(SettingsViewPage startupPage = SettingsViewPage.General)
        {
            try
            {
                var content = new SettingsViewModel(startupPage);

                var result = await DesktopServices.WindowDialogService.ShowDialog("Settings", content, "Save and Close", "Cancel",
                new DialogSize(985, 870), new DialogSize(800, 800));

                if (result != DialogResult.Two)
                    await content.ApplyChanges();

                // Stops the IP timer, the auto-save and the pages of this instance.
                content.Dispose();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }
        #endregion

        #region Updates Events

        /// <summary>
        /// Keeps the notification limit within the range 1 to 8.
        /// </summary>
        partial void OnMaxToastNotificationCountChanged(int value)
        {
            var clamped = Math.Clamp(value, 1, MaxToastNotificationLimit);
            // Writing the clamped value runs this hook again; the second call finds the value in
            // range and stops. Example: entering 12 sets 8, and the next call leaves 8 alone.
            if (clamped != value)
            {
                MaxToastNotificationCount = clamped;
            }
        }
        #endregion

    }
}
