/*
 * Maps each view-model type to a factory that builds its Avalonia view, so a view-model object can
 * be turned into a control. The map is a private static dictionary keyed by System.Type. It is
 * filled once by the static initializer and shared by every ViewLocator, including the static
 * Instance. Its keys are mostly concrete classes, plus a few interfaces and some open generic type
 * definitions, and several keys point to the same view type. Each factory builds a new control
 * every time it is called, so no view object is ever shared between two view models.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.Views.Views.Charts;
using MITEVEX.Core.Views.Views.Common;
using MITEVEX.Core.Views.Views.Dashboards;
using MITEVEX.Core.Views.Views.Dashboards.Templates;
using MITEVEX.Core.Views.Views.DataGrid.Columns;
using MITEVEX.Core.Views.Views.Dialogs;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AdaptiveChase;
using MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo;
using MITEVEX.ViewModels.ViewModels.Algos.Charting;
using MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo;
using MITEVEX.ViewModels.ViewModels.Algos.TableHeader;
using MITEVEX.ViewModels.ViewModels.AlreadyRunning;
using MITEVEX.ViewModels.ViewModels.Authentication.Guest;
using MITEVEX.ViewModels.ViewModels.Authentication.Login;
using MITEVEX.ViewModels.ViewModels.Authentication;
using MITEVEX.ViewModels.ViewModels.Authentication.Registration;
using MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.Automations.Actions;
using MITEVEX.ViewModels.ViewModels.Automations.Charting;
using MITEVEX.ViewModels.ViewModels.Automations.Conditions;
using MITEVEX.ViewModels.ViewModels.Automations.Feedback;
using MITEVEX.ViewModels.ViewModels.Automations.Notifications;
using MITEVEX.ViewModels.ViewModels.Balances;
using MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels;
using MITEVEX.ViewModels.ViewModels.Banner;
using MITEVEX.ViewModels.ViewModels.Billing;
using MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;
using MITEVEX.ViewModels.ViewModels.BotsProto;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.ViewModels.CustomBalances;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.ViewModels.ViewModels.DMA.Chart;
using MITEVEX.ViewModels.ViewModels.DMA.Header;
using MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding;
using MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;
using MITEVEX.ViewModels.ViewModels.DMA.RecentTrades;
using MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.InstrumentInformation;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;
using MITEVEX.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.ViewModels.Exposures;
using MITEVEX.ViewModels.ViewModels.Feedback;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using MITEVEX.ViewModels.ViewModels.Help;
using MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields;
using MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.ViewModels.ViewModels.LogViewer;
using MITEVEX.ViewModels.ViewModels.Orderbook;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.ViewModels.ViewModels.Portfolio;
using MITEVEX.ViewModels.ViewModels.Positions;
using MITEVEX.ViewModels.ViewModels.PremiumButton;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using MITEVEX.ViewModels.ViewModels.RateLimits;
using MITEVEX.ViewModels.ViewModels.RestRequestDetails;
using MITEVEX.ViewModels.ViewModels.RiskMetrics;
using MITEVEX.ViewModels.ViewModels.Servers;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.SideBar;
using MITEVEX.ViewModels.ViewModels.SocketSummary;
using MITEVEX.ViewModels.ViewModels.System;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.SocketSummary;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync;
using MITEVEX.ViewModels.ViewModels.TaskManager;
using MITEVEX.ViewModels.ViewModels.Toasts;
using MITEVEX.ViewModels.ViewModels.Trade;
using MITEVEX.ViewModels.ViewModels.Trading;
using MITEVEX.ViewModels.ViewModels.User;
using MITEVEX.ViewModels.ViewModels.WalletTransfers;
using MITEVEX.ViewModels.ViewModels.Watchlist;
using MITEVEX.ViewModels.ViewModels.WelcomeGift;
using MITEVEX.ViewModels.Widgets.BalanceChart;
using MITEVEX.ViewModels.Widgets;
using MITEVEX.Views.Views;
using MITEVEX.Views.Views.Algos;
using MITEVEX.Views.Views.Algos.AlgoInfo.AdaptiveChase;
using MITEVEX.Views.Views.Algos.AlgoInfo;
using MITEVEX.Views.Views.Algos.Charting;
using MITEVEX.Views.Views.Algos.Parameters;
using MITEVEX.Views.Views.Algos.ProgressInfo;
using MITEVEX.Views.Views.Algos.TableHeader;
using MITEVEX.Views.Views.AlreadyRunning;
using MITEVEX.Views.Views.Authentication.Guest;
using MITEVEX.Views.Views.Authentication.Login;
using MITEVEX.Views.Views.Authentication;
using MITEVEX.Views.Views.Authentication.Registration;
using MITEVEX.Views.Views.Authentication.SetupOTP;
using MITEVEX.Views.Views.Automations;
using MITEVEX.Views.Views.Automations.Actions;
using MITEVEX.Views.Views.Automations.Charting;
using MITEVEX.Views.Views.Automations.Conditions;
using MITEVEX.Views.Views.Automations.Feedback;
using MITEVEX.Views.Views.Automations.Notifications;
using MITEVEX.Views.Views.Balances;
using MITEVEX.Views.Views.Banner.BannerItemViews;
using MITEVEX.Views.Views.Banner;
using MITEVEX.Views.Views.Billing;
using MITEVEX.Views.Views.Billing.PaymentViews;
using MITEVEX.Views.Views.BotsProto;
using MITEVEX.Views.Views.Charts;
using MITEVEX.Views.Views.CustomBalances;
using MITEVEX.Views.Views.DevTools;
using MITEVEX.Views.Views.DMA.Chart;
using MITEVEX.Views.Views.DMA.Header;
using MITEVEX.Views.Views.DMA.HistoricalFunding;
using MITEVEX.Views.Views.DMA.QuantityOrderbook;
using MITEVEX.Views.Views.DMA.RecentTrades;
using MITEVEX.Views.Views.DMA.TradeConfirmation;
using MITEVEX.Views.Views.DMA;
using MITEVEX.Views.Views.DMA.TradeTicket.AccountInstrumentInformation;
using MITEVEX.Views.Views.DMA.TradeTicket.InstrumentInformation;
using MITEVEX.Views.Views.DMA.TradeTicket.Tickets;
using MITEVEX.Views.Views.DMA.TradeTicket;
using MITEVEX.Views.Views.Dashboards;
using MITEVEX.Views.Views.DataGrid.Toolbox.Filters;
using MITEVEX.Views.Views.Dialogs;
using MITEVEX.Views.Views.Exposures;
using MITEVEX.Views.Views.Feedback;
using MITEVEX.Views.Views.FilterFlyout;
using MITEVEX.Views.Views.Help;
using MITEVEX.Views.Views.KeyFileManager.ApiKeyFields;
using MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid;
using MITEVEX.Views.Views.KeyFileManager;
using MITEVEX.Views.Views.LogViewer;
using MITEVEX.Views.Views.Orderbook;
using MITEVEX.Views.Views.Orders;
using MITEVEX.Views.Views.Portfolio;
using MITEVEX.Views.Views.Positions;
using MITEVEX.Views.Views.PremiumButton;
using MITEVEX.Views.Views.PriceNVC;
using MITEVEX.Views.Views.RateLimits;
using MITEVEX.Views.Views.RestRequestDetails;
using MITEVEX.Views.Views.RiskMetrics;
using MITEVEX.Views.Views.Servers;
using MITEVEX.Views.Views.Settings;
using MITEVEX.Views.Views.SideBar;
using MITEVEX.Views.Views.SocketSummary;
using MITEVEX.Views.Views.System;
using MITEVEX.Views.Views.TaskManager.Widgets.Buffers;
using MITEVEX.Views.Views.TaskManager.Widgets.ExchangeStability;
using MITEVEX.Views.Views.TaskManager.Widgets.InternetHealth;
using MITEVEX.Views.Views.TaskManager.Widgets.RateLimits;
using MITEVEX.Views.Views.TaskManager.Widgets.RestRequests;
using MITEVEX.Views.Views.TaskManager.Widgets.SocketSummary;
using MITEVEX.Views.Views.TaskManager.Widgets.System;
using MITEVEX.Views.Views.TaskManager.Widgets.TimeSync;
using MITEVEX.Views.Views.TaskManager;
using MITEVEX.Views.Views.Toasts;
using MITEVEX.Views.Views.Trade;
using MITEVEX.Views.Views.Trading;
using MITEVEX.Views.Views.User;
using MITEVEX.Views.Views.WalletTransfers;
using MITEVEX.Views.Views.Watchlist;
using MITEVEX.Views.Views.WelcomeGift;
using MITEVEX.Views.Widgets;
using MITEVEX.Views.Widgets.BalanceChart;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.Views.DataGrid.Toolbox.Filters;
using VirtualGrid.Avalonia.Views.DataGrid;
using VirtualGrid.Avalonia.Views.DataGrid.Columns;
using BriveZa.DevTools.Views.BannerDevTools;
using BriveZa.DevTools.Views;
using BriveZa.DevTools.Views.FunctionalTesting;
using BriveZa.DevTools.Views.RateLimitExercisers;
using BriveZa.DevTools.Views.SimExchange;
using BriveZa.DevTools.ViewModels.BannerDevTools;
using BriveZa.DevTools.ViewModels;
using BriveZa.DevTools.ViewModels.FunctionalTesting;
using BriveZa.DevTools.ViewModels.RateLimitExercisers;
using BriveZa.DevTools.ViewModels.SimExchange;

#pragma warning disable IL2080 //Suppress incorrect trimming warning for trimming
#pragma warning disable IL2067 //Suppress incorrect trimming warning for trimming
#pragma warning disable IL2072 //Suppress incorrect trimming warning for trimming
#pragma warning disable IL2077 //Suppress incorrect trimming warning for trimming
#pragma warning disable IL2111 //Suppress incorrect trimming warning for trimming
#pragma warning disable IL2063 //Suppress incorrect trimming warning for trimming

namespace BriveZa;

public partial class ViewLocator : IDataTemplate
{
    /// <summary>
    /// This is the single locator for the whole process, created when the class's static fields are
    /// set up. Static field initializers run in the order they are declared, so this object is
    /// built before s_views below has been assigned. Any code that runs inside the ViewLocator
    /// constructor would therefore still see s_views as null. The property has only a getter, so
    /// the reference cannot be replaced afterwards.
    /// </summary>
    public static ViewLocator Instance { get; } = new ViewLocator();

    /// <summary>
    /// Index initializers call the indexer setter, so a repeated key does not throw: the later
    /// factory silently replaces the earlier one. Keys compare as exact Type values. A subclass
    /// does not match its base class's key. typeof(WidgetInfoViewModel&lt;&gt;) does not equal the
    /// type of a WidgetInfoViewModel&lt;string&gt; object unless GetGenericTypeDefinition is used
    /// first. An object's GetType never returns an interface, so the IAddEdit… keys need the
    /// interface type itself. Mappings can be many-to-one: InstrumentLinkDashboardHeaderViewModel
    /// reuses DashboardHeaderView. The VirtualGrid toolbox SettingsViewModel entry is fully
    /// qualified so it stays separate from the imported SettingsViewModel.
    /// </summary>
    private static Dictionary<Type, Func<Control>> s_views = new Dictionary<Type, Func<Control>>
    {
        [typeof(BoxAndWhiskerChartViewModel)] = () => new BoxAndWhiskerChartView(),
        [typeof(CartesianChartViewModel)] = () => new CartesianChartView(),
        [typeof(PieChartViewModel)] = () => new PieChartView(),
        [typeof(TextInputViewModel)] = () => new TextInputView(),
        [typeof(AddWidgetsFlyoutViewModel)] = () => new AddWidgetsFlyoutView(),
        [typeof(DashboardViewModel)] = () => new DashboardView(),
        [typeof(DashboardTemplateSelectorItemViewModel)] = () => new DashboardTemplateSelectorItemView(),
        [typeof(DashboardTemplateSelectorViewModel)] = () => new DashboardTemplateSelectorView(),
        [typeof(WidgetInfoViewModel)] = () => new WidgetInfoView(),
        [typeof(WidgetInfoViewModel<>)] = () => new WidgetInfoView(),
        [typeof(ChooseColumnsDialogViewModel)] = () => new ChooseColumnsDialogView(),
        [typeof(GenericDialogViewModel)] = () => new GenericDialogView(),
        [typeof(GenericWindowDialogViewModel)] = () => new GenericWindowDialogView(),
        [typeof(LoadingDialogViewModel)] = () => new LoadingDialogView(),
        [typeof(TextMessageViewModel)] = () => new TextMessageView(),
        [typeof(AlgoDetailsDocumentViewModel)] = () => new AlgoDetailsDocumentView(),
        [typeof(AlgoDetailsTableWidgetViewModel)] = () => new AlgoDetailsTableWidgetView(),
        [typeof(AlgoFeedbackViewModel)] = () => new AlgoFeedbackView(),
        [typeof(AlgoGridViewModel)] = () => new AlgoGridView(),
        [typeof(AlgoInfoAdaptiveChaseViewModel)] = () => new AlgoInfoAdaptiveChaseView(),
        [typeof(AlgoInfoSmartTWAPViewModel)] = () => new AlgoInfoSmartTWAPView(),
        [typeof(AlgoInsightsViewModel)] = () => new AlgoInsightsView(),
        [typeof(AlgoManagerDocumentViewModel)] = () => new AlgoManagerDocumentView(),
        [typeof(AlgoManagerViewModel)] = () => new AlgoManagerView(),
        [typeof(AlgoMetricsViewModel)] = () => new AlgoMetricsView(),
        [typeof(AlgoOrdersViewModel)] = () => new AlgoOrdersView(),
        [typeof(AlgoChartLegendItemViewModel)] = () => new AlgoChartLegendItemView(),
        [typeof(AlgoMainChartViewModel)] = () => new AlgoMainChartView(),
        [typeof(AlgoSwCartesianChartLegendViewModel)] = () => new AlgoSwCartesianChartLegendView(),
        [typeof(AlgoTwapChartViewModel)] = () => new AlgoTwapChartView(),
        [typeof(AlgoTwapSwCartesianChartLegendViewModel)] = () => new SwCartesianChartLegendView(),
        [typeof(EditAlgoViewModel)] = () => new EditAlgoView(),
        [typeof(AdaptiveChaseParametersViewModel)] = () => new AdaptiveChaseParametersView(),
        [typeof(IcebergParametersViewModel)] = () => new IcebergParametersView(),
        [typeof(LimitChaseParametersViewModel)] = () => new LimitChaseParametersView(),
        [typeof(POVParametersViewModel)] = () => new POVParametersView(),
        [typeof(ScaleParametersViewModel)] = () => new ScaleParametersView(),
        [typeof(SmartTWAPParametersViewModel)] = () => new SmartTWAPParametersView(),
        [typeof(SwarmParametersViewModel)] = () => new SwarmParametersView(),
        [typeof(TimeSliceParametersViewModel)] = () => new TimeSliceParametersView(),
        [typeof(WickCatcherParametersViewModel)] = () => new WickCatcherParametersView(),
        [typeof(AdaptiveChaseProgressInfoViewModel)] = () => new AdaptiveChaseProgressInfoView(),
        [typeof(IcebergProgressInfoViewModel)] = () => new IcebergProgressInfoView(),
        [typeof(POVProgressInfoViewModel)] = () => new POVProgressInfoView(),
        [typeof(TimeSliceProgressInfoViewModel)] = () => new TimeSliceProgressInfoView(),
        [typeof(AlgoDetailsTableHeaderViewModel)] = () => new AlgoDetailsTableHeaderView(),
        [typeof(AlgoDetailsTableWidgetHeaderViewModel)] = () => new AlgoDetailsTableWidgetHeaderView(),
        [typeof(AlgoManagerTableHeaderViewModel)] = () => new AlgoManagerTableHeaderView(),
        [typeof(AlreadyRunningViewModel)] = () => new AlreadyRunningView(),
        [typeof(AuthenticationViewModel)] = () => new AuthenticationView(),
        [typeof(AuthenticationFromGuestViewModel)] = () => new AuthenticationFromGuestView(),
        [typeof(AuthoriseComputerViewModel)] = () => new AuthoriseComputerView(),
        [typeof(EndUserServicesAgreementDialogContentViewModel)] = () => new EndUserServicesAgreementDialogContentView(),
        [typeof(EnterAuthenticatorCodeViewModel)] = () => new EnterAuthenticatorCodeView(),
        [typeof(EnterEmailViewModel)] = () => new EnterEmailView(),
        [typeof(EnterOTPViewModel)] = () => new EnterOTPView(),
        [typeof(EnterYubikeyCodeViewModel)] = () => new EnterYubikeyCodeView(),
        [typeof(LoginViewModel)] = () => new LoginView(),
        [typeof(CreateAccountViewModel)] = () => new CreateAccountView(),
        [typeof(EndUserServicesAgreementRegistrationViewModel)] = () => new EndUserServicesAgreementRegistrationView(),
        [typeof(EndUserServicesAgreementViewModel)] = () => new EndUserServicesAgreementView(),
        [typeof(RegistrationViewModel)] = () => new RegistrationView(),
        [typeof(SelectOTPProviderRegistrationViewModel)] = () => new SelectOTPProviderRegistrationView(),
        [typeof(SetupAuthenticatorRegistrationViewModel)] = () => new SetupAuthenticatorRegistrationView(),
        [typeof(SetupYubikeyRegistrationViewModel)] = () => new SetupYubikeyRegistrationView(),
        [typeof(VerifyEmailViewModel)] = () => new VerifyEmailView(),
        [typeof(SessionExpiredViewModel)] = () => new SessionExpiredView(),
        [typeof(ResetOTPDialogContentViewModel)] = () => new ResetOTPDialogContentView(),
        [typeof(ResetOTPViewModel)] = () => new ResetOTPView(),
        [typeof(SelectOTPProviderViewModel)] = () => new SelectOTPProviderView(),
        [typeof(SetupAuthenticatorViewModel)] = () => new SetupAuthenticatorView(),
        [typeof(SetupYubikeyViewModel)] = () => new SetupYubikeyView(),
        [typeof(AddEditTradeActionViewModel)] = () => new AddEditTradeActionView(),
        [typeof(BulkEditTradeActionsViewModel)] = () => new BulkEditTradeActionsView(),
        [typeof(TradeActionParametersViewModel)] = () => new TradeActionParametersView(),
        [typeof(TradeActionViewModel)] = () => new TradeActionView(),
        [typeof(AddEditAutomationViewModel)] = () => new AddEditAutomationView(),
        [typeof(AutomationGridViewModel)] = () => new AutomationGridView(),
        [typeof(AutomationViewModel)] = () => new AutomationView(),
        [typeof(AutomationsDocumentViewModel)] = () => new AutomationsDocumentView(),
        [typeof(AutomationsTableHeaderViewModel)] = () => new AutomationsTableHeaderView(),
        [typeof(AutomationsViewModel)] = () => new AutomationsView(),
        [typeof(AutomationChartViewModel)] = () => new AutomationChartView(),
        [typeof(AddEditConditionViewModel)] = () => new AddEditConditionView(),
        [typeof(AddEditPriceConditionViewModel)] = () => new AddEditPriceConditionView(),
        [typeof(AddEditTimeConditionViewModel)] = () => new AddEditTimeConditionView(),
        [typeof(IAddEditConditionViewModel)] = () => new AddEditConditionView(),
        [typeof(PriceConditionParametersViewModel)] = () => new PriceConditionParametersView(),
        [typeof(PriceConditionViewModel)] = () => new PriceConditionView(),
        [typeof(TimeConditionParametersViewModel)] = () => new TimeConditionParametersView(),
        [typeof(TimeConditionViewModel)] = () => new TimeConditionView(),
        [typeof(CreateAutomationOverlayViewModel)] = () => new CreateAutomationOverlayView(),
        [typeof(AutomationFeedbackViewModel)] = () => new AutomationFeedbackView(),
        [typeof(AddEditNotificationViewModel)] = () => new AddEditNotificationView(),
        [typeof(AddEditTelegramNotificationViewModel)] = () => new AddEditTelegramNotificationView(),
        [typeof(AddEditToastNotificationViewModel)] = () => new AddEditToastNotificationView(),
        [typeof(AddEditWebhookNotificationViewModel)] = () => new AddEditWebhookNotificationView(),
        [typeof(IAddEditNotificationViewModel)] = () => new AddEditNotificationView(),
        [typeof(TelegramNotificationParametersViewModel)] = () => new TelegramNotificationParametersView(),
        [typeof(TelegramNotificationViewModel)] = () => new TelegramNotificationView(),
        [typeof(ToastNotificationParametersViewModel)] = () => new ToastNotificationParametersView(),
        [typeof(ToastNotificationViewModel)] = () => new ToastNotificationView(),
        [typeof(WebhookNotificationParametersViewModel)] = () => new WebhookNotificationParametersView(),
        [typeof(WebhookNotificationViewModel)] = () => new WebhookNotificationView(),
        [typeof(BalancesDocumentViewModel)] = () => new BalancesDocumentView(),
        [typeof(BalancesGridViewModel)] = () => new BalancesGridView(),
        [typeof(BalancesTableHeaderViewModel)] = () => new BalancesTableHeaderView(),
        [typeof(BalancesWidgetViewModel)] = () => new BalancesWidgetView(),
        [typeof(MITEVEX.ViewModels.ViewModels.NftModels.NftImageDialogViewModel)] = () => new NftImageDialogView(),
        [typeof(AlgoOrderFailureBannerViewModel)] = () => new AlgoOrderFailureBannerView(),
        [typeof(InternetConectivityBannerViewModel)] = () => new InternetConectivityBannerView(),
        [typeof(PaymentReminderBannerViewModel)] = () => new PaymentReminderBannerView(),
        [typeof(RateLimitBannerViewModel)] = () => new RateLimitBannerView(),
        [typeof(SleepBannerViewModel)] = () => new SleepBannerView(),
        [typeof(StorageCapacityBannerViewModel)] = () => new StorageCapacityBannerView(),
        [typeof(UpdateAvailableBannerViewModel)] = () => new UpdateAvailableBannerView(),
        [typeof(BannerViewModel)] = () => new BannerView(),
        [typeof(BillingDepositsGridViewModel)] = () => new BillingDepositsGridView(),
        [typeof(BillingViewModel)] = () => new BillingView(),
        [typeof(ConfirmPaymentViewModel)] = () => new ConfirmPaymentView(),
        [typeof(CreatePaymentViewModel)] = () => new CreatePaymentView(),
        [typeof(DepositTransactionViewModel)] = () => new DepositTransactionView(),
        [typeof(MainPaymentViewModel)] = () => new MainPaymentView(),
        [typeof(SelectPaymentCurrencyViewModel)] = () => new SelectPaymentCurrencyView(),
        [typeof(ViewPaymentViewModel)] = () => new ViewPaymentView(),
        [typeof(TradingVolumeHistoryViewModel)] = () => new TradingVolumeHistoryView(),
        [typeof(UsageByExchangeViewModel)] = () => new UsageByExchangeView(),
        [typeof(UsageByUserViewModel)] = () => new UsageByUserView(),
        [typeof(BotFatherProtoDocumentViewModel)] = () => new BotFatherProtoDocumentView(),
        [typeof(BotFatherProtoViewModel)] = () => new BotFatherProtoView(),
        [typeof(BotFeedbackViewModel)] = () => new BotFeedbackView(),
        [typeof(BotFillsViewModel)] = () => new BotFillsView(),
        [typeof(BotOrdersViewModel)] = () => new BotOrdersView(),
        [typeof(BotProtoTableHeaderViewModel)] = () => new BotProtoTableHeaderView(),
        [typeof(BotTradeFeedbackViewModel)] = () => new BotTradeFeedbackView(),
        [typeof(SpreadCandleChartViewModel)] = () => new SpreadCandleChartView(),
        [typeof(SpreadOrderbookViewModel)] = () => new SpreadOrderbookView(),
        [typeof(SpreaderBotProtoDocumentViewModel)] = () => new SpreaderBotProtoDocumentView(),
        [typeof(SpreaderBotProtoViewModel)] = () => new SpreaderBotProtoView(),
        [typeof(SpreaderLineChartViewModel)] = () => new SpreaderLineChartView(),
        [typeof(SwCartesianChartLegendItemViewModel)] = () => new SwCartesianChartLegendItemView(),
        [typeof(SwCartesianChartLegendViewModel)] = () => new SwCartesianChartLegendView(),
        [typeof(CoinGeckoCoinPickerViewModel)] = () => new CoinGeckoCoinPickerView(),
        [typeof(TradingViewChartContentViewModel)] = () => new TradingViewChartContentView(),
        [typeof(TradingViewChartViewModel)] = () => new TradingViewChartView(),
        [typeof(TradingViewChartWidgetViewModel)] = () => new TradingViewChartWidgetView(),
        [typeof(DMAViewModel)] = () => new DMAView(),
        [typeof(FilterDMAWidgetViewModel)] = () => new FilterDMAWidgetView(),
        [typeof(DMAHeaderViewModel)] = () => new DMAHeaderView(),
        [typeof(InstrumentSelectionButtonViewModel)] = () => new InstrumentSelectionButtonView(),
        [typeof(InstrumentSelectionViewModel)] = () => new InstrumentSelectionView(),
        [typeof(TickerInformationViewModel)] = () => new TickerInformationView(),
        [typeof(HistoricalFundingViewModel)] = () => new HistoricalFundingView(),
        [typeof(QuantityOrderbookViewModel)] = () => new QuantityOrderbookView(),
        [typeof(QuantityOrderbookWidgetHeaderViewModel)] = () => new QuantityOrderbookWidgetHeaderView(),
        [typeof(QuantityOrderbookWidgetViewModel)] = () => new QuantityOrderbookWidgetView(),
        [typeof(RecentTradesViewModel)] = () => new RecentTradesView(),
        [typeof(RecentTradesWidgetViewModel)] = () => new RecentTradesWidgetView(),
        [typeof(SelectAccountViewModel)] = () => new SelectAccountView(),
        [typeof(LimitOrderParametersViewModel)] = () => new LimitOrderParametersView(),
        [typeof(MarketOrderParametersViewModel)] = () => new MarketOrderParametersView(),
        [typeof(MaxSlippageOrderParametersViewModel)] = () => new MaxSlippageOrderParametersView(),
        [typeof(TradeConfirmationViewModel)] = () => new TradeConfirmationView(),
        [typeof(AccountInformationViewModel)] = () => new AccountInformationView(),
        [typeof(AdjustAccountInstrumentViewModel)] = () => new AdjustAccountInstrumentView(),
        [typeof(InstrumentInformationViewModel)] = () => new InstrumentInformationView(),
        [typeof(PreTradeMetricsViewModel)] = () => new PreTradeMetricsView(),
        [typeof(AdaptiveChaseTicketViewModel)] = () => new AdaptiveChaseTicketView(),
        [typeof(BusyBastardTicketViewModel)] = () => new BusyBastardTicketView(),
        [typeof(IcebergTicketViewModel)] = () => new IcebergTicketView(),
        [typeof(LimitChaseTicketViewModel)] = () => new LimitChaseTicketView(),
        [typeof(LimitOrderTicketViewModel)] = () => new LimitOrderTicketView(),
        [typeof(MarketOrderTicketViewModel)] = () => new MarketOrderTicketView(),
        [typeof(POVTicketViewModel)] = () => new POVTicketView(),
        [typeof(QuickTradeTicketViewModel)] = () => new QuickTradeTicketView(),
        [typeof(ScaleTicketViewModel)] = () => new ScaleTicketView(),
        [typeof(SmartTWAPTicketViewModel)] = () => new SmartTWAPTicketView(),
        [typeof(SwarmTicketViewModel)] = () => new SwarmTicketView(),
        [typeof(TimeSliceTicketViewModel)] = () => new TimeSliceTicketView(),
        [typeof(WickCatcherTicketViewModel)] = () => new WickCatcherTicketView(),
        [typeof(TicketsViewModel)] = () => new TicketsView(),
        [typeof(TradeTicketViewModel)] = () => new TradeTicketView(),
        [typeof(TradeTicketWidgetViewModel)] = () => new TradeTicketWidgetView(),
        [typeof(DashboardHeaderViewModel)] = () => new DashboardHeaderView(),
        [typeof(DmaDashboardInfoViewModel)] = () => new DmaDashboardInfoView(),
        [typeof(InstrumentLinkDashboardHeaderViewModel)] = () => new DashboardHeaderView(),
        [typeof(InstrumentLinkDashboardInfoViewModel)] = () => new InstrumentLinkDashboardInfoView(),
        [typeof(InstrumentLinkDashboardViewModel)] = () => new InstrumentLinkDashboardView(),
        [typeof(LinkOrderbookWidgetViewModel)] = () => new LinkOrderbookWidgetView(),
        [typeof(LinkQuantityOrderbookWidgetViewModel)] = () => new LinkQuantityOrderbookWidgetView(),
        [typeof(LinkRecentTradesWidgetViewModel)] = () => new LinkRecentTradesWidgetView(),
        [typeof(LinkTradeTicketWidgetViewModel)] = () => new LinkTradeTicketWidgetView(),
        [typeof(LinkTradingViewChartWidgetViewModel)] = () => new LinkTradingViewChartWidgetView(),
        [typeof(AccountsFilterViewModel)] = () => new AccountsFilterView(),
        [typeof(ClassificationFilterViewModel)] = () => new ClassificationFilterView(),
        [typeof(CoinFilterViewModel<>)] = () => new CoinFilterView(),
        [typeof(CoinFilterViewModelBase)] = () => new CoinFilterView(),
        [typeof(DataTypeFilterViewModel)] = () => new DataTypeFilterView(),
        [typeof(ExpiryFilterViewModel<>)] = () => new ExpiryFilterView(),
        [typeof(ExpiryFilterViewModelBase)] = () => new ExpiryFilterView(),
        [typeof(LiquidationFilterViewModel<>)] = () => new LiquidationFilterView(),
        [typeof(LiquidationFilterViewModelBase)] = () => new LiquidationFilterView(),
        [typeof(OrderStateFilterViewModel)] = () => new OrderStateFilterView(),
        [typeof(SideFilterViewModel)] = () => new SideFilterView(),
        [typeof(DetailsDialogViewModel)] = () => new DetailsDialogView(),
        [typeof(DevToolInstrumentServiceViewModel)] = () => new DevToolInstrumentServiceView(),
        [typeof(DevToolsSideBarViewModel)] = () => new DevToolsSideBarView(),
        [typeof(ConfigurableDataGridDialogViewModel)] = () => new ConfigurableDataGridDialogView(),
        [typeof(GenericDialogWithDontShowAgainViewModel)] = () => new GenericDialogWithDontShowAgainView(),
        [typeof(SendLogsDialogViewModel)] = () => new SendLogsDialogView(),
        [typeof(SleepSettingsDialogViewModel)] = () => new SleepSettingsDialogView(),
        [typeof(SleepSettingsFinalConfirmationDialogViewModel)] = () => new SleepSettingsFinalConfirmationDialogView(),
        [typeof(ExposuresByClassificationWidgetViewModel)] = () => new ExposuresByClassificationWidgetView(),
        [typeof(ExposuresByExchangeWidgetViewModel)] = () => new ExposuresByExchangeWidgetView(),
        [typeof(ExposuresDocumentViewModel)] = () => new ExposuresDocumentView(),
        [typeof(ExposuresGridViewModel)] = () => new ExposuresGridView(),
        [typeof(ExposuresTableHeaderViewModel)] = () => new ExposuresTableHeaderView(),
        [typeof(ExposuresWidgetViewModel)] = () => new ExposuresWidgetView(),
        [typeof(FeedbackItemViewModel)] = () => new FeedbackItemView(),
        [typeof(FeedbackViewModel)] = () => new FeedbackView(),
        [typeof(FilterFlyoutViewModel)] = () => new FilterFlyoutView(),
        [typeof(AboutViewModel)] = () => new AboutView(),
        [typeof(AttachAlgoDiagsViewModel)] = () => new AttachAlgoDiagsView(),
        [typeof(AttachLogsViewModel)] = () => new AttachLogsView(),
        [typeof(CheckForUpdatesViewModel)] = () => new CheckForUpdatesView(),
        [typeof(ContactSupportViewModel)] = () => new ContactSupportView(),
        [typeof(FeatureRequestViewModel)] = () => new FeatureRequestView(),
        [typeof(HelpViewModel)] = () => new HelpView(),
        [typeof(ReportAnIssueViewModel)] = () => new ReportAnIssueView(),
        [typeof(ApiKeyFieldsViewModel)] = () => new ApiKeyFieldsView(),
        [typeof(CoinbaseApiKeyFieldsViewModel)] = () => new CoinbaseApiKeyFieldsView(),
        [typeof(CustomBalanceApiKeyFieldsViewModel)] = () => new CustomBalanceApiKeyFieldsView(),
        [typeof(HyperLiquidApiKeyFieldsViewModel)] = () => new HyperLiquidApiKeyFieldsView(),
        [typeof(HyperLiquidDexSelectionViewModel)] = () => new HyperLiquidDexSelectionView(),
        [typeof(LighterApiKeyFieldsViewModel)] = () => new LighterApiKeyFieldsView(),
        [typeof(LighterUpgradeAccountViewModel)] = () => new LighterUpgradeAccountView(),
        [typeof(ZerionApiKeyFieldsViewModel)] = () => new ZerionApiKeyFieldsView(),
        [typeof(ApiKeyGridViewModel)] = () => new ApiKeyGridView(),
        [typeof(ApiKeyTableHeaderViewModel)] = () => new ApiKeyTableHeaderView(),
        [typeof(ApiKeyViewModel)] = () => new ApiKeyView(),
        [typeof(CreateKeyFileOverlayViewModel)] = () => new CreateKeyFileOverlayView(),
        [typeof(KeyFileAndApiKeyTableViewModel)] = () => new KeyFileAndApiKeyTableView(),
        [typeof(KeyFileImportViewModel)] = () => new KeyFileImportView(),
        [typeof(KeyFileInfoViewModel)] = () => new KeyFileInfoView(),
        [typeof(KeyFileOpenViewModel)] = () => new KeyFileOpenView(),
        [typeof(KeyFilePasswordViewModel)] = () => new KeyFilePasswordView(),
        [typeof(KeyFileSetRemovePasswordViewModel)] = () => new KeyFileSetRemovePasswordView(),
        [typeof(KeyFileViewModel)] = () => new KeyFileView(),
        [typeof(LoadedExchangesViewModel)] = () => new LoadedExchangesView(),
        [typeof(SignBuilderCodeViewModel)] = () => new SignBuilderCodeView(),
        [typeof(LogItemViewModel)] = () => new LogItemView(),
        [typeof(LogsDocumentViewModel)] = () => new LogsDocumentView(),
        [typeof(LogsViewModel)] = () => new LogsView(),
        [typeof(MainViewModel)] = () => new MainView(),
        [typeof(OrderbookHeaderViewModel)] = () => new OrderbookHeaderView(),
        [typeof(OrderbookItemViewModel)] = () => new OrderbookItemView(),
        [typeof(OrderbookViewModel)] = () => new OrderbookView(),
        [typeof(OrderbookWidgetViewModel)] = () => new OrderbookWidgetView(),
        [typeof(AmendOrderConfirmationViewModel)] = () => new AmendOrderConfirmationView(),
        [typeof(CancelOrdersConfirmationViewModel)] = () => new CancelOrdersConfirmationView(),
        [typeof(CancelOrdersViewModel)] = () => new CancelOrdersView(),
        [typeof(ClearCompletedOrdersViewModel)] = () => new ClearCompletedOrdersView(),
        [typeof(CompletedOrdersDocumentViewModel)] = () => new CompletedOrdersDocumentView(),
        [typeof(CompletedOrdersTableHeaderViewModel)] = () => new CompletedOrdersTableHeaderView(),
        [typeof(CompletedOrdersWidgetHeaderViewModel)] = () => new CompletedOrdersWidgetHeaderView(),
        [typeof(CompletedOrdersWidgetViewModel)] = () => new CompletedOrdersWidgetView(),
        [typeof(OrdersDocumentViewModel)] = () => new OrdersDocumentView(),
        [typeof(OrdersGridViewModel)] = () => new OrdersGridView(),
        [typeof(OrdersTableHeaderViewModel)] = () => new OrdersTableHeaderView(),
        [typeof(OrdersWidgetHeaderViewModel)] = () => new OrdersWidgetHeaderView(),
        [typeof(OrdersWidgetViewModel)] = () => new OrdersWidgetView(),
        [typeof(PortfolioViewModel)] = () => new PortfolioView(),
        [typeof(AdjustPositionMarginViewModel)] = () => new AdjustPositionMarginView(),
        [typeof(ClosePositionsConfirmationViewModel)] = () => new ClosePositionsConfirmationView(),
        [typeof(ClosePositionsViewModel)] = () => new ClosePositionsView(),
        [typeof(PercentageOfPositionToCloseViewModel)] = () => new PercentageOfPositionToCloseView(),
        [typeof(PositionsDocumentViewModel)] = () => new PositionsDocumentView(),
        [typeof(PositionsGridViewModel)] = () => new PositionsGridView(),
        [typeof(PositionsTableHeaderViewModel)] = () => new PositionsTableHeaderView(),
        [typeof(PositionsWidgetHeaderViewModel)] = () => new PositionsWidgetHeaderView(),
        [typeof(PositionsWidgetViewModel)] = () => new PositionsWidgetView(),
        [typeof(PremiumButtonViewModel)] = () => new PremiumButtonView(),
        [typeof(PricePickerViewModel)] = () => new PricePickerView(),
        [typeof(RateLimitExplanationViewModel)] = () => new RateLimitExplanationView(),
        [typeof(RateLimitGridViewModel)] = () => new RateLimitGridView(),
        [typeof(RequestorHealthGridViewModel)] = () => new RequestorHealthGridView(),
        [typeof(RestRequestDetailsViewModel)] = () => new RestRequestDetailsView(),
        [typeof(RestRequestFeedbackGridViewModel)] = () => new RestRequestFeedbackGridView(),
        [typeof(RiskMetricsGridViewModel)] = () => new RiskMetricsGridView(),
        [typeof(RiskMetricsWidgetViewModel)] = () => new RiskMetricsWidgetView(),
        [typeof(NewServerDialogViewModel)] = () => new NewServerDialogView(),
        [typeof(ServerCardViewModel)] = () => new ServerCardView(),
        [typeof(ServersViewModel)] = () => new ServersView(),
        [typeof(AuthorizeTelegramViewModel)] = () => new AuthorizeTelegramView(),
        [typeof(ClosePositionWithAdaptiveChaseViewModel)] = () => new ClosePositionWithAdaptiveChaseView(),
        [typeof(ClosePositionWithAlgoTemplateViewModel)] = () => new ClosePositionWithAlgoTemplateView(),
        [typeof(ClosePositionWithSmartTWAPViewModel)] = () => new ClosePositionWithSmartTWAPView(),
        [typeof(SettingsViewModel)] = () => new SettingsView(),
        [typeof(ApiKeySideBarItemViewModel)] = () => new ApiKeySideBarItemView(),
        [typeof(SideBarItemViewModel)] = () => new SideBarItemView(),
        [typeof(SideBarViewModel)] = () => new SideBarView(),
        [typeof(BosSocketDetailViewModel)] = () => new BosSocketDetailView(),
        [typeof(BosSocketsDocumentViewModel)] = () => new BosSocketsDocumentView(),
        [typeof(BosSocketsGridViewModel)] = () => new BosSocketsGridView(),
        [typeof(SystemViewModel)] = () => new SystemView(),
        [typeof(BufferNannyViewModel)] = () => new BufferNannyView(),
        [typeof(BufferNannyWidgetViewModel)] = () => new BufferNannyWidgetView(),
        [typeof(ExchangeStabilityNannyViewModel)] = () => new ExchangeStabilityNannyView(),
        [typeof(ExchangeStabilityNannyWidgetViewModel)] = () => new ExchangeStabilityNannyWidgetView(),
        [typeof(InternetHealthEndPointPingViewModel)] = () => new InternetHealthEndPointPingView(),
        [typeof(InternetHealthEndPointPingWidgetViewModel)] = () => new InternetHealthEndPointPingWidgetView(),
        [typeof(InternetHealthExplanationViewModel)] = () => new InternetHealthExplanationView(),
        [typeof(InternetHealthUptimeViewModel)] = () => new InternetHealthUptimeView(),
        [typeof(InternetHealthUptimeWidgetViewModel)] = () => new InternetHealthUptimeWidgetView(),
        [typeof(RateLimitChartViewModel)] = () => new RateLimitChartView(),
        [typeof(RateLimitChartWidgetViewModel)] = () => new RateLimitChartWidgetView(),
        [typeof(RateLimitNannyHistoryViewModel)] = () => new RateLimitNannyHistoryView(),
        [typeof(RateLimitNannyHistoryWidgetViewModel)] = () => new RateLimitNannyHistoryWidgetView(),
        [typeof(RateLimitNannyViewModel)] = () => new RateLimitNannyView(),
        [typeof(RateLimitNannyWidgetViewModel)] = () => new RateLimitNannyWidgetView(),
        [typeof(RestRequestDurationChartViewModel)] = () => new RestRequestDurationChartView(),
        [typeof(RestRequestDurationChartWidgetViewModel)] = () => new RestRequestDurationChartWidgetView(),
        [typeof(RestRequestsViewModel)] = () => new RestRequestsView(),
        [typeof(RestRequestsWidgetViewModel)] = () => new RestRequestsWidgetView(),
        [typeof(BosSocketsWidgetViewModel)] = () => new BosSocketsWidgetView(),
        [typeof(CPUUsageViewModel)] = () => new CPUUsageView(),
        [typeof(GarbageCollectionMonitorViewModel)] = () => new GarbageCollectionMonitorView(),
        [typeof(MemoryUsageViewModel)] = () => new MemoryUsageView(),
        [typeof(StorageUsageViewModel)] = () => new StorageUsageView(),
        [typeof(SystemNannyViewModel)] = () => new SystemNannyView(),
        [typeof(SystemNannyWidgetViewModel)] = () => new SystemNannyWidgetView(),
        [typeof(TimeSyncNannyViewModel)] = () => new TimeSyncNannyView(),
        [typeof(TimeSyncNannyWidgetViewModel)] = () => new TimeSyncNannyWidgetView(),
        [typeof(DiagnosticTestViewModel)] = () => new DiagnosticTestView(),
        [typeof(SimpleSystemOverviewViewModel)] = () => new SimpleSystemOverviewView(),
        [typeof(TaskManagerDashboardViewModel)] = () => new TaskManagerDashboardView(),
        [typeof(TaskManagerHeaderViewModel)] = () => new TaskManagerHeaderView(),
        [typeof(TaskManagerMonitorItemViewModel)] = () => new TaskManagerMonitorItemView(),
        [typeof(TaskManagerMonitorItemViewModel<,>)] = () => new TaskManagerMonitorItemView(),
        [typeof(TaskManagerMonitorViewModel)] = () => new TaskManagerMonitorView(),
        [typeof(AlgoToastViewModel)] = () => new AlgoToastView(),
        [typeof(AutomationToastViewModel)] = () => new AutomationToastView(),
        [typeof(OrderToastViewModel)] = () => new OrderToastView(),
        [typeof(TradeFeedbackToastViewModel)] = () => new TradeFeedbackToastView(),
        [typeof(TradeViewModel)] = () => new TradeView(),
        [typeof(TradeParameterHeaderViewModel)] = () => new TradeParameterHeaderView(),
        [typeof(UserFlyoutViewModel)] = () => new UserFlyoutView(),
        [typeof(InternalTransferViewModel)] = () => new InternalTransferView(),
        [typeof(SubAccountTransferViewModel)] = () => new SubAccountTransferView(),
        [typeof(AddWatchlistItemViewModel)] = () => new AddWatchlistItemView(),
        [typeof(WatchlistAddItemViewModel)] = () => new WatchlistAddItemView(),
        [typeof(WatchlistDocumentViewModel)] = () => new WatchlistDocumentView(),
        [typeof(WatchlistGridViewModel)] = () => new WatchlistGridView(),
        [typeof(WatchlistWidgetViewModel)] = () => new WatchlistWidgetView(),
        [typeof(WelcomeGiftViewModel)] = () => new WelcomeGiftView(),
        [typeof(CoinBalanceDistributionChartViewModel)] = () => new CoinBalanceDistributionChartView(),
        [typeof(CoinBalanceDistributionChartWidgetViewModel)] = () => new CoinBalanceDistributionChartWidgetView(),
        [typeof(ExchangeBalanceDistributionChartViewModel)] = () => new ExchangeBalanceDistributionChartView(),
        [typeof(ExchangeBalanceDistributionChartWidgetViewModel)] = () => new ExchangeBalanceDistributionChartWidgetView(),
        [typeof(GroupByClassificationViewModel)] = () => new GroupByClassificationView(),
        [typeof(GeneralInfoViewModel)] = () => new GeneralInfoView(),
        [typeof(GeneralInfoWidgetViewModel)] = () => new GeneralInfoWidgetView(),
        [typeof(MITEVEX.ViewModels.Widgets.NotionalRiskMetricViewModel)] = () => new NotionalRiskMetricView(),
        [typeof(NotionalRiskMetricWidgetViewModel)] = () => new NotionalRiskMetricWidgetView(),
        [typeof(TotalBalancesViewModel)] = () => new TotalBalancesView(),
        [typeof(TotalBalancesWidgetViewModel)] = () => new TotalBalancesWidgetView(),
        [typeof(DevToolsBannerTesterViewModel)] = () => new DevToolsBannerTesterView(),
        [typeof(TestBannerViewModel)] = () => new TestBannerView(),
        [typeof(DevToolsApiViewModel)] = () => new DevToolsApiView(),
        [typeof(DevToolsAppUpdateViewModel)] = () => new DevToolsAppUpdateView(),
        [typeof(DevToolsBillingServiceDevToolsViewModel)] = () => new DevToolsBillingServiceDevToolsView(),
        [typeof(DevToolsBobsViewModel)] = () => new DevToolsBobsView(),
        [typeof(DevToolsBotsViewModel)] = () => new DevToolsBotsView(),
        [typeof(DevToolsCandlesViewModel)] = () => new DevToolsCandlesView(),
        [typeof(DevToolsDirectoriesViewModel)] = () => new DevToolsDirectoriesView(),
        [typeof(DevToolsExceptionTestingViewModel)] = () => new DevToolsExceptionTestingView(),
        [typeof(DevToolsLoggingViewModel)] = () => new DevToolsLoggingView(),
        [typeof(DevToolsMemoryManagementViewModel)] = () => new DevToolsMemoryManagementView(),
        [typeof(DevToolsRevokeBuilderCodeViewModel)] = () => new DevToolsRevokeBuilderCodeView(),
        [typeof(DevToolsSWExchangesViewModel)] = () => new DevToolsSWExchangesView(),
        [typeof(DevToolsSimulateRateLimitsViewModel)] = () => new DevToolsSimulateRateLimitsView(),
        [typeof(DevToolsSimulateWakeUpViewModel)] = () => new DevToolsSimulateWakeUpView(),
        [typeof(DevToolsToastTesterViewModel)] = () => new DevToolsToastTesterView(),
        [typeof(DevToolsTokenExpirySimulationViewModel)] = () => new DevToolsTokenExpirySimulationView(),
        [typeof(DevToolsFunctionalTestingMainViewModel)] = () => new DevToolsFunctionalTestingMainView(),
        [typeof(FunctionalAlgosTestingViewModel)] = () => new FunctionalAlgosTestingView(),
        [typeof(FunctionalBobTestingViewModel)] = () => new FunctionalBobTestingView(),
        [typeof(FunctionalSWExchangeCheapTestingViewModel)] = () => new FunctionalSWExchangeCheapTestingView(),
        [typeof(FunctionalSWExchangeWithCostsTestingViewModel)] = () => new FunctionalSWExchangeWithCostsTestingView(),
        [typeof(BinanceRateLimitExerciserViewModel)] = () => new BinanceRateLimitExerciserView(),
        [typeof(BitGetRateLimitExerciserViewModel)] = () => new BitGetRateLimitExerciserView(),
        [typeof(BybitRateLimitExerciserViewModel)] = () => new BybitRateLimitExerciserView(),
        [typeof(CoinbaseRateLimitExerciserViewModel)] = () => new CoinbaseRateLimitExerciserView(),
        [typeof(DeribitRateLimitExerciserViewModel)] = () => new DeribitRateLimitExerciserView(),
        [typeof(DevToolsRateLimitExerciserViewModel)] = () => new DevToolsRateLimitExerciserView(),
        [typeof(HyperLiquidRateLimitExerciserViewModel)] = () => new HyperLiquidRateLimitExerciserView(),
        [typeof(KrakenRateLimitExerciserViewModel)] = () => new KrakenRateLimitExerciserView(),
        [typeof(LighterRateLimitExerciserViewModel)] = () => new LighterRateLimitExerciserView(),
        [typeof(OKXRateLimitExerciserViewModel)] = () => new OKXRateLimitExerciserView(),
        [typeof(UPbitRateLimitExerciserViewModel)] = () => new UPbitRateLimitExerciserView(),
        [typeof(DevToolsSimExchangeDelistingTabViewModel)] = () => new DevToolsSimExchangeDelistingTabView(),
        [typeof(DevToolsSimExchangeInstrumentChangesTabViewModel)] = () => new DevToolsSimExchangeInstrumentChangesTabView(),
        [typeof(DevToolsSimExchangePersistenceTabViewModel)] = () => new DevToolsSimExchangePersistenceTabView(),
        [typeof(DevToolsSimExchangeSetupTabViewModel)] = () => new DevToolsSimExchangeSetupTabView(),
        [typeof(DevToolsSimExchangeTradingHaltTabViewModel)] = () => new DevToolsSimExchangeTradingHaltTabView(),
        [typeof(DevToolsSimExchangeViewModel)] = () => new DevToolsSimExchangeView(),
        [typeof(SimExchangeInstrumentEditorViewModel)] = () => new SimExchangeInstrumentEditorView(),
        [typeof(ColumnHeaderViewModel)] = () => new ColumnHeaderView(),
        [typeof(VirtualGridColumnHeaderViewModel<,>)] = () => new ColumnHeaderView(),
        [typeof(GroupLevelStatesViewModel)] = () => new GroupLevelStatesView(),
        [typeof(FiltersViewModel)] = () => new FiltersView(),
        [typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.SettingsViewModel)] = () => new VirtualGrid.Avalonia.Views.DataGrid.Toolbox.SettingsView(),
        [typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.ToolboxViewModel)] = () => new VirtualGrid.Avalonia.Views.DataGrid.Toolbox.ToolboxView(),
    };
}
