/*
 * Builds a dependency-injection container holding the plot features over a processed survey, from
 * which plot tests resolve view models and services. CreateAsync creates the processing workspace,
 * runs its import processing, builds the container around its database, and then stores one
 * inversion run with a model for each station, so plots find both data and models. The container
 * also supplies what the plot features ask for but do not register themselves: a settings service
 * writing to a temp file, shared UI services, line-interval repositories, a dock host, a window
 * factory, and one object answering the inversion contracts from the database.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TEMImage.Features.AuxPlot;
using TEMImage.Features.BooleanFiltering;
using TEMImage.Features.DataPlot;
using TEMImage.Features.DataStacking;
using TEMImage.Features.GateProcessing;
using TEMImage.Features.LineIntervals.Data.Repositories;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Features.LineIntervals.Service;
using TEMImage.Features.Model1dWindow;
using TEMImage.Features.ModelPlot;
using TEMImage.Features.PlotBounds;
using TEMImage.Features.ProfilePlot;
using TEMImage.Features.Projects;
using TEMImage.Features.SingleSounding;
using TEMImage.Features.SoundingPlot;
using TEMImage.Features.Workspace;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.BarWidth;
using TEMImage.Shared.Contracts.LineIntervals;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Contracts.Plotting;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Events.Service;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Processing;
using TEMImage.Shared.Providers.BarWidth;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Services.AvaloniaServices;
using TEMImage.Shared.Services.AxisSync;
using TEMImage.Shared.Services.CursorSync;
using TEMImage.Shared.Services.Dialogs;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Services.ProjectSelection;
using TEMImage.Shared.ThemeResources;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Plot;
using TEMImage.Shared.UI.Settings;
using TEMImage.Shared.UI.Views.ProcessingSection;
using TEMImage.Tests.Data;
using TEMImage.Tests.Processing;

namespace TEMImage.Tests.Plots;

/// <summary>
/// A processed survey (two lines of raw soundings stacked into stations) with one inversion of its
/// stations, and the plot features joined as the program's registrations join them.
/// </summary>
public sealed class PlotWorkspace : IDisposable
{
    /// <summary>
    /// Temporary folder for the settings file, disposed last, after the services that write to it.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly ServiceProvider _services;

    public ProcessingWorkspace Survey { get; }
    /// <summary>
    /// The project id narrowed to int, for APIs that take an int.
    /// </summary>
    public int ProjectId => (int)Survey.ProjectId;
    /// <summary>
    /// Set by InvertAsync, and zero until CreateAsync has finished.
    /// </summary>
    public long InversionRunId { get; private set; }

    private PlotWorkspace(ProcessingWorkspace survey)
    {
        Survey = survey;
        var services = new ServiceCollection();
        services.AddLogging();
        // The survey's own database instance is shared, so rows written by the survey or by
        // InvertAsync are seen by every feature.
        services.AddSingleton(survey.Db);
        // The settings service collects the IRegisterdFeatureSettings entries added by
        // RegisterSettings and by the feature registrations below.
        services.AddSingleton<IAppSettings>(sp => new ApplicationSettingService(
            _folder.File("settings.json"),
            sp.GetRequiredService<ILogger<ApplicationSettingService>>(),
            sp.GetServices<IRegisterdFeatureSettings>()));
        // The shared services the plots use, as the program's shared registration adds them.
        services.RegisterSettings<KeyboardShortcutSettings>();
        services.RegisterSettings<PlotSectioningSettings>();
        services.RegisterSettings<ModelUnitSettings>();
        services.AddSingleton<ISectionService, SectionService>();
        services.AddSingleton<IDispatcher, AvaloniaDispatcher>();
        services.AddSingleton<IMessageDialog, AvaloniaMessageDialog>();
        // Resolving this needs Application.Current to be set when a service first asks for it.
        services.AddSingleton(_ => Avalonia.Application.Current!);
        services.AddSingleton<IResourceResolver, ResourceResolver>();
        services.AddSingleton<IOxyResourceResolver, OxyResourceResolver>();
        services.AddSingleton<IPlotStyler, PlotStyler>();
        services.AddSingleton<IColorScaleViewModel, ColorScaleViewModel>();
        services.AddSingleton<IEventSystem, EventSystemService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IBarWidthContract, BarWidthProvider>();
        services.AddSingleton<IProjectSelectionService, ProjectSelectionService>();
        services.AddTransient<IProcessingSettingsProvider, ProcessingSettingsProvider>();
        services.AddSingleton<IAxisSyncGroupFactory, AxisSyncGroupFactory>();
        // A single axis sync group and a single cursor sync group are created from their factories
        // and shared by every service that asks for one.
        services.AddSingleton(sp => sp.GetRequiredService<IAxisSyncGroupFactory>().CreateGroup());
        services.AddSingleton<ICursorSyncGroupFactory, CursorSyncGroupFactory>();
        services.AddSingleton(sp => sp.GetRequiredService<ICursorSyncGroupFactory>().CreateGroup());
        services.AddSingleton<ProcessingSectionFactory>();
        services.AddSingleton<PlottingWindowManager>();
        // The line-interval pieces the processing features call, as the processing tests join them.
        services.AddSingleton<ILineConfigActivationRepository, LineConfigActivationRepository>();
        services.AddSingleton<IDrawnLineRepository, DrawnLineRepository>();
        services.AddSingleton<IRebuildLineMembershipsContract, RebuildLineMembershipsContractAdapter>();
        IFeatureRegistration[] features =
        [
            new ProjectsFeatureRegistration(), new WorkspaceFeatureRegistration(), new BooleanFilteringFeatureRegistration(),
            new DataStackingFeatureRegistration(), new GateProcessingFeatureRegistration(), new DataPlotFeatureRegistration(),
            new AuxPlotFeatureRegistration(), new ModelPlotFeatureRegistration(), new SoundingPlotFeatureRegistration(),
            new SingleSoundingFeatureRegistration(), new Model1dWindowFeatureRegistration(), new PlotBoundsFeatureRegistration(),
            new ProfilePlotFeatureRegistration(),
        ];
        // If two registrations add the same service type, the later one wins when it is resolved.
        foreach (var feature in features)
            feature.RegisterFeature(services);
        // The main window's dock is another helper's part, not built yet: this host hands out the
        // sounding plot the program registers, as the open dock does.
        services.AddSingleton<ISoundingPlotDockHost, OpenSoundingPlotDock>();
        // Dialogs are owned by the main window, also not built yet: a plain window stands in.
        services.AddSingleton<Func<Avalonia.Controls.Window>>(_ => () => MainWindow);
        // The inversion feature is not built yet either; the plots ask for its data-fit and
        // properties dialog only when the user opens them.
        services.AddSingleton<UnbuiltInversionFeature>();
        // One UnbuiltInversionFeature singleton answers all four contracts, because each
        // registration forwards to the same instance.
        services.AddSingleton<IInversionDataFitContract>(sp => sp.GetRequiredService<UnbuiltInversionFeature>());
        services.AddSingleton<IInversionPropertiesDialogContract>(sp => sp.GetRequiredService<UnbuiltInversionFeature>());
        services.AddSingleton<IModelNodeDataContract>(sp => sp.GetRequiredService<UnbuiltInversionFeature>());
        services.AddSingleton<ILupusDialogContract>(sp => sp.GetRequiredService<UnbuiltInversionFeature>());
        _services = services.BuildServiceProvider();
    }

    /// <summary>
    /// Created with the workspace and returned by the registered window factory each time a dialog
    /// owner is needed.
    /// </summary>
    public Avalonia.Controls.Window MainWindow { get; } = new();

    /// <summary>
    /// Throws if the type is not registered in the container.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public static async Task<PlotWorkspace> CreateAsync()
    {
        var survey = await ProcessingWorkspace.CreateAsync();
        // Import processing stacks the raw soundings into stations, and InvertAsync reads those
        // stations, so it must run afterwards.
        await survey.ProcessAsImportAsync();
        var workspace = new PlotWorkspace(survey);
        await workspace.InvertAsync();
        return workspace;
    }

    /// <summary>
    /// One three-layer model a station, as an inversion run stores its result: 100, 20 and 500 Ωm
    /// over 10 and 30 m.
    /// </summary>
    private async Task InvertAsync()
    {
        var db = Survey.Db;
        // The run row is inserted first, so its row id can be stored as InversionId on each model;
        // input is an empty JSON object, and output and log are empty.
        InversionRunId = await db.InsertAndReturnRowIdAsync(new InversionRunTable
        {
            ProjectId = Survey.ProjectId, InversionRunName = "Run 1", InversionRunCreateAt = DateTime.UtcNow,
            InversionRunFinishedAt = DateTime.UtcNow, InversionInput = Encoding.UTF8.GetBytes("{}"), InversionOutput = [], InversionLog = [],
        });
        // One model a station, from its low- and high-moment stacks together.
        foreach (var stacks in (await Survey.StationsAsync()).GroupBy(s => (s.LineNumber, s.StationNumber)))
        {
            // Position, profile coordinates, line and time come from the group's first stack,
            // while UsedStations lists the ids of every stack in it, for example two for a station
            // with low- and high-moment stacks.
            var station = stacks.First();
            // Every model gets the same layers, elevation 20, DOI 60 and data fit 1.1, so plot
            // tests can predict their values.
            await db.InsertAsync(new StationModelTable
            {
                ProjectId = Survey.ProjectId, InversionId = InversionRunId, LineId = station.LineId,
                StationNumber = station.StationNumber, LineNumber = station.LineNumber,
                LineProfileCoordinate = station.LineProfileCoordinate, GlobalProfileCoordinate = station.GlobalProfileCoordinate,
                UtmX = station.UtmX, UtmY = station.UtmY, Elevation = 20, UsedStations = stacks.Select(s => s.StationId).ToList(),
                Resistivities = [100, 20, 500], Thicknesses = [10, 30], DOI = 60, DataFit = 1.1, Time = station.Time,
            });
        }
    }

    /// <summary>
    /// Always reports the dock as open and returns the sounding plot host view model from the
    /// container, for both the ensure call and the try call.
    /// </summary>
    private sealed class OpenSoundingPlotDock(IServiceProvider services) : ISoundingPlotDockHost
    {
        public bool IsSoundingPlotDockOpen => true;
        public ISoundingPlotHostViewModel EnsureSoundingPlotDock() => services.GetRequiredService<ISoundingPlotHostViewModel>();
        public ISoundingPlotHostViewModel? TryGetOpenSoundingPlotHost() => EnsureSoundingPlotDock();
    }

    /// <summary>Reads the stored runs and models the way the inversion feature hands them out.</summary>
    private sealed class UnbuiltInversionFeature(IDatabaseService db) : IInversionDataFitContract, IInversionPropertiesDialogContract, IModelNodeDataContract, ILupusDialogContract
    {
        /// <summary>
        /// The dialog calls and the members after the two read methods throw NotSupportedException;
        /// only the run list and the model coordinates are answered.
        /// </summary>
        public Task ShowAsync(long projectId) => throw new NotSupportedException();
        public void Show(long projectId) => throw new NotSupportedException();
        /// <summary>
        /// Returns the stored runs of every project, each with the fourth field set to true and
        /// with its own sort order.
        /// </summary>
        public async Task<IReadOnlyList<InversionRunInfoDto>> GetAllInversionRunsAsync(CancellationToken ct = default)
            => (await db.Query<InversionRunTable>().ToListAsync(ct))
                .Select(r => new InversionRunInfoDto(r.InversionRunId, r.ProjectId, r.InversionRunName, true, r.InversionRunCreateAt, r.SortOrder))
                .ToList();

        /// <summary>
        /// Only models of the given run are returned, and each coordinate is tagged with EPSG
        /// 32632.
        /// </summary>
        public async Task<IReadOnlyList<ModelCoordinateDto>> GetModelCoordinatesForInversionAsync(long inversionRunId, CancellationToken ct = default)
            => (await db.Query<StationModelTable>().Where(m => m.InversionId == inversionRunId).ToListAsync(ct))
                .Select(m => new ModelCoordinateDto(m.ModelId, m.InversionId, m.UtmX, m.UtmY, m.UtmZ, m.LineNumber, m.StationNumber, 32632))
                .ToList();

        public Task<int> GetModelCountForInversionAsync(long inversionRunId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> RenameInversionRunAsync(long inversionRunId, string newName, CancellationToken ct = default) => throw new NotSupportedException();
        public IDisposable SubscribeToInversionRunChanges(Action handler) => throw new NotSupportedException();
        public Task<InversionModelDataFitDto> GetModelDataFitAsync(long modelId, CancellationToken ct = default) => throw new NotSupportedException();
    }

    public void Dispose()
    {
        // The test's windows are closed, and the work they queued run, while their services are still there.
        foreach (var window in ((TestLifetime)Avalonia.Application.Current!.ApplicationLifetime!).Windows.ToList())
            window.Close();
        // RunJobs runs the work queued on the UI thread now, instead of leaving it for later.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The services are disposed before the survey whose database they hold, and the settings
        // folder goes last.
        _services.Dispose();
        Survey.Dispose();
        _folder.Dispose();
    }
}
