using CommunityToolkit.Mvvm.DependencyInjection;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Serializer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.Views.Services.Platform;

namespace MITEVEX.Core.ViewModels.Tests;

/// <summary>
/// What a widget shows; it records the lifetime calls it gets.
/// </summary>
public sealed class RecordingContent : IDockableContent
{
    public List<string> Calls { get; } = [];

    public Task InitializeAsync() => Record("initialize");

    public Task StartAsync() => Record("start");

    public Task StopAsync() => Record("stop");

    private Task Record(string call)
    {
        Calls.Add(call);
        return Task.CompletedTask;
    }
}

public sealed class AlphaWidget(RecordingContent content) : WidgetViewModel<RecordingContent>(content, "Alpha");

public sealed class BetaWidget(RecordingContent content) : WidgetViewModel<RecordingContent>(content, "Beta");

/// <summary>
/// A user dashboard offering two widgets, Alpha alone in its default layout.
/// </summary>
public sealed class TestDashboard(IServiceProvider provider)
    : UserDashboardBaseViewModel(provider, DashboardType.InstrumentLink, "Dashboard", "iconDashboard")
{
    public DashboardFactory Factory => _factory;

    protected override string ResetConfirmationMessage => string.Empty;

    protected override void InitialiseWidgetInformation(IList<WidgetInfoViewModel> widgetInfo)
    {
        widgetInfo.Add(new WidgetInfoViewModel<AlphaWidget>("Alpha", "Alpha"));
        widgetInfo.Add(new WidgetInfoViewModel<BetaWidget>("Beta", "Beta"));
    }

    protected override void ConfigureDefaultLayout(IFactory factory, IDock root, IReadOnlyDictionary<Type, WidgetInfoViewModel> widgetCatalog) =>
        factory.HorizontalFill(root, factory.Tools(widgetCatalog[typeof(AlphaWidget)]));
}

/// <summary>
/// The program's main layout in small: one document dock holding the dashboard, so the dashboard
/// gets its lifetime from the factory as it does in the program.
/// </summary>
public sealed class ShellFactory(IServiceProvider provider, IDockable document) : DockFactoryBase(provider, () => Guid.Empty)
{
    protected override IRootDock CreateRootLayout()
    {
        var documents = new DocumentDock { VisibleDockables = CreateList(document), ActiveDockable = document };
        var root = CreateRootDock();
        root.VisibleDockables = CreateList<IDockable>(documents);
        root.ActiveDockable = documents;
        return root;
    }
}

public static class Dashboards
{
    private static readonly object Gate = new();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IServiceProvider, string> LayoutFolders = new();

    public static string LayoutFolder(this IServiceProvider services) => LayoutFolders.TryGetValue(services, out var folder) ? folder : throw new InvalidOperationException();

    /// <summary>
    /// The services a dashboard takes from the program, its layouts and templates kept in a
    /// folder of their own.
    /// </summary>
    public static IServiceProvider CreateServices(string layoutFolder)
    {
        lock (Gate)
        {
            AvaloniaPlatformServices.Initialize();
            try
            {
                Ioc.Default.ConfigureServices(new ServiceCollection().AddSingleton<ILogger>(NullLogger.Instance).BuildServiceProvider());
            }
            catch (InvalidOperationException)
            {
                // Configured by an earlier test.
            }
        }

        var services = new ServiceCollection()
            .AddSingleton<IDockSerializer, DockSerializer>()
            .AddSingleton<DockLayoutManager>()
            .AddSingleton<DashboardTemplateManager>()
            .AddTransient<RecordingContent>()
            .AddTransient<AlphaWidget>()
            .AddTransient<BetaWidget>()
            .BuildServiceProvider();
        services.GetRequiredService<DockLayoutManager>().Initialise(layoutFolder);
        LayoutFolders.Add(services, layoutFolder);
        services.GetRequiredService<DashboardTemplateManager>().Initialize(layoutFolder, "templates.json").GetAwaiter().GetResult();
        return services;
    }

    /// <summary>
    /// Opens the dashboard in a shell layout and waits until its widgets are in place.
    /// </summary>
    public static async Task<TestDashboard> OpenAsync(IServiceProvider services, bool canUseLayoutTemplates = false, Guid? layoutId = null)
    {
        var dashboard = new TestDashboard(services) { CanUseLayoutTemplates = canUseLayoutTemplates };
        if (layoutId is { } id)
        {
            dashboard.SetLayoutId(id);
        }

        var shell = new ShellFactory(services, dashboard);
        shell.InitLayout(shell.CreateLayout()!);
        await Until(() => dashboard.IsDashboardInitialized && dashboard.GetWidgets().All(w => w is not WidgetInfoViewModel));
        return dashboard;
    }

    /// <summary>
    /// Lets the dispatcher run posted work until the condition holds.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }

        Assert.True(condition());
    }
}
