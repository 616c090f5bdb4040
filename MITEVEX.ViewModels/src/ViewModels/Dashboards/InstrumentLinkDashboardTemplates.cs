/*
 * Builds the four built-in dock layouts for the instrument-link dashboard from fixed template ids.
 * CreateBuiltInTemplate matches the id and calls one of four private builders. Each builder asks
 * the factory for a new layout and looks up the dockable with Id "Home". It then creates its
 * widgets through CreateWidget, nests them into split layouts with proportions, and fills Home
 * with the result. The only shared state is the static ids and the QobColors list, and
 * PopulateQobLayout is internal so other code can arrange any eight widgets in the same grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dock.Model.Core;
using Dock.Model.Controls;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Exposures;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.ViewModels.ViewModels.Positions;
using MITEVEX.ViewModels.ViewModels.RiskMetrics;
using MITEVEX.ViewModels.ViewModels.Watchlist;
using MITEVEX.ViewModels.Widgets;
using MITEVEX.ViewModels.Widgets.BalanceChart;

namespace MITEVEX.ViewModels.ViewModels.Dashboards;

public static class InstrumentLinkDashboardTemplates
{
    /// <summary>
    /// These four ids are the only values IsBuiltInTemplate and CreateBuiltInTemplate recognise, so
    /// changing one means a caller passing the old value gets false and null.
    /// </summary>
    public static readonly Guid MultiInstrumentTradingId = Guid.Parse("a0e3cfbf-4507-4e3a-b8ec-f23eb91fde5d");
    public static readonly Guid SingleInstrumentTradingId = Guid.Parse("5d00abf8-8a8b-4a57-ab17-06306c57f5c3");
    public static readonly Guid PortfolioId = Guid.Parse("51d528b1-30d8-4fbe-9b16-574d75d275cc");
    public static readonly Guid QobId = Guid.Parse("a221cd5f-a3f0-4308-98d7-428d87f81ad1");

    /// <summary>
    /// Gives one colour per QOB widget, in order: the first four go left to right in the top row,
    /// the last four in the bottom row. The list must keep exactly eight entries, because
    /// PopulateQobLayout throws on any other count.
    /// </summary>
    internal static IReadOnlyList<InstrumentLinkColor> QobColors { get; } =
    [
        InstrumentLinkColor.Red,
        InstrumentLinkColor.Blue,
        InstrumentLinkColor.Green,
        InstrumentLinkColor.Cyan,
        InstrumentLinkColor.Magenta,
        InstrumentLinkColor.Brown,
        InstrumentLinkColor.White,
        InstrumentLinkColor.Black
    ];

    /// <summary>
    /// True for exactly the ids that CreateBuiltInTemplate turns into a non-null layout.
    /// </summary>
    internal static bool IsBuiltInTemplate(Guid templateId) =>
        templateId == MultiInstrumentTradingId ||
        templateId == SingleInstrumentTradingId ||
        templateId == PortfolioId ||
        templateId == QobId;

    /// <summary>
    /// Any unrecognised id returns null, so callers must handle that case. Each call resolves a
    /// fresh set of widgets through CreateWidget and builds a new layout tree.
    /// </summary>
    public static IRootDock? CreateBuiltInTemplate(
        Guid templateId,
        DashboardFactory factory,
        InstrumentLinkDashboardViewModel dashboard)
    {
        if (templateId == MultiInstrumentTradingId)
        {
            return CreateMultiInstrumentTradingLayout(factory, dashboard);
        }

        if (templateId == SingleInstrumentTradingId)
        {
            return CreateSingleInstrumentTradingLayout(factory, dashboard);
        }

        if (templateId == PortfolioId)
        {
            return CreatePortfolioLayout(factory, dashboard);
        }

        if (templateId == QobId)
        {
            return CreateQobLayout(factory, dashboard);
        }

        return null;
    }

    /// <summary>
    /// GetRequiredService throws if T is not registered. When the dashboard's widget catalog has an
    /// entry for T, the widget gets a new available-instance and the catalog title. That instance
    /// is initialised only after being assigned, so it sees the widget fully attached. A type
    /// missing from the catalog keeps whatever WidgetInfo and Title it already had.
    /// </summary>
    private static T CreateWidget<T>(
        DashboardFactory factory,
        InstrumentLinkDashboardViewModel dashboard,
        InstrumentLinkColor color = InstrumentLinkColor.None)
        where T : WidgetViewModel
    {
        var widget = dashboard.ServiceProvider.GetRequiredService<T>();

        if (dashboard.GetWidgetCatalog().TryGetValue(typeof(T), out var widgetInfo))
        {
            var availableInstance = widgetInfo.CreateAvailableInstance();
            widget.WidgetInfo = availableInstance;
            widget.Title = widgetInfo.Title;
            availableInstance.Initialise(widget);
        }

        widget.DockGroup = factory.DockGroup;
        // The None default is used for widgets that are not part of a colour link, such as the
        // watchlist or positions.
        widget.LinkColor = color;

        // Only instrument-aware widgets receive the dashboard's LinkManager and show their colour
        // badge; other widget types ignore the colour.
        if (widget is InstrumentAwareWidgetViewModel instrumentWidget)
        {
            instrumentWidget.LinkManager = dashboard.LinkManager;
            instrumentWidget.IsLinkColorVisible = true;
        }

        return widget;
    }

    private static IRootDock CreateMultiInstrumentTradingLayout(
        DashboardFactory factory,
        InstrumentLinkDashboardViewModel dashboard)
    {
        var layout = factory.CreateLayout();
        // If no dockable with Id "Home" is found, or it is not an IDock, the empty layout is
        // returned without creating any widgets.
        var home = factory.FindDockable(layout, x => x.Id == "Home") as IDock;
        if (home is null)
        {
            return layout;
        }

        // The Red trio and the Blue trio form two independent link groups, one per row.
        var primaryTrade = CreateWidget<LinkTradeTicketWidgetViewModel>(factory, dashboard, InstrumentLinkColor.Red);
        var primaryChart = CreateWidget<LinkTradingViewChartWidgetViewModel>(factory, dashboard, InstrumentLinkColor.Red);
        var primaryOrderbook = CreateWidget<LinkOrderbookWidgetViewModel>(factory, dashboard, InstrumentLinkColor.Red);

        var secondaryTrade = CreateWidget<LinkTradeTicketWidgetViewModel>(factory, dashboard, InstrumentLinkColor.Blue);
        var secondaryChart = CreateWidget<LinkTradingViewChartWidgetViewModel>(factory, dashboard, InstrumentLinkColor.Blue);
        var secondaryOrderbook = CreateWidget<LinkOrderbookWidgetViewModel>(factory, dashboard, InstrumentLinkColor.Blue);

        var watchlist = CreateWidget<WatchlistWidgetViewModel>(factory, dashboard);

        // Within a row, the ticket takes 0.35 and the chart column takes 0.65, which the chart and
        // orderbook split 0.6 and 0.4.
        var primaryChartLayout = factory.VerticalLayout(primaryChart.WithProportion(0.6), primaryOrderbook.WithProportion(0.4));
        var primaryRow = factory.HorizontalLayout(primaryTrade.WithProportion(0.35), primaryChartLayout.WithProportion(0.65));

        var secondaryChartLayout = factory.VerticalLayout(secondaryChart.WithProportion(0.6), secondaryOrderbook.WithProportion(0.4));
        var secondaryRow = factory.HorizontalLayout(secondaryTrade.WithProportion(0.35), secondaryChartLayout.WithProportion(0.65));

        // The two rows and the watchlist take 0.45 + 0.45 + 0.1 = 1.0 of Home.
        factory.HorizontalFill(home,
            primaryRow.WithProportion(0.45),
            secondaryRow.WithProportion(0.45),
            watchlist.WithProportion(0.1));

        return layout;
    }

    private static IRootDock CreateSingleInstrumentTradingLayout(
        DashboardFactory factory,
        InstrumentLinkDashboardViewModel dashboard)
    {
        var layout = factory.CreateLayout();
        var home = factory.FindDockable(layout, x => x.Id == "Home") as IDock;
        if (home is null)
        {
            return layout;
        }

        // All four instrument widgets share the Red link colour. The account tables below are
        // created with the default None.
        var trade = CreateWidget<LinkTradeTicketWidgetViewModel>(factory, dashboard, InstrumentLinkColor.Red);
        var chart = CreateWidget<LinkTradingViewChartWidgetViewModel>(factory, dashboard, InstrumentLinkColor.Red);
        var orderbook = CreateWidget<LinkOrderbookWidgetViewModel>(factory, dashboard, InstrumentLinkColor.Red);
        var recentTrades = CreateWidget<LinkRecentTradesWidgetViewModel>(factory, dashboard, InstrumentLinkColor.Red);

        var positions = CreateWidget<PositionsWidgetViewModel>(factory, dashboard);
        var orders = CreateWidget<OrdersWidgetViewModel>(factory, dashboard);
        var completedOrders = CreateWidget<CompletedOrdersWidgetViewModel>(factory, dashboard);
        var algos = CreateWidget<AlgoDetailsTableWidgetViewModel>(factory, dashboard);
        var watchlist = CreateWidget<WatchlistWidgetViewModel>(factory, dashboard);

        // The orderbook and recent trades share one tool pane with the orderbook shown first. This
        // chart row takes 0.65 of the right column, and the tab row below takes the remaining
        // 0.35.
        var chartRow = factory.HorizontalLayout(
            chart.WithProportion(0.65),
            factory.Tools(orderbook, recentTrades).WithActive(orderbook).WithProportion(0.35)).WithProportion(0.65);

        var secondaryRow = factory
            .Tools(positions, orders, completedOrders, algos)
            .WithActive(positions)
            .WithProportion(0.35);

        var tradeColumn = factory.VerticalLayout(trade);
        // Gives the trade ticket a 300 minimum width regardless of its 0.18 proportion.
        tradeColumn.MinWidth = 300;

        var rightColumn = factory.VerticalLayout(chartRow, secondaryRow);

        // The three columns take 0.18 + 0.62 + 0.2 = 1.0 of Home.
        factory.HorizontalFill(home,
            tradeColumn.WithProportion(0.18),
            rightColumn.WithProportion(0.62),
            watchlist.WithProportion(0.2));

        return layout;
    }

    private static IRootDock CreatePortfolioLayout(
        DashboardFactory factory,
        InstrumentLinkDashboardViewModel dashboard)
    {
        var layout = factory.CreateLayout();
        var home = factory.FindDockable(layout, x => x.Id == "Home") as IDock;
        if (home is null)
        {
            return layout;
        }

        var totalBalances = CreateWidget<TotalBalancesWidgetViewModel>(factory, dashboard);
        var metricExposure = CreateWidget<NotionalRiskMetricWidgetViewModel>(factory, dashboard);
        var riskMetrics = CreateWidget<RiskMetricsWidgetViewModel>(factory, dashboard);
        var generalInfo = CreateWidget<GeneralInfoWidgetViewModel>(factory, dashboard);
        var byExchange = CreateWidget<ExposuresByExchangeWidgetViewModel>(factory, dashboard);
        var byClassification = CreateWidget<ExposuresByClassificationWidgetViewModel>(factory, dashboard);
        var flatCategory = CreateWidget<ExchangeBalanceDistributionChartWidgetViewModel>(factory, dashboard);
        var flatCoin = CreateWidget<CoinBalanceDistributionChartWidgetViewModel>(factory, dashboard);

        // The three stacked widgets take 0.27 + 0.45 + 0.28 = 1.0 of the left column.
        var leftColumn = factory.Layout(
            Orientation.Vertical,
            totalBalances.WithProportion(0.27),
            metricExposure.WithProportion(0.45),
            generalInfo.WithProportion(0.28));

        // No proportions are set for the widgets inside these two groups, so their split is left
        // to the factory's defaults.
        var topRightRow = factory.Layout(Orientation.Vertical, byClassification, byExchange);
        var bottomRightRow = factory.Layout(Orientation.Vertical, flatCategory, flatCoin);
        // The two groups are split 0.65 and 0.35 inside the right column, which itself takes 0.8
        // of the body beside the 0.2 left column.
        var rightColumn = factory.Layout(
            Orientation.Horizontal,
            topRightRow.WithProportion(0.65),
            bottomRightRow.WithProportion(0.35));

        var dashboardBody = factory.HorizontalLayout(
            leftColumn.WithProportion(0.2),
            rightColumn.WithProportion(0.8));

        // The risk metrics widget spans the full width under the body, splitting Home 0.7 and 0.3.
        factory.VerticalFill(home,
            dashboardBody.WithProportion(0.7),
            riskMetrics.WithProportion(0.3));

        return layout;
    }

    private static IRootDock CreateQobLayout(
        DashboardFactory factory,
        InstrumentLinkDashboardViewModel dashboard)
    {
        var layout = factory.CreateLayout();
        var home = factory.FindDockable(layout, x => x.Id == "Home") as IDock;
        if (home is null)
        {
            return layout;
        }

        // One linked quantity-orderbook widget is created per QobColors entry, so widgets[i]
        // carries QobColors[i].
        var widgets = QobColors
            .Select(color => CreateWidget<LinkQuantityOrderbookWidgetViewModel>(factory, dashboard, color))
            .ToArray();

        PopulateQobLayout(factory, home, widgets);
        return layout;
    }

    /// <summary>
    /// Arranges any eight widgets into a 2×4 grid: every cell is 0.25 of its row, and each row is
    /// 0.5 of mainLayout. Nothing here depends on the widget type or colour.
    /// </summary>
    internal static void PopulateQobLayout(
        DashboardFactory factory,
        IDock mainLayout,
        IReadOnlyList<WidgetViewModel> widgets)
    {
        // Any count other than eight throws before the layout is touched, so mainLayout is never
        // left half filled.
        if (widgets.Count != 8)
        {
            throw new ArgumentException("The QOB layout requires exactly eight widgets.", nameof(widgets));
        }

        var rowOne = factory.HorizontalLayout(
            widgets[0].WithProportion(0.25),
            widgets[1].WithProportion(0.25),
            widgets[2].WithProportion(0.25),
            widgets[3].WithProportion(0.25));

        var rowTwo = factory.HorizontalLayout(
            widgets[4].WithProportion(0.25),
            widgets[5].WithProportion(0.25),
            widgets[6].WithProportion(0.25),
            widgets[7].WithProportion(0.25));

        factory.VerticalFill(mainLayout,
            rowOne.WithProportion(0.5),
            rowTwo.WithProportion(0.5));
    }
}
