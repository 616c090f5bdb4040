/*
 * Finds the factory that builds the Avalonia control for a view model object, using the static
 * s_views table, which maps a Type to a Func<Control?>. The object's exact runtime type is tried
 * first. After that a fixed list of class types is walked, and then a short list of interfaces.
 * Each list entry asks two things: whether the object is of that type, and whether s_views holds a
 * factory under it. The first entry that passes both wins, so the list order decides the factory
 * for an object that matches several entries. Nothing is written except the out parameter.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace BriveZa
{
    public partial class ViewLocator : IDataTemplate
    {
        /// <summary>
        /// Returns true with the chosen factory, or false with factory set to null. Resolution runs
        /// in three stages: exact type, then listed classes, then listed interfaces. Only s_views
        /// is consulted, so an object whose own type and every listed ancestor or interface lack a
        /// registration ends in false. For example, take an object of a class derived from
        /// OrdersWidgetViewModel that has no entry of its own. It misses the exact lookup, fails
        /// every earlier line, and then takes the OrdersWidgetViewModel factory. A true result can
        /// still carry a null delegate if one was stored, because the out type allows null.
        /// </summary>
        private static bool TryGetResolvedViewFactory(object? instance, out Func<Control?>? factory)
        {
            // A null instance has no runtime type to look up, and calling GetType on it would
            // throw NullReferenceException. It is therefore turned away before any lookup, with a
            // false result.
            if (instance is null)
            {
                // The out parameter must be assigned on every return path. Null here tells the
                // caller there is nothing to build.
                factory = null;
                return false;
            }

            // Exact-type lookup runs before any `is` test. A registration for the concrete class
            // therefore always beats one for a base class or interface listed below. Example: an
            // object whose class has its own entry and also derives from a listed base gets its
            // own factory here, and the scan never starts. On a miss, the search continues with
            // the object's ancestry in the fixed order below.
            if (s_views.TryGetValue(instance.GetType(), out factory))
            {
                // An exact hit costs a single keyed lookup. The several hundred type tests below
                // are skipped entirely for any object whose concrete type is registered.
                return true;
            }

            // Try to match base types
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.AlgoDetailsTableWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.AlgoDetailsTableWidgetViewModel), out factory)) { return true; }
            // Each line has the same shape. The `is` test runs first, and && short-circuits, so
            // s_views is only queried when the object really is of that type. A type match without
            // a registration does not end the search; the line falls through and scanning
            // continues. So an object can pass the `is` test on many lines and still get its
            // factory from a later one, or none at all.
            if (instance is MITEVEX.ViewModels.ViewModels.Dashboards.LinkOrderbookWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dashboards.LinkOrderbookWidgetViewModel), out factory)) { return true; }
            // The Link* widget types are tested before their plain counterparts, which come
            // further down: QuantityOrderbookWidgetViewModel, RecentTradesWidgetViewModel,
            // TradeTicketWidgetViewModel and TradingViewChartWidgetViewModel. Suppose an object
            // were both a Link type and its plain counterpart, and was caught by neither the exact
            // lookup nor an unregistered Link entry. The plain entry further down would then
            // decide. If the Link entry is registered, it wins because it comes first.
            if (instance is MITEVEX.ViewModels.ViewModels.Dashboards.LinkQuantityOrderbookWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dashboards.LinkQuantityOrderbookWidgetViewModel), out factory)) { return true; }
            // Trace: an object that is a LinkRecentTradesWidgetViewModel whose s_views entry is
            // present returns here, even if it also passes the RecentTradesWidgetViewModel test
            // further down. That later line is never reached for it.
            if (instance is MITEVEX.ViewModels.ViewModels.Dashboards.LinkRecentTradesWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dashboards.LinkRecentTradesWidgetViewModel), out factory)) { return true; }
            // LinkTradeTicketWidgetViewModel is tested well before the plain
            // TradeTicketWidgetViewModel entry and before DMAViewModel. An object matching all
            // three takes this factory first, provided it is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Dashboards.LinkTradeTicketWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dashboards.LinkTradeTicketWidgetViewModel), out factory)) { return true; }
            // For an object that is both this type and the plain TradingViewChartWidgetViewModel
            // listed later, this line is reached first. Its registration decides the outcome.
            if (instance is MITEVEX.ViewModels.ViewModels.Dashboards.LinkTradingViewChartWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dashboards.LinkTradingViewChartWidgetViewModel), out factory)) { return true; }
            // ExposuresWidgetViewModel comes before ExposuresByClassificationWidgetViewModel and
            // ExposuresByExchangeWidgetViewModel. Consider an object that is both
            // ExposuresWidgetViewModel and one of those two, with a registered
            // ExposuresWidgetViewModel entry. It stops here and never reaches the more specific
            // line. Only the exact-type lookup can route such an object to its own factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Exposures.ExposuresWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Exposures.ExposuresWidgetViewModel), out factory)) { return true; }
            // CompletedOrdersWidgetViewModel is listed ahead of OrdersWidgetViewModel. An object
            // that is both gets the completed-orders factory whenever that type is registered.
            // Swapping the two lines would hand such an object the general orders view.
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.CompletedOrdersWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.CompletedOrdersWidgetViewModel), out factory)) { return true; }
            // OrdersWidgetViewModel precedes OrdersDocumentViewModel, OrdersGridViewModel and the
            // orders header models below. For any object that is several of these at once, this
            // line decides, if it is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.OrdersWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.OrdersWidgetViewModel), out factory)) { return true; }
            // The widget form is tested before PositionsDocumentViewModel,
            // PositionsTableHeaderViewModel and PositionsWidgetHeaderViewModel. An object that is
            // both a widget and one of those takes the widget factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Positions.PositionsWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Positions.PositionsWidgetViewModel), out factory)) { return true; }
            // WatchlistWidgetViewModel precedes WatchlistDocumentViewModel and
            // WatchlistGridViewModel. The same first-registered-match rule picks between them for
            // an object that is more than one of these.
            if (instance is MITEVEX.ViewModels.ViewModels.Watchlist.WatchlistWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Watchlist.WatchlistWidgetViewModel), out factory)) { return true; }
            // AlgoDetailsDocumentViewModel follows AlgoDetailsTableWidgetViewModel. So an object
            // that is both resolves to the table-widget factory, provided that type is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.AlgoDetailsDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.AlgoDetailsDocumentViewModel), out factory)) { return true; }
            // AlgoManagerDocumentViewModel is checked before AlgoManagerViewModel and
            // AlgoManagerTableHeaderViewModel, which appear much later.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.AlgoManagerDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.AlgoManagerDocumentViewModel), out factory)) { return true; }
            // BalancesWidgetViewModel comes before BalancesDocumentViewModel,
            // BalancesGridViewModel and BalancesTableHeaderViewModel. Within that group, this
            // entry takes any object that matches it and is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Balances.BalancesWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Balances.BalancesWidgetViewModel), out factory)) { return true; }
            // TradingViewChartWidgetViewModel is tested before DMAViewModel and before
            // TradingViewChartContentViewModel and TradingViewChartViewModel. An object that is
            // both a chart widget and a DMAViewModel therefore gets the chart widget factory.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.Chart.TradingViewChartWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.Chart.TradingViewChartWidgetViewModel), out factory)) { return true; }
            // DMAViewModel sits ahead of several DMA widgets: QuantityOrderbookWidgetViewModel,
            // RecentTradesWidgetViewModel and TradeTicketWidgetViewModel. If a widget object also
            // passed the DMAViewModel test, this line would return the DMAViewModel factory, and
            // the widget's own line would be skipped unless the exact-type lookup had already
            // caught it.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel), out factory)) { return true; }
            // QuantityOrderbookWidgetViewModel precedes QuantityOrderbookViewModel and
            // QuantityOrderbookWidgetHeaderViewModel further down. For an object matching more
            // than one of these, the widget entry wins if it is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook.QuantityOrderbookWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook.QuantityOrderbookWidgetViewModel), out factory)) { return true; }
            // RecentTradesWidgetViewModel precedes RecentTradesViewModel. An object that is both
            // is resolved here when this type is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.RecentTrades.RecentTradesWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.RecentTrades.RecentTradesWidgetViewModel), out factory)) { return true; }
            // InstrumentLinkDashboardViewModel comes before InstrumentLinkDashboardInfoViewModel
            // and the core DashboardViewModel. An object that is both this and a
            // DashboardViewModel takes this factory first.
            if (instance is MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardViewModel), out factory)) { return true; }
            // OrderbookWidgetViewModel precedes OrderbookViewModel, OrderbookHeaderViewModel and
            // OrderbookItemViewModel, and also comes after the Link orderbook widget entry.
            if (instance is MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookWidgetViewModel), out factory)) { return true; }
            // The completed-orders document is tested before the general OrdersDocumentViewModel.
            // This mirrors the widget pair above, so an object that is both gets the
            // completed-orders factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.CompletedOrdersDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.CompletedOrdersDocumentViewModel), out factory)) { return true; }
            // OrdersDocumentViewModel comes after CompletedOrdersDocumentViewModel and well before
            // OrdersGridViewModel. An object that is both a document and a grid takes the document
            // factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.OrdersDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.OrdersDocumentViewModel), out factory)) { return true; }
            // PositionsDocumentViewModel is only reached by objects that failed, or were
            // unregistered at, the positions widget line above.
            if (instance is MITEVEX.ViewModels.ViewModels.Positions.PositionsDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Positions.PositionsDocumentViewModel), out factory)) { return true; }
            // WatchlistDocumentViewModel is reached after the watchlist widget test. An object
            // that is both gets the widget factory when that type is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Watchlist.WatchlistDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Watchlist.WatchlistDocumentViewModel), out factory)) { return true; }
            // AutomationsDocumentViewModel is tested before AutomationsViewModel,
            // AutomationViewModel and AutomationGridViewModel, which are all listed later.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.AutomationsDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.AutomationsDocumentViewModel), out factory)) { return true; }
            // BalancesDocumentViewModel follows the balances widget entry. An object matching both
            // resolves to the widget factory unless the widget type lacks a registration.
            if (instance is MITEVEX.ViewModels.ViewModels.Balances.BalancesDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Balances.BalancesDocumentViewModel), out factory)) { return true; }
            // The BotsProto document models come before BotFatherProtoViewModel and
            // SpreaderBotProtoViewModel, which appear much later. An object that is both a
            // document and its plain model gets the document factory here.
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.BotFatherProtoDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.BotFatherProtoDocumentViewModel), out factory)) { return true; }
            // SpreaderBotProtoDocumentViewModel is tested before BotFatherProtoViewModel and
            // SpreaderBotProtoViewModel. The first registered match among them decides.
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.SpreaderBotProtoDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.SpreaderBotProtoDocumentViewModel), out factory)) { return true; }
            // TradeTicketWidgetViewModel comes after DMAViewModel and after
            // LinkTradeTicketWidgetViewModel. An object matching either earlier entry with a
            // registration never arrives here.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketWidgetViewModel), out factory)) { return true; }
            // ExposuresByClassificationWidgetViewModel is reached only by objects that did not
            // stop at the ExposuresWidgetViewModel line, either because they are not that type or
            // because it has no registration.
            if (instance is MITEVEX.ViewModels.ViewModels.Exposures.ExposuresByClassificationWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Exposures.ExposuresByClassificationWidgetViewModel), out factory)) { return true; }
            // The same precedence applies here as for the by-classification widget:
            // ExposuresWidgetViewModel is tested first.
            if (instance is MITEVEX.ViewModels.ViewModels.Exposures.ExposuresByExchangeWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Exposures.ExposuresByExchangeWidgetViewModel), out factory)) { return true; }
            // ExposuresDocumentViewModel comes after every exposures widget entry and before
            // ExposuresGridViewModel and ExposuresTableHeaderViewModel.
            if (instance is MITEVEX.ViewModels.ViewModels.Exposures.ExposuresDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Exposures.ExposuresDocumentViewModel), out factory)) { return true; }
            // LogsDocumentViewModel precedes LogsViewModel and LogItemViewModel. An object that is
            // both a logs document and a logs view model gets the document factory.
            if (instance is MITEVEX.ViewModels.ViewModels.LogViewer.LogsDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.LogViewer.LogsDocumentViewModel), out factory)) { return true; }
            // RiskMetricsWidgetViewModel is tested before RiskMetricsGridViewModel and before the
            // NotionalRiskMetric widget and view model entries near the end.
            if (instance is MITEVEX.ViewModels.ViewModels.RiskMetrics.RiskMetricsWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.RiskMetrics.RiskMetricsWidgetViewModel), out factory)) { return true; }
            // BosSocketsDocumentViewModel comes before BosSocketsWidgetViewModel,
            // BosSocketsGridViewModel and BosSocketDetailViewModel. The earliest registered match
            // among them wins.
            if (instance is MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketsDocumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketsDocumentViewModel), out factory)) { return true; }
            // TaskManagerDashboardViewModel precedes the core DashboardViewModel entry. An object
            // that is both therefore takes this factory first.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerDashboardViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerDashboardViewModel), out factory)) { return true; }
            // Each TaskManager widget type in this block is listed ahead of its non-widget
            // counterpart near the end; for example, BufferNannyWidgetViewModel comes well before
            // BufferNannyViewModel. An object that is both resolves to the widget factory when
            // that entry exists.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers.BufferNannyWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers.BufferNannyWidgetViewModel), out factory)) { return true; }
            // ExchangeStabilityNannyWidgetViewModel precedes ExchangeStabilityNannyViewModel, so
            // an object that is both takes the widget factory when that type is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability.ExchangeStabilityNannyWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability.ExchangeStabilityNannyWidgetViewModel), out factory)) { return true; }
            // The two internet-health widgets come before InternetHealthEndPointPingViewModel and
            // InternetHealthUptimeViewModel. Each object takes the first registered match in this
            // order.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.InternetHealthEndPointPingWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.InternetHealthEndPointPingWidgetViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.InternetHealthUptimeWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.InternetHealthUptimeWidgetViewModel), out factory)) { return true; }
            // Three rate-limit widgets are listed in this order: chart, nanny history, nanny.
            // Their non-widget forms are repeated in the same order later, so for an object
            // matching several of these the first registered entry in that sequence decides.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitChartWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitChartWidgetViewModel), out factory)) { return true; }
            // RateLimitNannyHistoryWidgetViewModel is tested before RateLimitNannyWidgetViewModel.
            // An object that is both gets the history factory if it is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitNannyHistoryWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitNannyHistoryWidgetViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitNannyWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitNannyWidgetViewModel), out factory)) { return true; }
            // The REST request duration chart widget precedes RestRequestsWidgetViewModel, so an
            // object that is both takes the chart widget factory.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests.RestRequestDurationChartWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests.RestRequestDurationChartWidgetViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests.RestRequestsWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests.RestRequestsWidgetViewModel), out factory)) { return true; }
            // BosSocketsWidgetViewModel comes after BosSocketsDocumentViewModel. An object that is
            // both reaches this line only if the document type has no registration.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.SocketSummary.BosSocketsWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.SocketSummary.BosSocketsWidgetViewModel), out factory)) { return true; }
            // SystemNannyWidgetViewModel is tested well before SystemNannyViewModel and the CPU,
            // memory and garbage-collection view models.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.SystemNannyWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.SystemNannyWidgetViewModel), out factory)) { return true; }
            // TimeSyncNannyWidgetViewModel precedes TimeSyncNannyViewModel, so an object that is
            // both takes the widget factory.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync.TimeSyncNannyWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync.TimeSyncNannyWidgetViewModel), out factory)) { return true; }
            // The balance distribution chart widgets in MITEVEX.ViewModels.Widgets come before
            // CoinBalanceDistributionChartViewModel and ExchangeBalanceDistributionChartViewModel.
            // An object that is both takes the widget factory.
            if (instance is MITEVEX.ViewModels.Widgets.BalanceChart.CoinBalanceDistributionChartWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.Widgets.BalanceChart.CoinBalanceDistributionChartWidgetViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.Widgets.BalanceChart.ExchangeBalanceDistributionChartWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.Widgets.BalanceChart.ExchangeBalanceDistributionChartWidgetViewModel), out factory)) { return true; }
            // GeneralInfoWidgetViewModel precedes GeneralInfoViewModel near the end. An object
            // that is both resolves here if this type is registered.
            if (instance is MITEVEX.ViewModels.Widgets.GeneralInfoWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.Widgets.GeneralInfoWidgetViewModel), out factory)) { return true; }
            // NotionalRiskMetricWidgetViewModel comes after RiskMetricsWidgetViewModel and before
            // NotionalRiskMetricViewModel.
            if (instance is MITEVEX.ViewModels.Widgets.NotionalRiskMetricWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.Widgets.NotionalRiskMetricWidgetViewModel), out factory)) { return true; }
            // TotalBalancesWidgetViewModel precedes TotalBalancesViewModel at the end of the class
            // list.
            if (instance is MITEVEX.ViewModels.Widgets.TotalBalancesWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.Widgets.TotalBalancesWidgetViewModel), out factory)) { return true; }
            // The core DashboardViewModel is tested after InstrumentLinkDashboardViewModel and
            // TaskManagerDashboardViewModel. Any dashboard object that matched one of those with a
            // registration never reaches it.
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Dashboards.DashboardViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Dashboards.DashboardViewModel), out factory)) { return true; }
            // WidgetInfoViewModel comes before DmaDashboardInfoViewModel and
            // InstrumentLinkDashboardInfoViewModel. An object that is both a WidgetInfoViewModel
            // and one of those gets this factory.
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Dashboards.WidgetInfoViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Dashboards.WidgetInfoViewModel), out factory)) { return true; }
            // GenericWindowDialogViewModel leads the dialog group and sits ahead of
            // GenericDialogViewModel, so an object that is both takes this factory first.
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Dialogs.GenericWindowDialogViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Dialogs.GenericWindowDialogViewModel), out factory)) { return true; }
            // GenericDialogWithDontShowAgainViewModel sits between two core dialog types and ahead
            // of GenericDialogViewModel. An object that is both therefore keeps this factory.
            // Moving the line below the GenericDialogViewModel test would give such an object the
            // plain dialog view whenever that type is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Dialogs.GenericDialogWithDontShowAgainViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dialogs.GenericDialogWithDontShowAgainViewModel), out factory)) { return true; }
            // ChooseColumnsDialogViewModel is also tested before GenericDialogViewModel, so it
            // gets the same precedence over the plain dialog entry.
            if (instance is MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel), out factory)) { return true; }
            // GenericDialogViewModel is the last of the dialog group. It acts as the catch-all for
            // any object of that type not already matched by a more specific registered dialog
            // entry above.
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Dialogs.GenericDialogViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Dialogs.GenericDialogViewModel), out factory)) { return true; }
            // AlgoChartLegendItemViewModel precedes SwCartesianChartLegendItemViewModel, so an
            // object that is both takes the algo legend item factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Charting.AlgoChartLegendItemViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Charting.AlgoChartLegendItemViewModel), out factory)) { return true; }
            // The algo parameter models are each tested before the matching ticket models further
            // down, for example AdaptiveChaseParametersViewModel before
            // AdaptiveChaseTicketViewModel. An object that is both a parameters model and a ticket
            // gets the parameters factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Parameters.AdaptiveChaseParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Parameters.AdaptiveChaseParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Parameters.IcebergParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Parameters.IcebergParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Parameters.LimitChaseParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Parameters.LimitChaseParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Parameters.POVParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Parameters.POVParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Parameters.ScaleParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Parameters.ScaleParametersViewModel), out factory)) { return true; }
            // SmartTWAPParametersViewModel comes before SmartTWAPTicketViewModel and
            // AlgoInfoSmartTWAPViewModel. An object matching several of them takes the first
            // registered one in that order.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Parameters.SmartTWAPParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Parameters.SmartTWAPParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Parameters.SwarmParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Parameters.SwarmParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Parameters.TimeSliceParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Parameters.TimeSliceParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Parameters.WickCatcherParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Parameters.WickCatcherParametersViewModel), out factory)) { return true; }
            // InstrumentSelectionViewModel comes before InstrumentSelectionButtonViewModel, so an
            // object that is both takes the selection factory.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.Header.InstrumentSelectionViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.Header.InstrumentSelectionViewModel), out factory)) { return true; }
            // The three order parameter models precede LimitOrderTicketViewModel,
            // MarketOrderTicketViewModel and TradeConfirmationViewModel. An object that is both an
            // order parameter model and a ticket resolves here.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation.LimitOrderParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation.LimitOrderParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation.MarketOrderParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation.MarketOrderParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation.MaxSlippageOrderParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation.MaxSlippageOrderParametersViewModel), out factory)) { return true; }
            // The ticket models are listed in one block ahead of TicketsViewModel and
            // TradeTicketViewModel further down. A ticket object that also passes those later
            // tests still gets its own ticket factory, if registered.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.AdaptiveChaseTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.AdaptiveChaseTicketViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.POVTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.POVTicketViewModel), out factory)) { return true; }
            // QuickTradeTicketViewModel is one of thirteen ticket entries. Each is checked in
            // turn, so an object matching none of them pays thirteen type tests before moving on.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.QuickTradeTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.QuickTradeTicketViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SmartTWAPTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SmartTWAPTicketViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel), out factory)) { return true; }
            // WickCatcherTicketViewModel ends the ticket block. WickCatcherParametersViewModel is
            // tested earlier, so an object that is both gets the parameters factory.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel), out factory)) { return true; }
            // AccountsFilterViewModel precedes the filter base entries and the later
            // ClassificationFilterViewModel, DataTypeFilterViewModel, OrderStateFilterViewModel
            // and SideFilterViewModel entries.
            if (instance is MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountsFilterViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountsFilterViewModel), out factory)) { return true; }
            // The `is` test also matches derived classes. One registration under
            // CoinFilterViewModelBase therefore serves any subclass that lacks its own entry.
            // Example: a subclass with no s_views key fails the exact lookup, passes this test,
            // and receives the CoinFilterViewModelBase factory.
            if (instance is MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinFilterViewModelBase && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinFilterViewModelBase), out factory)) { return true; }
            // As with the coin filter base, one registration under ExpiryFilterViewModelBase
            // covers every derived object without its own entry.
            if (instance is MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ExpiryFilterViewModelBase && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ExpiryFilterViewModelBase), out factory)) { return true; }
            // LiquidationFilterViewModelBase works the same way, giving one factory to each
            // derived object that is not separately registered.
            if (instance is MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.LiquidationFilterViewModelBase && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.LiquidationFilterViewModelBase), out factory)) { return true; }
            // DetailsDialogViewModel precedes ConfigurableDataGridDialogViewModel, so an object
            // that is both takes the details dialog factory.
            if (instance is MITEVEX.ViewModels.ViewModels.DetailsDialogViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DetailsDialogViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Dialogs.ConfigurableDataGridDialogViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dialogs.ConfigurableDataGridDialogViewModel), out factory)) { return true; }
            // AlgoGridViewModel is tested before AlgoManagerViewModel and the other Algos view
            // models listed later.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.AlgoGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.AlgoGridViewModel), out factory)) { return true; }
            // Both algo chart legend types are tested before the generic
            // SwCartesianChartLegendViewModel. If an algo legend were also that generic legend
            // type, its own registered entry would win because it comes first.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Charting.AlgoSwCartesianChartLegendViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Charting.AlgoSwCartesianChartLegendViewModel), out factory)) { return true; }
            // The TWAP legend comes after AlgoSwCartesianChartLegendViewModel. An object that is
            // both therefore resolves to the general algo legend factory when that type is
            // registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Charting.AlgoTwapSwCartesianChartLegendViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Charting.AlgoTwapSwCartesianChartLegendViewModel), out factory)) { return true; }
            // The progress-info models come in a block of four. An object matching several of them
            // takes the first registered one in the order shown.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo.AdaptiveChaseProgressInfoViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo.AdaptiveChaseProgressInfoViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo.IcebergProgressInfoViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo.IcebergProgressInfoViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo.POVProgressInfoViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo.POVProgressInfoViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo.TimeSliceProgressInfoViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo.TimeSliceProgressInfoViewModel), out factory)) { return true; }
            // AlgoDetailsTableHeaderViewModel precedes AlgoDetailsTableWidgetHeaderViewModel. An
            // object that is both gets the table header factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoDetailsTableHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoDetailsTableHeaderViewModel), out factory)) { return true; }
            // AlgoManagerTableHeaderViewModel comes before AlgoManagerViewModel, so an object that
            // is both resolves here.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoManagerTableHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoManagerTableHeaderViewModel), out factory)) { return true; }
            // AuthenticationFromGuestViewModel is tested before AuthenticationViewModel. An object
            // that is both takes the guest factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Guest.AuthenticationFromGuestViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Guest.AuthenticationFromGuestViewModel), out factory)) { return true; }
            // The login agreement dialog content comes before both registration agreement models,
            // EndUserServicesAgreementRegistrationViewModel and EndUserServicesAgreementViewModel.
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Login.EndUserServicesAgreementDialogContentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Login.EndUserServicesAgreementDialogContentViewModel), out factory)) { return true; }
            // EndUserServicesAgreementRegistrationViewModel precedes
            // EndUserServicesAgreementViewModel, so an object that is both takes this factory
            // first.
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementRegistrationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementRegistrationViewModel), out factory)) { return true; }
            // The registration OTP setup steps here precede SelectOTPProviderViewModel,
            // SetupAuthenticatorViewModel and SetupYubikeyViewModel from the SetupOTP namespace.
            // An object that is both a registration step and its SetupOTP counterpart gets the
            // registration factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Registration.SelectOTPProviderRegistrationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Registration.SelectOTPProviderRegistrationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Registration.SetupAuthenticatorRegistrationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Registration.SetupAuthenticatorRegistrationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Registration.SetupYubikeyRegistrationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Registration.SetupYubikeyRegistrationViewModel), out factory)) { return true; }
            // ResetOTPDialogContentViewModel precedes ResetOTPViewModel, so an object that is both
            // takes the dialog-content factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.ResetOTPDialogContentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.ResetOTPDialogContentViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.ResetOTPViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.ResetOTPViewModel), out factory)) { return true; }
            // In the automation entries, each parameters model comes before its plain model:
            // TradeActionParametersViewModel before TradeActionViewModel, and likewise for
            // conditions and notifications. An object that is both resolves to the parameters
            // factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Actions.TradeActionParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Actions.TradeActionParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Actions.TradeActionViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Actions.TradeActionViewModel), out factory)) { return true; }
            // AutomationGridViewModel precedes AutomationViewModel and AutomationsViewModel, which
            // are listed later.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.AutomationGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.AutomationGridViewModel), out factory)) { return true; }
            // Price and time condition models come before AddEditConditionViewModel,
            // AddEditPriceConditionViewModel and AddEditTimeConditionViewModel. They also come
            // before the IAddEditConditionViewModel interface check at the very end.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Conditions.PriceConditionParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Conditions.PriceConditionParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Conditions.PriceConditionViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Conditions.PriceConditionViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Conditions.TimeConditionParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Conditions.TimeConditionParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Conditions.TimeConditionViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Conditions.TimeConditionViewModel), out factory)) { return true; }
            // The Telegram, toast and webhook notification entries all precede the AddEdit
            // notification classes and the IAddEditNotificationViewModel interface check.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Notifications.TelegramNotificationParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Notifications.TelegramNotificationParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Notifications.TelegramNotificationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Notifications.TelegramNotificationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Notifications.ToastNotificationParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Notifications.ToastNotificationParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Notifications.ToastNotificationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Notifications.ToastNotificationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Notifications.WebhookNotificationParametersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Notifications.WebhookNotificationParametersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Notifications.WebhookNotificationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Notifications.WebhookNotificationViewModel), out factory)) { return true; }
            // BalancesGridViewModel is tested after both balances widget and document entries. A
            // grid object that also matches one of those with a registration stops earlier.
            if (instance is MITEVEX.ViewModels.ViewModels.Balances.BalancesGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Balances.BalancesGridViewModel), out factory)) { return true; }
            // The banner item models are each tested before BannerViewModel. An item that also
            // passed the BannerViewModel test keeps its own factory, if registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.AlgoOrderFailureBannerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.AlgoOrderFailureBannerViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.InternetConectivityBannerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.InternetConectivityBannerViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.PaymentReminderBannerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.PaymentReminderBannerViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.RateLimitBannerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.RateLimitBannerViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.SleepBannerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.SleepBannerViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.StorageCapacityBannerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.StorageCapacityBannerViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.UpdateAvailableBannerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels.UpdateAvailableBannerViewModel), out factory)) { return true; }
            // BillingDepositsGridViewModel precedes BillingViewModel and the payment view models.
            if (instance is MITEVEX.ViewModels.ViewModels.Billing.BillingDepositsGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Billing.BillingDepositsGridViewModel), out factory)) { return true; }
            // SwCartesianChartLegendItemViewModel comes after AlgoChartLegendItemViewModel. An
            // object that is both resolves to the algo item factory when that type is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Charts.SwCartesianChartLegendItemViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Charts.SwCartesianChartLegendItemViewModel), out factory)) { return true; }
            // DmaDashboardInfoViewModel and InstrumentLinkDashboardInfoViewModel are reached only
            // by objects that did not stop at the WidgetInfoViewModel line above.
            if (instance is MITEVEX.ViewModels.ViewModels.Dashboards.DmaDashboardInfoViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dashboards.DmaDashboardInfoViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardInfoViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardInfoViewModel), out factory)) { return true; }
            // The four concrete filters here follow the three filter base entries. If one of them
            // derived from a registered base, the base line would answer first; the exact-type
            // lookup is then the only route to its own factory.
            if (instance is MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ClassificationFilterViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ClassificationFilterViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.DataTypeFilterViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.DataTypeFilterViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.OrderStateFilterViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.OrderStateFilterViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.SideFilterViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.SideFilterViewModel), out factory)) { return true; }
            // DevToolInstrumentServiceViewModel and DevToolsSideBarViewModel sit in
            // MITEVEX.ViewModels, separate from the BriveZa.DevTools group below. They are tested
            // in this position, not with that group.
            if (instance is MITEVEX.ViewModels.ViewModels.DevTools.DevToolInstrumentServiceViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DevTools.DevToolInstrumentServiceViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DevTools.DevToolsSideBarViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DevTools.DevToolsSideBarViewModel), out factory)) { return true; }
            // ExposuresGridViewModel follows the exposures widget and document entries. An object
            // matching one of those with a registration does not reach this line.
            if (instance is MITEVEX.ViewModels.ViewModels.Exposures.ExposuresGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Exposures.ExposuresGridViewModel), out factory)) { return true; }
            // HelpViewModel precedes AboutViewModel, CheckForUpdatesViewModel,
            // ContactSupportViewModel and the other Help entries. An object that is both a
            // HelpViewModel and one of them gets this factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Help.HelpViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Help.HelpViewModel), out factory)) { return true; }
            // The exchange-specific key field models (Coinbase, CustomBalance, HyperLiquid,
            // Lighter, Zerion) are tested before ApiKeyFieldsViewModel further down. Trace: an
            // object that is both CoinbaseApiKeyFieldsViewModel and ApiKeyFieldsViewModel resolves
            // here when Coinbase is registered, and reaches the general entry only otherwise.
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.CoinbaseApiKeyFieldsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.CoinbaseApiKeyFieldsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.CustomBalanceApiKeyFieldsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.CustomBalanceApiKeyFieldsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidApiKeyFieldsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidApiKeyFieldsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ZerionApiKeyFieldsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ZerionApiKeyFieldsViewModel), out factory)) { return true; }
            // LoadedExchangesViewModel precedes the other KeyFileManager entries listed later.
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.LoadedExchangesViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.LoadedExchangesViewModel), out factory)) { return true; }
            // MainViewModel sits mid-list. Any object matching an earlier registered entry never
            // reaches it, and an object matching it never reaches anything later.
            if (instance is MITEVEX.ViewModels.ViewModels.MainViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.MainViewModel), out factory)) { return true; }
            // OrdersGridViewModel follows OrdersWidgetViewModel and OrdersDocumentViewModel in the
            // order of evaluation.
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Portfolio.PortfolioViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Portfolio.PortfolioViewModel), out factory)) { return true; }
            // The three RestRequestDetails grids come before RestRequestDetailsViewModel. An
            // object that is both a grid and the details model takes the grid factory.
            if (instance is MITEVEX.ViewModels.ViewModels.RestRequestDetails.RateLimitGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.RestRequestDetails.RateLimitGridViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.RestRequestDetails.RequestorHealthGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.RestRequestDetails.RequestorHealthGridViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.RestRequestDetails.RestRequestFeedbackGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.RestRequestDetails.RestRequestFeedbackGridViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.RiskMetrics.RiskMetricsGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.RiskMetrics.RiskMetricsGridViewModel), out factory)) { return true; }
            // The two close-position settings models precede
            // ClosePositionWithAlgoTemplateViewModel and SettingsViewModel. An object that is both
            // resolves to the more specific factory here.
            if (instance is MITEVEX.ViewModels.ViewModels.Settings.ClosePositionWithAdaptiveChaseViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Settings.ClosePositionWithAdaptiveChaseViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Settings.ClosePositionWithSmartTWAPViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Settings.ClosePositionWithSmartTWAPViewModel), out factory)) { return true; }
            // ApiKeySideBarItemViewModel is tested before SideBarItemViewModel and
            // SideBarViewModel. An object that is both an ApiKeySideBarItemViewModel and a
            // SideBarItemViewModel gets the API key item factory.
            if (instance is MITEVEX.ViewModels.ViewModels.SideBar.ApiKeySideBarItemViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.SideBar.ApiKeySideBarItemViewModel), out factory)) { return true; }
            // BosSocketsGridViewModel follows both BosSockets document and widget entries.
            if (instance is MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketsGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketsGridViewModel), out factory)) { return true; }
            // SystemViewModel in the System namespace is a different type from the TaskManager
            // SystemNanny entries. Each full name is its own s_views key.
            if (instance is MITEVEX.ViewModels.ViewModels.System.SystemViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.System.SystemViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerHeaderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerMonitorItemViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerMonitorItemViewModel), out factory)) { return true; }
            // TradeViewModel is tested before TradeParameterHeaderViewModel near the end.
            if (instance is MITEVEX.ViewModels.ViewModels.Trade.TradeViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Trade.TradeViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.User.UserFlyoutViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.User.UserFlyoutViewModel), out factory)) { return true; }
            // The two wallet transfer models are independent entries. An object that is both takes
            // InternalTransferViewModel, because it comes first.
            if (instance is MITEVEX.ViewModels.ViewModels.WalletTransfers.InternalTransferViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.WalletTransfers.InternalTransferViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.WalletTransfers.SubAccountTransferViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.WalletTransfers.SubAccountTransferViewModel), out factory)) { return true; }
            // WatchlistGridViewModel comes after both watchlist widget and document entries, and
            // before AddWatchlistItemViewModel and WatchlistAddItemViewModel.
            if (instance is MITEVEX.ViewModels.ViewModels.Watchlist.WatchlistGridViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Watchlist.WatchlistGridViewModel), out factory)) { return true; }
            // CoinBalanceDistributionChartViewModel and ExchangeBalanceDistributionChartViewModel
            // are reached only by objects that did not stop at their widget counterparts above.
            if (instance is MITEVEX.ViewModels.Widgets.BalanceChart.CoinBalanceDistributionChartViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.Widgets.BalanceChart.CoinBalanceDistributionChartViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.Widgets.BalanceChart.ExchangeBalanceDistributionChartViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.Widgets.BalanceChart.ExchangeBalanceDistributionChartViewModel), out factory)) { return true; }
            // The DevTools entries from BriveZa are tested on every call like all other
            // lines. On a miss, each of them adds one type test to the scan whether or not any dev
            // tool view is ever shown.
            if (instance is BriveZa.DevTools.ViewModels.BannerDevTools.DevToolsBannerTesterViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.BannerDevTools.DevToolsBannerTesterViewModel), out factory)) { return true; }
            // These BriveZa.DevTools entries are interleaved with MITEVEX types in one list. Their
            // position affects only objects that match more than one entry; an unrelated object
            // still pays each test.
            if (instance is BriveZa.DevTools.ViewModels.BannerDevTools.TestBannerViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.BannerDevTools.TestBannerViewModel), out factory)) { return true; }
            // DevToolsApiViewModel is one of many DevTools entries. Each one is an independent
            // type test, and an object matching several of them takes the first registered one.
            if (instance is BriveZa.DevTools.ViewModels.DevToolsApiViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsApiViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsAppUpdateViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsAppUpdateViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsBillingServiceDevToolsViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsBillingServiceDevToolsViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsBobsViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsBobsViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsBotsViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsBotsViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsCandlesViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsCandlesViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsDirectoriesViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsDirectoriesViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsExceptionTestingViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsExceptionTestingViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsLoggingViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsLoggingViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsMemoryManagementViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsMemoryManagementViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsRevokeBuilderCodeViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsRevokeBuilderCodeViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsSWExchangesViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsSWExchangesViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsSimulateRateLimitsViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsSimulateRateLimitsViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsSimulateWakeUpViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsSimulateWakeUpViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsToastTesterViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsToastTesterViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.DevToolsTokenExpirySimulationViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.DevToolsTokenExpirySimulationViewModel), out factory)) { return true; }
            // DevToolsFunctionalTestingMainViewModel precedes the four Functional*TestingViewModel
            // entries near the end. An object that is both takes the main testing factory.
            if (instance is BriveZa.DevTools.ViewModels.FunctionalTesting.DevToolsFunctionalTestingMainViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.FunctionalTesting.DevToolsFunctionalTestingMainViewModel), out factory)) { return true; }
            // DevToolsRateLimitExerciserViewModel is tested well before the exchange-specific
            // exercisers. If an exchange exerciser object also matched this type, this registered
            // entry would answer first. The exact-type lookup is then its only route to its own
            // factory.
            if (instance is BriveZa.DevTools.ViewModels.RateLimitExercisers.DevToolsRateLimitExerciserViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.RateLimitExercisers.DevToolsRateLimitExerciserViewModel), out factory)) { return true; }
            // DevToolsSimExchangeViewModel precedes the SimExchange tab view models and
            // SimExchangeInstrumentEditorViewModel at the end of the list. An object that is both
            // a tab and this type resolves here.
            if (instance is BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangeViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangeViewModel), out factory)) { return true; }
            // The core chart types come ahead of the app chart models listed later, such as
            // AlgoMainChartViewModel, AlgoTwapChartViewModel, AutomationChartViewModel and
            // SpreaderLineChartViewModel. Any object that also passed one of these core tests with
            // a registration would stop here.
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Charts.BoxAndWhiskerChartViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Charts.BoxAndWhiskerChartViewModel), out factory)) { return true; }
            // Trace: an object that is both CartesianChartViewModel and AlgoMainChartViewModel,
            // with no exact entry of its own, gets the CartesianChartViewModel factory. The
            // AlgoMainChartViewModel line comes later and is never tried.
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Charts.CartesianChartViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Charts.CartesianChartViewModel), out factory)) { return true; }
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Charts.PieChartViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Charts.PieChartViewModel), out factory)) { return true; }
            // TextInputViewModel is a core type tested before every later MITEVEX.ViewModels
            // entry. An object that is both takes this factory.
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Common.TextInputViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Common.TextInputViewModel), out factory)) { return true; }
            // AddWidgetsFlyoutViewModel and DashboardTemplateSelectorItemViewModel are core
            // dashboard pieces tested in sequence. Neither overlaps by name with the earlier
            // dashboard entries.
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Dashboards.AddWidgetsFlyoutViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Dashboards.AddWidgetsFlyoutViewModel), out factory)) { return true; }
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates.DashboardTemplateSelectorItemViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates.DashboardTemplateSelectorItemViewModel), out factory)) { return true; }
            // LoadingDialogViewModel and TextMessageViewModel come after GenericDialogViewModel. A
            // dialog object that is also GenericDialogViewModel with a registration stops there
            // first.
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Dialogs.LoadingDialogViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Dialogs.LoadingDialogViewModel), out factory)) { return true; }
            if (instance is MITEVEX.Core.ViewModels.ViewModels.Dialogs.TextMessageViewModel && s_views.TryGetValue(typeof(MITEVEX.Core.ViewModels.ViewModels.Dialogs.TextMessageViewModel), out factory)) { return true; }
            // AlgoFeedbackViewModel precedes FeedbackItemViewModel and FeedbackViewModel in the
            // Feedback namespace. An object that is both takes the algo feedback factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.AlgoFeedbackViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.AlgoFeedbackViewModel), out factory)) { return true; }
            // The two AlgoInfo models are tested after the SmartTWAP and adaptive chase parameter
            // and ticket entries. Objects matching those earlier entries with registrations stop
            // there.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AdaptiveChase.AlgoInfoAdaptiveChaseViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AdaptiveChase.AlgoInfoAdaptiveChaseViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.AlgoInsightsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.AlgoInsightsViewModel), out factory)) { return true; }
            // AlgoManagerViewModel comes after AlgoManagerDocumentViewModel, AlgoGridViewModel and
            // AlgoManagerTableHeaderViewModel. It is the last algo-manager entry in the order of
            // evaluation.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.AlgoManagerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.AlgoManagerViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.AlgoMetricsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.AlgoMetricsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.AlgoOrdersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.AlgoOrdersViewModel), out factory)) { return true; }
            // The algo chart models follow the core CartesianChartViewModel test. An object
            // matching both reaches this line only when the core type is not registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Charting.AlgoMainChartViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Charting.AlgoMainChartViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.Charting.AlgoTwapChartViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.Charting.AlgoTwapChartViewModel), out factory)) { return true; }
            // EditAlgoViewModel precedes the later parameter-free algo entries. An object that is
            // both takes the edit factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.EditAlgoViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.EditAlgoViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoDetailsTableWidgetHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoDetailsTableWidgetHeaderViewModel), out factory)) { return true; }
            // AlreadyRunningViewModel stands alone, and an object matching it stops here if it is
            // registered.
            if (instance is MITEVEX.ViewModels.ViewModels.AlreadyRunning.AlreadyRunningViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.AlreadyRunning.AlreadyRunningViewModel), out factory)) { return true; }
            // AuthenticationViewModel comes after AuthenticationFromGuestViewModel. A
            // guest-authentication object with a registration never reaches this line.
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.AuthenticationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.AuthenticationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Login.AuthoriseComputerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Login.AuthoriseComputerViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterEmailViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterEmailViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterOTPViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterOTPViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterYubikeyCodeViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterYubikeyCodeViewModel), out factory)) { return true; }
            // LoginViewModel follows the individual login step models above it, such as
            // AuthoriseComputerViewModel and EnterEmailViewModel. An object that is both a step
            // and a LoginViewModel gets the step factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementViewModel), out factory)) { return true; }
            // RegistrationViewModel comes after the registration step models listed earlier. As
            // with login, an object that is both a step and a RegistrationViewModel takes the
            // step's factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Registration.RegistrationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Registration.RegistrationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.Registration.VerifyEmailViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.Registration.VerifyEmailViewModel), out factory)) { return true; }
            // SessionExpiredViewModel is tested after AuthenticationViewModel. An object that is
            // both resolves to the authentication factory when that type is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.SessionExpiredViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.SessionExpiredViewModel), out factory)) { return true; }
            // The SetupOTP models follow their Registration counterparts listed much earlier.
            // Objects matching both take the registration factory first.
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SelectOTPProviderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SelectOTPProviderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupYubikeyViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupYubikeyViewModel), out factory)) { return true; }
            // AddEditTradeActionViewModel precedes BulkEditTradeActionsViewModel and follows both
            // trade action entries above.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Actions.AddEditTradeActionViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Actions.AddEditTradeActionViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Actions.BulkEditTradeActionsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Actions.BulkEditTradeActionsViewModel), out factory)) { return true; }
            // AddEditAutomationViewModel, AutomationViewModel and AutomationsViewModel come after
            // AutomationGridViewModel and AutomationsDocumentViewModel. An object that also
            // matched one of those earlier registered entries stops there.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.AddEditAutomationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.AddEditAutomationViewModel), out factory)) { return true; }
            // AutomationViewModel is tested before AutomationsViewModel. An object that is both
            // gets the AutomationViewModel factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.AutomationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.AutomationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.AutomationsTableHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.AutomationsTableHeaderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.AutomationsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.AutomationsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Charting.AutomationChartViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Charting.AutomationChartViewModel), out factory)) { return true; }
            // The general AddEditConditionViewModel is tested before the price and time versions.
            // If those derived from it, the general registered entry would answer for them first;
            // only the exact-type lookup, or the general type lacking a registration, routes them
            // to their own lines.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Conditions.AddEditConditionViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Conditions.AddEditConditionViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Conditions.AddEditPriceConditionViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Conditions.AddEditPriceConditionViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Conditions.AddEditTimeConditionViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Conditions.AddEditTimeConditionViewModel), out factory)) { return true; }
            // CreateAutomationOverlayViewModel and AutomationFeedbackViewModel are independent
            // entries, checked in the order shown.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.CreateAutomationOverlayViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.CreateAutomationOverlayViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Feedback.AutomationFeedbackViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Feedback.AutomationFeedbackViewModel), out factory)) { return true; }
            // AddEditNotificationViewModel comes before the Telegram, toast and webhook AddEdit
            // versions. It therefore wins for any object that is both it and one of them, whenever
            // it is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Notifications.AddEditNotificationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Notifications.AddEditNotificationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Notifications.AddEditTelegramNotificationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Notifications.AddEditTelegramNotificationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Notifications.AddEditToastNotificationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Notifications.AddEditToastNotificationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Notifications.AddEditWebhookNotificationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Notifications.AddEditWebhookNotificationViewModel), out factory)) { return true; }
            // BalancesTableHeaderViewModel comes after every other balances entry. A header object
            // that also matched one of those earlier registered entries stops there.
            if (instance is MITEVEX.ViewModels.ViewModels.Balances.BalancesTableHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Balances.BalancesTableHeaderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.NftModels.NftImageDialogViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.NftModels.NftImageDialogViewModel), out factory)) { return true; }
            // BannerViewModel is tested after every banner item model, so the item entries take
            // precedence for objects that match both.
            if (instance is MITEVEX.ViewModels.ViewModels.Banner.BannerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Banner.BannerViewModel), out factory)) { return true; }
            // BillingViewModel comes before the payment models and usage views. An object that is
            // both a BillingViewModel and one of them gets the billing factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Billing.BillingViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Billing.BillingViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.ConfirmPaymentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.ConfirmPaymentViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.CreatePaymentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.CreatePaymentViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.DepositTransactionViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.DepositTransactionViewModel), out factory)) { return true; }
            // MainPaymentViewModel is tested after ConfirmPaymentViewModel, CreatePaymentViewModel
            // and DepositTransactionViewModel. An object matching one of those with a registration
            // stops earlier.
            if (instance is MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.MainPaymentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.MainPaymentViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.SelectPaymentCurrencyViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.SelectPaymentCurrencyViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.ViewPaymentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels.ViewPaymentViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Billing.TradingVolumeHistoryViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Billing.TradingVolumeHistoryViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Billing.UsageByExchangeViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Billing.UsageByExchangeViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Billing.UsageByUserViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Billing.UsageByUserViewModel), out factory)) { return true; }
            // The BotsProto entries here follow their document forms listed near the top. A
            // document object matching one of these still gets the document factory first.
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.BotFatherProtoViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.BotFatherProtoViewModel), out factory)) { return true; }
            // BotFeedbackViewModel precedes BotTradeFeedbackViewModel. An object that is both
            // resolves to the general bot feedback factory when that type is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.BotFeedbackViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.BotFeedbackViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.BotFillsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.BotFillsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.BotOrdersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.BotOrdersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.BotProtoTableHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.BotProtoTableHeaderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.BotTradeFeedbackViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.BotTradeFeedbackViewModel), out factory)) { return true; }
            // SpreadCandleChartViewModel and SpreaderLineChartViewModel come after the core
            // CartesianChartViewModel entry, so an object that is both resolves there first when
            // the core type is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.SpreadCandleChartViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.SpreadCandleChartViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.SpreaderBotProtoViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.SpreaderBotProtoViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.SpreaderLineChartViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.SpreaderLineChartViewModel), out factory)) { return true; }
            // SwCartesianChartLegendViewModel is reached only by legend objects that did not stop
            // at the two algo legend entries above.
            if (instance is MITEVEX.ViewModels.ViewModels.Charts.SwCartesianChartLegendViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Charts.SwCartesianChartLegendViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.CustomBalances.CoinGeckoCoinPickerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.CustomBalances.CoinGeckoCoinPickerViewModel), out factory)) { return true; }
            // TradingViewChartContentViewModel precedes TradingViewChartViewModel. An object that
            // is both gets the content factory.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.Chart.TradingViewChartContentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.Chart.TradingViewChartContentViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.Chart.TradingViewChartViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.Chart.TradingViewChartViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.FilterDMAWidgetViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.FilterDMAWidgetViewModel), out factory)) { return true; }
            // DMAHeaderViewModel is tested before InstrumentSelectionButtonViewModel and
            // TickerInformationViewModel. An object that is both a DMAHeaderViewModel and one of
            // them takes the header factory.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.Header.DMAHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.Header.DMAHeaderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.Header.InstrumentSelectionButtonViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.Header.InstrumentSelectionButtonViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.Header.TickerInformationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.Header.TickerInformationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel), out factory)) { return true; }
            // QuantityOrderbookViewModel precedes QuantityOrderbookWidgetHeaderViewModel but
            // follows the quantity orderbook widget entry.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook.QuantityOrderbookViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook.QuantityOrderbookViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook.QuantityOrderbookWidgetHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook.QuantityOrderbookWidgetHeaderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.RecentTrades.RecentTradesViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.RecentTrades.RecentTradesViewModel), out factory)) { return true; }
            // SelectAccountViewModel and TradeConfirmationViewModel follow the order parameter
            // models above. An object matching one of those with a registration stops there.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.SelectAccountViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.SelectAccountViewModel), out factory)) { return true; }
            // TradeConfirmationViewModel is reached only after LimitOrderParametersViewModel,
            // MarketOrderParametersViewModel and MaxSlippageOrderParametersViewModel have been
            // ruled out or found unregistered.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation.TradeConfirmationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation.TradeConfirmationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AccountInformationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AccountInformationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.InstrumentInformation.InstrumentInformationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.InstrumentInformation.InstrumentInformationViewModel), out factory)) { return true; }
            // PreTradeMetricsViewModel comes before TicketsViewModel and TradeTicketViewModel. An
            // object that is both takes the metrics factory.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel), out factory)) { return true; }
            // TicketsViewModel and TradeTicketViewModel come after every individual ticket model.
            // A ticket object with its own registered entry therefore never reaches them.
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Dashboards.DashboardHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dashboards.DashboardHeaderViewModel), out factory)) { return true; }
            // The three dialog models here are tested after the generic and configurable dialog
            // entries near the top.
            if (instance is MITEVEX.ViewModels.ViewModels.Dialogs.SendLogsDialogViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dialogs.SendLogsDialogViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Dialogs.SleepSettingsDialogViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dialogs.SleepSettingsDialogViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Dialogs.SleepSettingsFinalConfirmationDialogViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Dialogs.SleepSettingsFinalConfirmationDialogViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Exposures.ExposuresTableHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Exposures.ExposuresTableHeaderViewModel), out factory)) { return true; }
            // FeedbackItemViewModel precedes FeedbackViewModel, so an object that is both takes
            // the item factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Feedback.FeedbackItemViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Feedback.FeedbackItemViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Feedback.FeedbackViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Feedback.FeedbackViewModel), out factory)) { return true; }
            // The Help sub-models follow HelpViewModel. An object that is both a HelpViewModel and
            // one of them resolves there when HelpViewModel is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.Help.AboutViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Help.AboutViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Help.AttachAlgoDiagsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Help.AttachAlgoDiagsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Help.AttachLogsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Help.AttachLogsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Help.CheckForUpdatesViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Help.CheckForUpdatesViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Help.ContactSupportViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Help.ContactSupportViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Help.FeatureRequestViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Help.FeatureRequestViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Help.ReportAnIssueViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Help.ReportAnIssueViewModel), out factory)) { return true; }
            // ApiKeyFieldsViewModel is the general fields entry, reached only after every
            // exchange-specific fields entry above has failed or has no registration.
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidDexSelectionViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidDexSelectionViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterUpgradeAccountViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterUpgradeAccountViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyTableHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyTableHeaderViewModel), out factory)) { return true; }
            // ApiKeyViewModel comes after ApiKeyTableHeaderViewModel and before the key file
            // models. An object that is both a header and a key takes the header factory.
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyViewModel), out factory)) { return true; }
            // CreateKeyFileOverlayViewModel precedes KeyFileAndApiKeyTableViewModel and the other
            // KeyFile entries, which are checked in the order shown.
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.CreateKeyFileOverlayViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.CreateKeyFileOverlayViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileAndApiKeyTableViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileAndApiKeyTableViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileImportViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileImportViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileInfoViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileInfoViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileOpenViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileOpenViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFilePasswordViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFilePasswordViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileSetRemovePasswordViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileSetRemovePasswordViewModel), out factory)) { return true; }
            // KeyFileViewModel follows KeyFileImportViewModel, KeyFileInfoViewModel,
            // KeyFileOpenViewModel, KeyFilePasswordViewModel and
            // KeyFileSetRemovePasswordViewModel. An object that is both one of those and a
            // KeyFileViewModel gets the more specific factory.
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.KeyFileViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.KeyFileManager.SignBuilderCodeViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.SignBuilderCodeViewModel), out factory)) { return true; }
            // LogItemViewModel and LogsViewModel both come after LogsDocumentViewModel. An object
            // matching that registered document entry stops earlier.
            if (instance is MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.LogViewer.LogItemViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.LogViewer.LogsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.LogViewer.LogsViewModel), out factory)) { return true; }
            // OrderbookHeaderViewModel and OrderbookItemViewModel precede OrderbookViewModel. An
            // object that is both an orderbook part and an OrderbookViewModel takes the part's
            // factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookItemViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookItemViewModel), out factory)) { return true; }
            // OrderbookViewModel is reached only after OrderbookWidgetViewModel near the top and
            // the header and item entries just above.
            if (instance is MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookViewModel), out factory)) { return true; }
            // AmendOrderConfirmationViewModel leads the orders dialogs.
            // CancelOrdersConfirmationViewModel precedes CancelOrdersViewModel, so an object that
            // is both gets the confirmation factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.AmendOrderConfirmationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.AmendOrderConfirmationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.CancelOrdersConfirmationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.CancelOrdersConfirmationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.CancelOrdersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.CancelOrdersViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.ClearCompletedOrdersViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.ClearCompletedOrdersViewModel), out factory)) { return true; }
            // The orders header models come after OrdersWidgetViewModel, OrdersDocumentViewModel
            // and OrdersGridViewModel, so an object that is both a header and one of those
            // resolves earlier.
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.CompletedOrdersTableHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.CompletedOrdersTableHeaderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.CompletedOrdersWidgetHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.CompletedOrdersWidgetHeaderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.OrdersTableHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.OrdersTableHeaderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Orders.OrdersWidgetHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Orders.OrdersWidgetHeaderViewModel), out factory)) { return true; }
            // AdjustPositionMarginViewModel leads the position dialogs.
            // ClosePositionsConfirmationViewModel precedes ClosePositionsViewModel, so an object
            // that is both takes the confirmation factory.
            if (instance is MITEVEX.ViewModels.ViewModels.Positions.AdjustPositionMarginViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Positions.AdjustPositionMarginViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Positions.ClosePositionsConfirmationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Positions.ClosePositionsConfirmationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Positions.ClosePositionsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Positions.ClosePositionsViewModel), out factory)) { return true; }
            // PercentageOfPositionToCloseViewModel and the positions header models follow both
            // positions widget and document entries.
            if (instance is MITEVEX.ViewModels.ViewModels.Positions.PercentageOfPositionToCloseViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Positions.PercentageOfPositionToCloseViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Positions.PositionsTableHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Positions.PositionsTableHeaderViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Positions.PositionsWidgetHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Positions.PositionsWidgetHeaderViewModel), out factory)) { return true; }
            // PremiumButtonViewModel, PricePickerViewModel and RateLimitExplanationViewModel are
            // independent entries, each one a single type test in sequence.
            if (instance is MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.PriceNVC.PricePickerViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.PriceNVC.PricePickerViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.RateLimits.RateLimitExplanationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.RateLimits.RateLimitExplanationViewModel), out factory)) { return true; }
            // RestRequestDetailsViewModel comes after the three RestRequestDetails grid entries. A
            // grid object that is also this type resolves to its grid factory first.
            if (instance is MITEVEX.ViewModels.ViewModels.RestRequestDetails.RestRequestDetailsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.RestRequestDetails.RestRequestDetailsViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Settings.AuthorizeTelegramViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Settings.AuthorizeTelegramViewModel), out factory)) { return true; }
            // ClosePositionWithAlgoTemplateViewModel follows the adaptive chase and SmartTWAP
            // close-position entries. An object that is both resolves to the more specific factory
            // listed earlier.
            if (instance is MITEVEX.ViewModels.ViewModels.Settings.ClosePositionWithAlgoTemplateViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Settings.ClosePositionWithAlgoTemplateViewModel), out factory)) { return true; }
            // Settings.SettingsViewModel and the later VirtualGrid Toolbox.SettingsViewModel share
            // a short name but are different types, so each is a separate s_views key. An object
            // of one never passes the other's test unless it is both types.
            if (instance is MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel), out factory)) { return true; }
            // SideBarItemViewModel comes after ApiKeySideBarItemViewModel and before
            // SideBarViewModel. An object that is both an item and a SideBarViewModel takes the
            // item factory.
            if (instance is MITEVEX.ViewModels.ViewModels.SideBar.SideBarItemViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.SideBar.SideBarItemViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.SideBar.SideBarViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.SideBar.SideBarViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel), out factory)) { return true; }
            // DiagnosticTestViewModel, SimpleSystemOverviewViewModel and
            // TaskManagerMonitorViewModel come after TaskManagerMonitorItemViewModel. A monitor
            // item object that also matched here already stopped at the item line, provided it is
            // registered.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.DiagnosticTestViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.DiagnosticTestViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.SimpleSystemOverviewViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.SimpleSystemOverviewViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerMonitorViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerMonitorViewModel), out factory)) { return true; }
            // Each TaskManager non-widget view model here follows its widget form near the top. An
            // object that is both reaches these lines only when its widget type has no
            // registration.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers.BufferNannyViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers.BufferNannyViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability.ExchangeStabilityNannyViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability.ExchangeStabilityNannyViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.InternetHealthEndPointPingViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.InternetHealthEndPointPingViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.InternetHealthUptimeViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth.InternetHealthUptimeViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitChartViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitChartViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitNannyHistoryViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitNannyHistoryViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitNannyViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits.RateLimitNannyViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests.RestRequestDurationChartViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests.RestRequestDurationChartViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests.RestRequestsViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests.RestRequestsViewModel), out factory)) { return true; }
            // CPUUsageViewModel, GarbageCollectionMonitorViewModel and MemoryUsageViewModel
            // precede SystemNannyViewModel. An object that is both takes the specific monitor
            // factory.
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.CPUUsageViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.CPUUsageViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.GarbageCollectionMonitorViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.GarbageCollectionMonitorViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.MemoryUsageViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.MemoryUsageViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.SystemNannyViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.SystemNannyViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync.TimeSyncNannyViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync.TimeSyncNannyViewModel), out factory)) { return true; }
            // AlgoToastViewModel, TradeParameterHeaderViewModel and the watchlist add-item entries
            // are checked independently in the order shown.
            if (instance is MITEVEX.ViewModels.ViewModels.Toasts.AlgoToastViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Toasts.AlgoToastViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Trading.TradeParameterHeaderViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Trading.TradeParameterHeaderViewModel), out factory)) { return true; }
            // AddWatchlistItemViewModel precedes WatchlistAddItemViewModel, so an object that is
            // both takes the first of the two factories.
            if (instance is MITEVEX.ViewModels.ViewModels.Watchlist.AddWatchlistItemViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Watchlist.AddWatchlistItemViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.Watchlist.WatchlistAddItemViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Watchlist.WatchlistAddItemViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.ViewModels.WelcomeGift.WelcomeGiftViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.WelcomeGift.WelcomeGiftViewModel), out factory)) { return true; }
            // GroupByClassificationViewModel and the three Widgets view models follow their widget
            // forms. GeneralInfoViewModel, NotionalRiskMetricViewModel and TotalBalancesViewModel
            // are each reached only by objects that did not stop at a registered widget entry.
            if (instance is MITEVEX.ViewModels.Widgets.BalanceChart.GroupByClassificationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.Widgets.BalanceChart.GroupByClassificationViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.Widgets.GeneralInfoViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.Widgets.GeneralInfoViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.Widgets.NotionalRiskMetricViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.Widgets.NotionalRiskMetricViewModel), out factory)) { return true; }
            if (instance is MITEVEX.ViewModels.Widgets.TotalBalancesViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.Widgets.TotalBalancesViewModel), out factory)) { return true; }
            // The four functional testing models come after
            // DevToolsFunctionalTestingMainViewModel. An object that is both resolves to the main
            // testing factory when that type is registered.
            if (instance is BriveZa.DevTools.ViewModels.FunctionalTesting.FunctionalAlgosTestingViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.FunctionalTesting.FunctionalAlgosTestingViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.FunctionalTesting.FunctionalBobTestingViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.FunctionalTesting.FunctionalBobTestingViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.FunctionalTesting.FunctionalSWExchangeCheapTestingViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.FunctionalTesting.FunctionalSWExchangeCheapTestingViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.FunctionalTesting.FunctionalSWExchangeWithCostsTestingViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.FunctionalTesting.FunctionalSWExchangeWithCostsTestingViewModel), out factory)) { return true; }
            // The exchange-specific exercisers follow the general
            // DevToolsRateLimitExerciserViewModel entry. An exerciser object that is also that
            // general type stops there when it is registered, and reaches its own line only
            // otherwise.
            if (instance is BriveZa.DevTools.ViewModels.RateLimitExercisers.BinanceRateLimitExerciserViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.RateLimitExercisers.BinanceRateLimitExerciserViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.RateLimitExercisers.BitGetRateLimitExerciserViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.RateLimitExercisers.BitGetRateLimitExerciserViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.RateLimitExercisers.BybitRateLimitExerciserViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.RateLimitExercisers.BybitRateLimitExerciserViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.RateLimitExercisers.CoinbaseRateLimitExerciserViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.RateLimitExercisers.CoinbaseRateLimitExerciserViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.RateLimitExercisers.DeribitRateLimitExerciserViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.RateLimitExercisers.DeribitRateLimitExerciserViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.RateLimitExercisers.HyperLiquidRateLimitExerciserViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.RateLimitExercisers.HyperLiquidRateLimitExerciserViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.RateLimitExercisers.KrakenRateLimitExerciserViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.RateLimitExercisers.KrakenRateLimitExerciserViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.RateLimitExercisers.LighterRateLimitExerciserViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.RateLimitExercisers.LighterRateLimitExerciserViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.RateLimitExercisers.OKXRateLimitExerciserViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.RateLimitExercisers.OKXRateLimitExerciserViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.RateLimitExercisers.UPbitRateLimitExerciserViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.RateLimitExercisers.UPbitRateLimitExerciserViewModel), out factory)) { return true; }
            // The VirtualGrid.Avalonia entries come after every MITEVEX and BriveZa class entry. A
            // grid object that also matched one of those with a registration would resolve there.
            if (instance is VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel && s_views.TryGetValue(typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel), out factory)) { return true; }
            if (instance is VirtualGrid.Avalonia.ViewModels.DataGrid.GroupLevelStatesViewModel && s_views.TryGetValue(typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.GroupLevelStatesViewModel), out factory)) { return true; }
            if (instance is VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters.FiltersViewModel && s_views.TryGetValue(typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters.FiltersViewModel), out factory)) { return true; }
            // VirtualGrid Toolbox.SettingsViewModel precedes ToolboxViewModel, so an object that
            // is both gets the settings factory. Its full name keeps it distinct from the MITEVEX
            // SettingsViewModel key.
            if (instance is VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.SettingsViewModel && s_views.TryGetValue(typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.SettingsViewModel), out factory)) { return true; }
            if (instance is VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.ToolboxViewModel && s_views.TryGetValue(typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.ToolboxViewModel), out factory)) { return true; }
            // SpreadOrderbookViewModel comes after OrderbookViewModel and the other orderbook
            // entries. An object that is both a SpreadOrderbookViewModel and an OrderbookViewModel
            // resolves to the earlier orderbook factory when that type is registered.
            if (instance is MITEVEX.ViewModels.ViewModels.BotsProto.SpreadOrderbookViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.BotsProto.SpreadOrderbookViewModel), out factory)) { return true; }
            // The SimExchange tab entries come after DevToolsSimExchangeViewModel. A tab object
            // that is also that type stops at the earlier line whenever it is registered.
            if (instance is BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangeDelistingTabViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangeDelistingTabViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangeInstrumentChangesTabViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangeInstrumentChangesTabViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangeSetupTabViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangeSetupTabViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangeTradingHaltTabViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangeTradingHaltTabViewModel), out factory)) { return true; }
            if (instance is BriveZa.DevTools.ViewModels.SimExchange.SimExchangeInstrumentEditorViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.SimExchange.SimExchangeInstrumentEditorViewModel), out factory)) { return true; }
            // FilterFlyoutViewModel sits between DevTools entries. Its position matters only for
            // an object that is also one of the types tested before it.
            if (instance is MITEVEX.ViewModels.ViewModels.FilterFlyout.FilterFlyoutViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.FilterFlyout.FilterFlyoutViewModel), out factory)) { return true; }
            // The persistence tab is the last class entry. For an object matching nothing, the
            // scan makes 393 class type tests before the interface checks begin.
            if (instance is BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangePersistenceTabViewModel && s_views.TryGetValue(typeof(BriveZa.DevTools.ViewModels.SimExchange.DevToolsSimExchangePersistenceTabViewModel), out factory)) { return true; }

            // Interface implementations
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Notifications.IAddEditNotificationViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Notifications.IAddEditNotificationViewModel), out factory)) { return true; }
            // Interface entries are tried only after every class entry, so a listed class wins
            // over an interface the object also implements. An object implementing both
            // IAddEditNotificationViewModel and this interface gets the notification factory,
            // because that test runs first.
            if (instance is MITEVEX.ViewModels.ViewModels.Automations.Conditions.IAddEditConditionViewModel && s_views.TryGetValue(typeof(MITEVEX.ViewModels.ViewModels.Automations.Conditions.IAddEditConditionViewModel), out factory)) { return true; }

            // Reaching this point means neither the exact type, the listed classes nor the two
            // interfaces produced a registered factory. The caller receives false with factory
            // explicitly cleared to null.
            factory = null;
            // False tells the caller that s_views offers no factory for this object or any listed
            // type it matches.
            return false;
        }
    }
}
