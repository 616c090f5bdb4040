/*
 * Sets up the task-manager dashboard. The constructor passes its dashboard type, header text and
 * icon key to the base dashboard and attaches a header view model whose Title follows the
 * dashboard's Title. It registers twelve widget kinds and builds a default docking arrangement
 * from ten of them. The layout identity is a fixed Guid. On close, the header is disposed if it is
 * disposable, and then the base close logic runs.
 */
using Dock.Model.Controls;
using Dock.Model.Core;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.SocketSummary;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models;
using MITEVEX.Utilities;
using static MITEVEX.Utilities.GlobalServices;

namespace MITEVEX.ViewModels.ViewModels.TaskManager;
using ReactiveUI;

public class TaskManagerDashboardViewModel : DashboardViewModel
{
    public const string Header = "Task Manager";
    public const string IconKey = "iconTaskManager";
    /// <summary>
    /// A constant Guid, so every instance reports the same LayoutId unless a subclass sets another
    /// through the protected setter.
    /// </summary>
    public static readonly Guid TaskManagerDashboardLayoutId = new Guid("2590CF7C-C2BE-4407-9CD8-C4384A130654");

    /// <summary>
    /// Wraps the text onto two lines with Environment.NewLine.
    /// </summary>
    protected override string ResetConfirmationMessage =>
        "You are about to reset this tab's layout." + Environment.NewLine +
        "Existing layout changes will be lost for this tab.";

    public override Guid LayoutId { get; protected set; } = TaskManagerDashboardLayoutId;

    public TaskManagerDashboardViewModel(IServiceProvider provider, IDiagnosticTool diagnosticTool) : base(
        provider,
        DashboardType.TaskManager,
        Header,
        IconKey)
    {
        // Each dashboard gets its own header instance, built with the same diagnostic tool this
        // dashboard receives.
        var headerViewModel = new TaskManagerHeaderViewModel(diagnosticTool);
        HeaderContent = headerViewModel;
        // The binding is one-way. Later changes to the dashboard Title are pushed into the
        // header's Title, but header edits do not flow back.
        this.WhenAnyValue(x => x.Title)
            .BindTo(headerViewModel, x => x.Title);
    }

    /// <summary>
    /// Each entry pairs a widget view-model type with a display name and a key string.
    /// ConfigureDefaultLayout looks entries up by that type, so a type used there must be
    /// registered here.
    /// </summary>
    protected override void InitialiseWidgetInformation(IList<WidgetInfoViewModel> widgetInfo)
    {
        widgetInfo.Add(new WidgetInfoViewModel<BufferNannyWidgetViewModel>("Buffers", "Buffers"));
        widgetInfo.Add(new WidgetInfoViewModel<RateLimitNannyWidgetViewModel>("Rate Limits", "RateLimits"));
        widgetInfo.Add(new WidgetInfoViewModel<RateLimitChartWidgetViewModel>("Rate Limit Chart", "RateLimitChart"));
        widgetInfo.Add(new WidgetInfoViewModel<InternetHealthUptimeWidgetViewModel>("Internet Health", "InternetHealth"));
        widgetInfo.Add(new WidgetInfoViewModel<RestRequestsWidgetViewModel>("Rest Requests", "RestRequests"));
        widgetInfo.Add(new WidgetInfoViewModel<SystemNannyWidgetViewModel>("System", "System"));
        widgetInfo.Add(new WidgetInfoViewModel<TimeSyncNannyWidgetViewModel>("Time Sync", "TimeSync"));
        widgetInfo.Add(new WidgetInfoViewModel<InternetHealthEndPointPingWidgetViewModel>("Endpoint Ping", "EndpointPing"));
        widgetInfo.Add(new WidgetInfoViewModel<BosSocketsWidgetViewModel>("Socket Summary", "SocketSummary"));
        widgetInfo.Add(new WidgetInfoViewModel<RestRequestDurationChartWidgetViewModel>("Request Duration", "RequestDuration"));
        widgetInfo.Add(new WidgetInfoViewModel<RateLimitNannyHistoryWidgetViewModel>("Cautionary Rate Limits", "CautionaryRateLimits"));
        widgetInfo.Add(new WidgetInfoViewModel<ExchangeStabilityNannyWidgetViewModel>("Exchange Stability", "ExchangeStability"));
    }

    protected override void ConfigureDefaultLayout(
        IFactory factory,
        IDock root,
        IReadOnlyDictionary<Type, WidgetInfoViewModel> widgetCatalog)
    {
        // The dictionary indexer throws KeyNotFoundException for a missing type.
        // BosSocketsWidgetViewModel and ExchangeStabilityNannyWidgetViewModel are registered but
        // not placed by this layout.
        var bufferInfo = widgetCatalog[typeof(BufferNannyWidgetViewModel)];
        var rateLimitInfo = widgetCatalog[typeof(RateLimitNannyWidgetViewModel)];
        var rateLimitChartInfo = widgetCatalog[typeof(RateLimitChartWidgetViewModel)];
        var internetHealthInfo = widgetCatalog[typeof(InternetHealthUptimeWidgetViewModel)];
        var restRequestInfo = widgetCatalog[typeof(RestRequestsWidgetViewModel)];
        var systemInfo = widgetCatalog[typeof(SystemNannyWidgetViewModel)];
        var timeSyncInfo = widgetCatalog[typeof(TimeSyncNannyWidgetViewModel)];
        var endpointInfo = widgetCatalog[typeof(InternetHealthEndPointPingWidgetViewModel)];
        var rateLimitHistoryInfo = widgetCatalog[typeof(RateLimitNannyHistoryWidgetViewModel)];
        var restDurationInfo = widgetCatalog[typeof(RestRequestDurationChartWidgetViewModel)];

        var lowerLeft = factory.VerticalLayout(
            internetHealthInfo);

        // Request duration and rest requests share one tabbed group.
        var leftSide = factory.Tools(
            restDurationInfo,
            restRequestInfo);

        // Only time sync gets an explicit proportion (0.25). System has none set here.
        var lowerRight = factory.VerticalLayout(
            timeSyncInfo.WithProportion(0.25),
            systemInfo);

        // Two tabbed groups stacked vertically. WithActive picks the tab that is selected first in
        // each group: the rate limit chart on top and the rate limit table below.
        var centerTopRow = factory.VerticalLayout(
            factory.Tools(rateLimitChartInfo, rateLimitHistoryInfo).WithActive(rateLimitChartInfo),
            factory.Tools(rateLimitInfo, endpointInfo, bufferInfo).WithActive(rateLimitInfo));

        // The lower-right column takes a 0.45 proportion beside the centre rows.
        var centerSide = factory.HorizontalLayout(
            centerTopRow,
            lowerRight.WithProportion(0.45));

        // The centre block takes 0.75, leaving the rest to the request tabs on the left.
        var rightSection = factory.HorizontalLayout(
            leftSide,
            centerSide.WithProportion(0.75));

        // Fills the root vertically. The internet health area sits beside the 0.85-proportion main
        // section, which gives internet health the smaller share.
        factory.VerticalFill(
            root,
            lowerLeft,
            rightSection.WithProportion(0.85));
    }

    protected override async Task OnClosed()
    {
        // The header is disposed first, while the dashboard is still intact, and only when it
        // implements IDisposable.
        if (HeaderContent is IDisposable disposableHeaderContent)
            disposableHeaderContent.Dispose();

        await base.OnClosed();
    }
}
