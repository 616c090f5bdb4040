/*
 * Checks, case by case, that the program's view locator builds the expected view for the first
 * view model of each area of the trading program, and hands that view the view model as its data
 * context. Each case creates the view model without running any constructor and calls the locator
 * directly, so no service container is involved, and the expected view type must match exactly.
 * Adding an area means adding its pair to the table; a view model the locator cannot place fails
 * only its own case, named by its types.
 */
using System.Runtime.CompilerServices;
using Avalonia.Headless.XUnit;
using BriveZa;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.Views.Views.Dashboards;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.AlreadyRunning;
using MITEVEX.ViewModels.ViewModels.Authentication.Guest;
using MITEVEX.ViewModels.ViewModels.Authentication.Login;
using MITEVEX.ViewModels.ViewModels.Authentication.Registration;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.Balances;
using MITEVEX.ViewModels.ViewModels.Banner;
using MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;
using MITEVEX.ViewModels.ViewModels.Billing;
using MITEVEX.ViewModels.ViewModels.BotsProto;
using MITEVEX.ViewModels.ViewModels.DMA.Chart;
using MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding;
using MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;
using MITEVEX.ViewModels.ViewModels.DMA.RecentTrades;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.ViewModels.Exposures;
using MITEVEX.ViewModels.ViewModels.Help;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.ViewModels.ViewModels.LogViewer;
using MITEVEX.ViewModels.ViewModels.Orderbook;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.ViewModels.ViewModels.Portfolio;
using MITEVEX.ViewModels.ViewModels.Positions;
using MITEVEX.ViewModels.ViewModels.RestRequestDetails;
using MITEVEX.ViewModels.ViewModels.RiskMetrics;
using MITEVEX.ViewModels.ViewModels.Servers;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.SocketSummary;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits;
using MITEVEX.ViewModels.ViewModels.TaskManager;
using MITEVEX.ViewModels.ViewModels.Toasts;
using MITEVEX.ViewModels.ViewModels.WalletTransfers;
using MITEVEX.ViewModels.ViewModels.Watchlist;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.Views.Views.Algos;
using MITEVEX.Views.Views.AlreadyRunning;
using MITEVEX.Views.Views.Authentication.Guest;
using MITEVEX.Views.Views.Authentication.Login;
using MITEVEX.Views.Views.Authentication.Registration;
using MITEVEX.Views.Views.Automations;
using MITEVEX.Views.Views.Balances;
using MITEVEX.Views.Views.Banner;
using MITEVEX.Views.Views.Billing.PaymentViews;
using MITEVEX.Views.Views.Billing;
using MITEVEX.Views.Views.BotsProto;
using MITEVEX.Views.Views.DMA.Chart;
using MITEVEX.Views.Views.DMA.HistoricalFunding;
using MITEVEX.Views.Views.DMA.QuantityOrderbook;
using MITEVEX.Views.Views.DMA.RecentTrades;
using MITEVEX.Views.Views.DMA.TradeTicket;
using MITEVEX.Views.Views.DMA;
using MITEVEX.Views.Views.Dialogs;
using MITEVEX.Views.Views.Exposures;
using MITEVEX.Views.Views.Help;
using MITEVEX.Views.Views.KeyFileManager;
using MITEVEX.Views.Views.LogViewer;
using MITEVEX.Views.Views.Orderbook;
using MITEVEX.Views.Views.Orders;
using MITEVEX.Views.Views.Portfolio;
using MITEVEX.Views.Views.Positions;
using MITEVEX.Views.Views.RestRequestDetails;
using MITEVEX.Views.Views.RiskMetrics;
using MITEVEX.Views.Views.Servers;
using MITEVEX.Views.Views.Settings;
using MITEVEX.Views.Views.SocketSummary;
using MITEVEX.Views.Views.TaskManager.Widgets.RateLimits;
using MITEVEX.Views.Views.TaskManager;
using MITEVEX.Views.Views.Toasts;
using MITEVEX.Views.Views.WalletTransfers;
using MITEVEX.Views.Views.Watchlist;
using MITEVEX.Views.Views;

namespace MITEVEX.Views.Tests;

/// <summary>
/// The table pairs each view model with its exact view type, grouped by area. Not every pair
/// follows a single naming pattern: the dashboard header view model expects DashboardHeaderView, so
/// a locator that only renamed the type would fail that case. Every view model type listed must be
/// a concrete class, since an uninitialised object cannot be made for an abstract type or an
/// interface.
/// </summary>
public class ViewLocatorTests
{
    /// <summary>The first view model of each job of the trading program, with the view it shows in.</summary>
    public static TheoryData<Type, Type> JobViewModels => new()
    {
        // start
        { typeof(AlreadyRunningViewModel), typeof(AlreadyRunningView) },
        { typeof(LoginViewModel), typeof(LoginView) },
        { typeof(MainViewModel), typeof(MainView) },
        // sign-in, registration, guest, 2FA, device authorisation, terms
        { typeof(RegistrationViewModel), typeof(RegistrationView) },
        { typeof(AuthenticationFromGuestViewModel), typeof(AuthenticationFromGuestView) },
        { typeof(EnterOTPViewModel), typeof(EnterOTPView) },
        { typeof(AuthoriseComputerViewModel), typeof(AuthoriseComputerView) },
        { typeof(EndUserServicesAgreementViewModel), typeof(EndUserServicesAgreementView) },
        // key files and API keys
        { typeof(KeyFileViewModel), typeof(KeyFileView) },
        { typeof(KeyFileAndApiKeyTableViewModel), typeof(KeyFileAndApiKeyTableView) },
        // accounts
        { typeof(BalancesDocumentViewModel), typeof(BalancesDocumentView) },
        { typeof(PositionsDocumentViewModel), typeof(PositionsDocumentView) },
        { typeof(OrdersDocumentViewModel), typeof(OrdersDocumentView) },
        { typeof(ExposuresDocumentViewModel), typeof(ExposuresDocumentView) },
        { typeof(RiskMetricsGridViewModel), typeof(RiskMetricsGridView) },
        { typeof(PortfolioViewModel), typeof(PortfolioView) },
        // trading
        { typeof(DMAViewModel), typeof(DMAView) },
        { typeof(TradeTicketViewModel), typeof(TradeTicketView) },
        { typeof(ClosePositionsViewModel), typeof(ClosePositionsView) },
        { typeof(AdjustPositionMarginViewModel), typeof(AdjustPositionMarginView) },
        { typeof(InternalTransferViewModel), typeof(InternalTransferView) },
        { typeof(SubAccountTransferViewModel), typeof(SubAccountTransferView) },
        // market data
        { typeof(OrderbookViewModel), typeof(OrderbookView) },
        { typeof(QuantityOrderbookViewModel), typeof(QuantityOrderbookView) },
        { typeof(RecentTradesViewModel), typeof(RecentTradesView) },
        { typeof(HistoricalFundingViewModel), typeof(HistoricalFundingView) },
        { typeof(TradingViewChartContentViewModel), typeof(TradingViewChartContentView) },
        // dashboards, widgets, watchlist
        { typeof(InstrumentLinkDashboardViewModel), typeof(InstrumentLinkDashboardView) },
        { typeof(InstrumentLinkDashboardHeaderViewModel), typeof(DashboardHeaderView) },
        { typeof(WatchlistDocumentViewModel), typeof(WatchlistDocumentView) },
        // execution algos
        { typeof(AlgoManagerDocumentViewModel), typeof(AlgoManagerDocumentView) },
        // automations
        { typeof(AutomationsDocumentViewModel), typeof(AutomationsDocumentView) },
        // bots
        { typeof(BotFatherProtoDocumentViewModel), typeof(BotFatherProtoDocumentView) },
        // billing and payments
        { typeof(BillingViewModel), typeof(BillingView) },
        { typeof(MainPaymentViewModel), typeof(MainPaymentView) },
        // settings, sleep
        { typeof(SettingsViewModel), typeof(SettingsView) },
        { typeof(SleepSettingsDialogViewModel), typeof(SleepSettingsDialogView) },
        // task manager and health
        { typeof(TaskManagerDashboardViewModel), typeof(TaskManagerDashboardView) },
        { typeof(RateLimitNannyViewModel), typeof(RateLimitNannyView) },
        { typeof(RestRequestDetailsViewModel), typeof(RestRequestDetailsView) },
        { typeof(BosSocketsDocumentViewModel), typeof(BosSocketsDocumentView) },
        { typeof(LogsDocumentViewModel), typeof(LogsDocumentView) },
        { typeof(ServersViewModel), typeof(ServersView) },
        // help
        { typeof(AboutViewModel), typeof(AboutView) },
        { typeof(ContactSupportViewModel), typeof(ContactSupportView) },
        { typeof(FeatureRequestViewModel), typeof(FeatureRequestView) },
        { typeof(ReportAnIssueViewModel), typeof(ReportAnIssueView) },
        { typeof(SendLogsDialogViewModel), typeof(SendLogsDialogView) },
        { typeof(CheckForUpdatesViewModel), typeof(CheckForUpdatesView) },
        // toasts and banner
        { typeof(OrderToastViewModel), typeof(OrderToastView) },
        { typeof(TradeFeedbackToastViewModel), typeof(TradeFeedbackToastView) },
        { typeof(BannerViewModel), typeof(BannerView) },
    };

    /// <summary>
    /// AvaloniaTheory runs each table row as its own test on the headless application's UI thread,
    /// which creating Avalonia controls requires. MemberData reads the cases from JobViewModels,
    /// whose getter builds a new table each time it is read.
    /// </summary>
    [AvaloniaTheory]
    [MemberData(nameof(JobViewModels))]
    public void Each_job_view_model_gets_its_view(Type viewModelType, Type viewType)
    {
        // Only the runtime type picks the view, so the view model's services are not needed.
        var viewModel = RuntimeHelpers.GetUninitializedObject(viewModelType);

        // Unlike AlgoViewLocatorTests, which shows the view model in a window through the
        // data-template route, this calls Build directly, so no layout or rendering takes place.
        // Every field of the view model is still null or zero, because no constructor or field
        // initialiser ran; a view that reads those fields while it is being built may fail on them
        // here.
        var view = BriveZa.ViewLocator.Instance.Build(viewModel);

        // Exact type check: a view that merely derives from the expected one, or any other control
        // the locator returns, fails the case.
        Assert.IsType(viewType, view);
        // Reference identity: the view must hold this very object as its data context, not a copy
        // or another instance of the same type.
        Assert.Same(viewModel, view.DataContext);
    }
}
