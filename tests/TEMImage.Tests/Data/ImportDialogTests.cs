using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TEMImage.Features.FileImport.Presentation.ViewModels;
using TEMImage.Features.FileImport.Presentation.Views;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Features.Projects.Presentation.Views;
using TEMImage.Shared.Contracts.DataImport;
using TEMImage.Shared.Contracts.License;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Paths;
using TEMImage.Shared.UI.Pages.Main;
using TEMImage.Shared.Utilities;
using TEMImage.Tests.Results;
using static TEMImage.Tests.Start.ProgramStartTests;

namespace TEMImage.Tests.Data;

/// <summary>
/// A survey folder imported through the import dialog, with the services joined as the program's
/// host joins them and the licence state after a checkout in place of the licence feature's.
/// </summary>
public sealed class ImportDialogTests : IAsyncLifetime
{
    private static readonly DateTime Start = new(2024, 6, 1, 9, 0, 0, DateTimeKind.Utc);
    private readonly TempFolder _folder = new();
    private readonly string[] _savedPaths = [ApplicationPaths.ApplicationFileDirectory, ApplicationPaths.ApplicationSettingsPath];
    private IHost? _host;
    private Window? _mainWindow;

    /// <summary>
    /// Three soundings on line 1 with their station files, the line file and the controller's
    /// settings: the dialog finds the project, instrument and line file, and the import stores the
    /// stations with their line memberships.
    /// </summary>
    [AvaloniaFact]
    public async Task A_survey_folder_imports_through_the_import_dialog()
    {
        var survey = Directory.CreateDirectory(_folder.File("survey")).FullName;
        for (int i = 0; i < 3; i++)
        {
            StbTestFile.Write(Path.Combine(survey, $"L1_S{i + 1}.stb"), Start.AddMinutes(i), 56.0 + i * 0.001, 10.0);
            await File.WriteAllLinesAsync(Path.Combine(survey, $"L1_S{i + 1}.stn"),
                ["Project = Fjord", "Heading = 0", $"Latitude = {56.0 + i * 0.001}", "Longitude = 10.0", "LineNo = 1", $"StationNo = {i + 1}"]);
        }
        await File.WriteAllLinesAsync(Path.Combine(survey, "survey.lin"),
            ["01-06-2024 09:00:00 1 56.0 10.0 ! Start", "01-06-2024 09:05:00 1 56.002 10.0 ! End"]);
        await File.WriteAllTextAsync(Path.Combine(survey, "ControllerSettings.json"),
            """{ "ProjectResources": { "project": "Fjord", "InstrumentType": "tTEM" } }""");
        ApplicationPaths.ApplicationFileDirectory = _folder.Path;
        ApplicationPaths.ApplicationSettingsPath = _folder.File("ApplicationSettings.json");
        // As Program's start runs them before its host is built, which the updater's registration needs.
        Velopack.VelopackApp.Build().Run();
        _host = Host.CreateDefaultBuilder().ConfigureServices(services =>
        {
            services.RegisterThirdPartyDependencies();
            services.RegisterInAppDependencies();
            services.AddSingleton<ILicenseServiceContract>(new ResultsWorkspace.CheckedOutLicence());
        }).Build();
        var services = _host.Services;
        ServiceLocator.SetProvider(services);
        var mainWindow = services.GetRequiredService<MainWindow>();
        _mainWindow = mainWindow;
        mainWindow.DataContext = services.GetRequiredService<MainWindowViewModel>();
        ((TestLifetime)Application.Current!.ApplicationLifetime!).MainWindow = mainWindow;
        mainWindow.Show();
        Assert.True(await services.GetRequiredService<IWorkspaceActionsContract>().CreateWorkspaceAtPathAsync(_folder.File("survey.tiw")));

        await services.GetRequiredService<IImportDialogContract>().ShowAsync(survey);
        var dialog = await WaitForAsync(() => mainWindow.OwnedWindows.OfType<DataImportDialogView>().FirstOrDefault());
        var viewModel = Assert.IsType<DataImportDialogViewModel>(dialog.DataContext);
        await WaitForAsync(() => viewModel.CanImport && viewModel.SelectedFile != null ? viewModel : null);
        Assert.Equal(("Fjord", "tTEM"), (viewModel.ProjectName, viewModel.Instrument));
        // The grown form scrolls inside the window's maximum height; the footer's Import stays within the window.
        Dispatcher.UIThread.RunJobs();
        var import = dialog.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && b.Command == viewModel.ImportFolderCommand);
        var importBounds = new Rect(import.TranslatePoint(default, dialog)!.Value, import.Bounds.Size);
        Assert.True(dialog.Bounds.Contains(importBounds), $"Import at {importBounds}, window {dialog.Bounds}");
        await viewModel.ImportFolderCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(viewModel.IsImportComplete);
        Assert.DoesNotContain(dialog, mainWindow.OwnedWindows);

        var db = services.GetRequiredService<IDatabaseService>();
        var project = Assert.Single(await db.Query<ProjectsTable>().ToListAsync());
        Assert.Equal("Fjord", project.Name);
        Assert.Equal(3, (await db.Query<STBFileTable>().ToListAsync()).Count);
        var stations = await db.Query<StationStackTable>().ToListAsync();
        Assert.NotEmpty(stations);
        Assert.Equal(stations.Select(s => s.StationId).Order(), (await db.Query<LineStationTable>().ToListAsync()).Select(m => m.StationId).Order());
        // The project explorer lists the imported project.
        var explorer = await WaitForAsync(() => mainWindow.GetVisualDescendants().OfType<ProjectExplorerDockHost>().FirstOrDefault());
        await WaitForAsync(() => explorer.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(text => text.Text == "Fjord"));
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var window in _mainWindow?.OwnedWindows.Append(_mainWindow).ToList() ?? [])
            window.Close();
        Dispatcher.UIThread.RunJobs();
        ((TestLifetime)Application.Current!.ApplicationLifetime!).MainWindow = null;
        var explorer = _host?.Services.GetRequiredService<ProjectExplorerViewModel>();
        DisposeMap(_host);
        _host?.Dispose();
        // The project explorer's reloads still under way post to the UI dispatcher when they end,
        // after their debounce delay and one query: they end while this test's dispatcher runs.
        for (var until = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < until; await Task.Delay(20))
            Dispatcher.UIThread.RunJobs();
        if (explorer is not null)
            await WaitForAsync(() => explorer.IsLoadingProjects ? null : explorer);
        ServiceLocator.SetProvider(new ServiceCollection().BuildServiceProvider());
        WeakReferenceMessenger.Default.Reset();
        (ApplicationPaths.ApplicationFileDirectory, ApplicationPaths.ApplicationSettingsPath) = (_savedPaths[0], _savedPaths[1]);
        _folder.Dispose();
    }
}
