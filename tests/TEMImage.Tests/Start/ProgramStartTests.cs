using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using LicenseServer;
using LicenseSystem.NetAPI.EndPoints;
using Mapsui.UI.Avalonia;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TEMImage.Features.License.Presentation.ViewModels;
using TEMImage.Features.License.Presentation.Views;
using TEMImage.Features.Map.Presentation.Views;
using TEMImage.Features.Projects.Presentation.Views;
using TEMImage.Features.SoundingPlot.Presentation.Views;
using TEMImage.Features.Startup.Presentation.Adapters;
using TEMImage.Features.Startup.Presentation.ViewModels;
using TEMImage.Features.Startup.Presentation.Views;
using TEMImage.Shared.Paths;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Docking;
using TEMImage.Shared.UI.Pages.Main;
using TEMImage.Shared.UI.Plot.SkiaHost;
using TEMImage.Shared.Utilities;

namespace TEMImage.Tests.Start;

/// <summary>
/// The program's start as Program joins it: <c>Program.StartHost</c> (Main up to the desktop
/// lifetime) builds the host, and the App starts its main window from it under the session's
/// desktop lifetime, as <c>StartWithClassicDesktopLifetime</c> has it do. The licence address points at the
/// refusing licence server stand-in and the program's folders at a folder of the test's own.
/// </summary>
public sealed class ProgramStartTests : IAsyncLifetime
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "temimage-start-tests", Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string?> _savedVariables = [];
    private readonly string[] _savedPaths = [ApplicationPaths.ApplicationFileDirectory, ApplicationPaths.ApplicationSettingsPath, ApplicationPaths.LogDirectory];
    private readonly TestLifetime _lifetime = (TestLifetime)Application.Current!.ApplicationLifetime!;
    private WebApplication? _server;
    private IHost? _host;
    private Window? _mainWindow;

    private async Task<IHost> StartHostAsync()
    {
        _server = LicenseServerApp.Build(["--port", "0"]);
        await _server.StartAsync();
        SetVariable(HttpEndPoint.ServerUrlVariable, _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
        SetVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_directory, "config")).FullName);
        SetVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_directory, "data")).FullName);
        ApplicationPaths.ApplicationFileDirectory = Path.Combine(_directory, "config", "TEMImage");
        ApplicationPaths.ApplicationSettingsPath = Path.Combine(ApplicationPaths.ApplicationFileDirectory, "ApplicationSettings.json");
        ApplicationPaths.LogDirectory = Path.Combine(ApplicationPaths.ApplicationFileDirectory, "Logs");

        _host = Program.StartHost([]);
        return _host;
    }

    private void SetVariable(string name, string value)
    {
        _savedVariables.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    internal static async Task<T> WaitForAsync<T>(Func<T?> find) where T : class
    {
        for (var waited = 0; waited < 15_000; waited += 20)
        {
            Dispatcher.UIThread.RunJobs();
            if (find() is { } found)
                return found;
            await Task.Delay(20);
        }

        throw new TimeoutException($"No {typeof(T).Name} appeared.");
    }

    /// <summary>
    /// The App starts from Program's host: its main window with the view model, the menu and the
    /// three dock panes, the welcome dialog over it, and the start's licence check, which finds
    /// no licence and opens the licence dialog.
    /// </summary>
    [AvaloniaFact]
    public async Task Program_host_starts_the_app_with_its_main_window_and_the_licence_dialog()
    {
        await StartHostAsync();

        var app = Assert.IsAssignableFrom<App>(Application.Current);
        app.OnFrameworkInitializationCompleted();
        var mainWindow = Assert.IsType<MainWindow>(_mainWindow = _lifetime.MainWindow);
        Assert.IsType<MainWindowViewModel>(mainWindow.DataContext);
        // The desktop lifetime shows its main window when it starts.
        mainWindow.Show();

        await WaitForAsync(() => _mainWindow!.OwnedWindows.OfType<StartupWelcomeWindow>().FirstOrDefault());
        await WaitForAsync(() => _mainWindow!.OwnedWindows.OfType<LicenseDialogView>().FirstOrDefault());
        var headers = mainWindow.GetVisualDescendants().OfType<MenuItem>().Select(item => item.Header).ToList();
        Assert.Contains(TEMImage.Lang.Resources.Menu_File, headers);
        Assert.Contains(TEMImage.Lang.Resources.Menu_Help, headers);
        // Each dock pane shows its view through the App's data templates.
        await WaitForAsync(() => mainWindow.GetVisualDescendants().OfType<ProjectExplorerDockHost>().FirstOrDefault());
        await WaitForAsync(() => mainWindow.GetVisualDescendants().OfType<PlottingSectionDockViewHost>().FirstOrDefault());
        await WaitForAsync(() => mainWindow.GetVisualDescendants().OfType<MapDockViewHost>().FirstOrDefault());
        // Opening soundings docks the sounding plot pane beside the map, its plot bound to the pane's view model.
        var soundingPlot = _host!.Services.GetRequiredService<ISoundingPlotDockHost>().EnsureSoundingPlotDock();
        var pane = await WaitForAsync(() => mainWindow.GetVisualDescendants().OfType<SoundingPlotView>().FirstOrDefault());
        Assert.Same(((TEMImage.Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel)soundingPlot).PlotModel, pane.GetVisualDescendants().OfType<SkiaPlotView>().Single().Model);
    }

    /// <summary>
    /// Once the welcome dialog is left by continuing, the main window is enabled and no longer
    /// covered and the dialog's decision is to go on, while the start still waits on the licence
    /// check; closing the licence dialog without a licence ends the start and asks the program to
    /// shut down.
    /// </summary>
    [AvaloniaFact]
    public async Task Startup_orchestrator_leaves_the_main_window_enabled_after_the_welcome_dialog_and_ends_without_a_licence()
    {
        var services = (await StartHostAsync()).Services;
        var mainWindow = services.GetRequiredService<MainWindow>();
        _mainWindow = mainWindow;
        mainWindow.DataContext = services.GetRequiredService<MainWindowViewModel>();
        _lifetime.MainWindow = mainWindow;
        mainWindow.Show();
        var shutdownRequests = _lifetime.ShutdownRequests;
        var overlay = mainWindow.FindControl<Border>("StartupModalOverlay")!;

        var start = services.GetRequiredService<StartupOrchestrator>().RunAsync(mainWindow, shouldOpenStartupDialog: true);
        var welcome = await WaitForAsync(() => _mainWindow!.OwnedWindows.OfType<StartupWelcomeWindow>().FirstOrDefault());
        var licenceDialog = await WaitForAsync(() => _mainWindow!.OwnedWindows.OfType<LicenseDialogView>().FirstOrDefault());
        Assert.True(overlay.IsVisible);

        var decision = welcome.WaitForDecisionAsync();
        Assert.IsType<StartupWelcomeViewModel>(welcome.DataContext).ContinueWithoutDatabaseCommand.Execute(null);
        await WaitForAsync(() => _mainWindow!.OwnedWindows.Contains(welcome) ? null : welcome);
        // Continuing without a database goes on to the main window rather than ending the program.
        Assert.True(await decision);
        Assert.True(mainWindow.IsEnabled);
        Assert.False(overlay.IsVisible);
        Assert.False(start.IsCompleted);

        Assert.IsType<LicenseDialogViewModel>(licenceDialog.DataContext).CloseCommand.Execute(null);
        Assert.False(await start.WaitAsync(TimeSpan.FromSeconds(15)));
        Assert.True(_lifetime.ShutdownRequests > shutdownRequests);
    }

    /// <summary>
    /// Disposes the map of the program's map view, whose basemap tile fetches would otherwise still
    /// reach the UI dispatcher after the test, while the next test's is being set up.
    /// </summary>
    internal static void DisposeMap(IHost? host)
    {
        foreach (var control in host?.Services.GetRequiredService<MapShellView>().GetLogicalDescendants().OfType<MapControl>() ?? [])
            control.Map.Dispose();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var window in _mainWindow?.OwnedWindows.Append(_mainWindow).ToList() ?? [])
            window.Close();
        // The App holds the main window's close back while it checks the licence in at the licence
        // server: the server and the folders stay until that is done and the window has closed.
        if (_mainWindow is not null)
            await WaitForAsync(() => _mainWindow.IsVisible ? null : _mainWindow);
        Dispatcher.UIThread.RunJobs();
        _lifetime.MainWindow = null;
        DisposeMap(_host);
        _host?.Dispose();
        // Later tests find no program host through the service locator or Program (whose host each
        // later test's App would start its main window and features from), as before this start.
        ServiceLocator.SetProvider(new ServiceCollection().BuildServiceProvider());
        typeof(Program).GetProperty(nameof(Program.AppHost))!.SetValue(null, null);
        // Nor do the start's feature services, still alive until collected, hear later tests' events
        // on the process-wide messenger the program's event system sends on.
        WeakReferenceMessenger.Default.Reset();
        NLog.LogManager.Configuration = null;
        if (_server is not null)
            await _server.DisposeAsync();
        (ApplicationPaths.ApplicationFileDirectory, ApplicationPaths.ApplicationSettingsPath, ApplicationPaths.LogDirectory) = (_savedPaths[0], _savedPaths[1], _savedPaths[2]);
        foreach (var (name, value) in _savedVariables)
            Environment.SetEnvironmentVariable(name, value);
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }
}
