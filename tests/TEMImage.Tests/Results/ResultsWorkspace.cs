/*
 * Builds a service host around a processed survey so that inversion, export and map features can
 * run end to end. The processing workspace supplies the database and project. CreateAsync then
 * overwrites the project's protocol with instrument geometry and waveforms. The constructor wires
 * a service provider from the features' own registrations and points the inversion settings at the
 * engine executable. InvertAsync starts a run through the job manager and polls the event system
 * until that run reports an end state. ModelsAsync reads the stored station models of a run. The
 * engine's I/O root is an environment variable of the whole process, so two workspaces alive at
 * once would share it.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Export;
using TEMImage.Features.LupusInversion;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Settings;
using TEMImage.Features.Map.Settings;
using TEMImage.Features.MeanResistivityMaps;
using TEMImage.Features.ModelPlot;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.BarWidth;
using TEMImage.Shared.Contracts.License;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Events.Service;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Providers.BarWidth;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Services.ApplicationVersion;
using TEMImage.Shared.Services.AvaloniaServices;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;
using TEMImage.Tests.Data;
using TEMImage.Tests.Processing;

namespace TEMImage.Tests.Results;

/// <summary>
/// The processed two-line tTEM survey of <see cref="ProcessingWorkspace"/> with the inversion,
/// export and mean-resistivity map features joined as their registrations join them, the Lupus
/// engine stand-in set as the inversion program and run folders in a temporary folder.
/// </summary>
public sealed class ResultsWorkspace : IDisposable
{
    /// <summary>The licence state after a checkout that grants every instrument.</summary>
    public sealed class CheckedOutLicence(bool active = true) : ILicenseServiceContract
    {
        /// <summary>
        /// Every flag follows the constructor argument, so with the default every check reads as
        /// granted.
        /// </summary>
        public bool IsCheckedOut => active;
        public bool IsLicenseActive => active;
        public bool IsSupportActive => active;
        public string CustomerName => "Survey";
        public DateTime SupportExpiry => DateTime.MaxValue;
        public DateTime LicenseExpiry => DateTime.MaxValue;
        /// <summary>
        /// The boxed bool is cast to TPermission, so this only works when the caller asks for bool;
        /// any other type throws InvalidCastException.
        /// </summary>
        public TPermission GetPermission<TPermission>(string permissionName) => (TPermission)(object)active;
        public Task RefreshLicenseStateAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task ShowLicenseDialogAsync() => Task.CompletedTask;
    }

    private readonly ProcessingWorkspace _survey;
    /// <summary>
    /// Holds the engine's run folder and the settings file, and removes them on Dispose.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly ServiceProvider _services;

    public IDatabaseService Db => _survey.Db;
    public long ProjectId => _survey.ProjectId;
    public string Folder => _folder.Path;

    private ResultsWorkspace(ProcessingWorkspace survey, ILicenseServiceContract licence)
    {
        _survey = survey;
        // Set before the provider is built. This value replaces any earlier one for the whole
        // process.
        Environment.SetEnvironmentVariable("LUPUS_IO_ROOT", _folder.File("lupus"));
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpClient();
        services.AddSingleton(survey.Db);
        // The settings file lives in this workspace's temporary folder, so changed settings do not
        // carry over to another workspace.
        services.AddSingleton<IAppSettings>(sp => new ApplicationSettingService(_folder.File("settings.json"),
            sp.GetRequiredService<ILogger<ApplicationSettingService>>(), sp.GetServices<IRegisterdFeatureSettings>()));
        services.AddSingleton<IEventSystem>(new EventSystemService(new WeakReferenceMessenger()));
        services.AddSingleton<IDispatcher, AvaloniaDispatcher>();
        services.AddSingleton(licence);
        services.AddSingleton<IApplicationVersionProvider, ApplicationVersionProvider>();
        services.RegisterSettings<PlotSectioningSettings>();
        services.RegisterSettings<ModelUnitSettings>();
        services.RegisterSettings<BaseMapSettings>();
        services.AddSingleton<IBarWidthContract, BarWidthProvider>();
        services.AddSingleton<ISectionService, SectionService>();
        IFeatureRegistration[] features =
        [
            new LupusInversionFeatureRegistration(), new ExportFeatureRegistration(), new MeanResistivityMapsFeatureRegistration(),
            new ModelPlotFeatureRegistration(),
        ];
        foreach (var feature in features)
            feature.RegisterFeature(services);
        _services = services.BuildServiceProvider();

        // Runs after the provider is built because the setting is resolved from it. The engine
        // path is the executable beside the test assembly, with .exe on Windows. Six layers and
        // five iterations keep the run short.
        Get<ISetting<LupusInversionSettings>>().Modify(settings =>
        {
            settings.LupusInversionPath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "LupusEngine.exe" : "LupusEngine");
            settings.NumberOfLayers = 6;
            settings.MaximumIterations = 5;
            return settings;
        });
    }

    /// <summary>
    /// GetRequiredService throws if the type is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// The survey imported and processed, its instrument geometry as the protocol of a tTEM file
    /// gives it.
    /// </summary>
    public static async Task<ResultsWorkspace> CreateAsync(ILicenseServiceContract? licence = null)
    {
        var survey = await ProcessingWorkspace.CreateAsync();
        // Processing runs before the protocol update, so the update below is what the inversion
        // sees.
        await survey.ProcessAsImportAsync();
        // Every protocol row of the project gets the same transmitter and receiver geometry,
        // filter cut-off and low- and high-moment waveforms.
        await survey.Db.UpdateAsync<ProtocolTable>(p => p.ProjectId == survey.ProjectId, new
        {
            TxXYLength = new[] { 2.0, 4.0 }, TxCoilPosition = new[] { 0.0, 0.0, 0.5 }, RxCoilPosition = new[] { -9.3, 0.0, 0.3 },
            TxCoilArea = 8.0, TxLoopTurns = 1, FilterCutOffs = new[] { 3e5 },
            LowMomentWaveformTime = new List<double> { -1e-4, 0, 2e-6 }, LowMomentWaveformAmplitude = new List<double> { 0, 1, 0 },
            HighMomentWaveformTime = new List<double> { -1e-3, 0, 4e-6 }, HighMomentWaveformAmplitude = new List<double> { 0, 1, 0 },
            LowMomentPeriodTime = 1e-3, HighMomentPeriodTime = 1e-2,
        });
        return new ResultsWorkspace(survey, licence ?? new CheckedOutLicence());
    }

    /// <summary>
    /// Starts an inversion of the whole survey as the inversion dialog does and waits until the
    /// job manager has stored its result and deleted its run files, which it tells of last.
    /// </summary>
    public async Task<long> InvertAsync(string name = "Fjord run")
    {
        var jobs = Get<IInversionJobManager>();
        var events = Get<IEventSystem>();
        // Keyed by inversion id, because progress events may be raised from another thread. Only
        // end states are stored.
        var ended = new ConcurrentDictionary<long, ProcessState>();
        // Subscribed before the run starts, so an end reported at once is not missed.
        events.Subscribe<InversionProgressEvent>(ended, (_, e) =>
        {
            if (e.State is ProcessState.Finished or ProcessState.Failed or ProcessState.Cancelled)
                ended[e.InversionId] = e.State;
        });
        var sections = await Get<ISectionService>().GetProjectSectionsAsync(ProjectId);
        await jobs.StartNewInversion(ProjectId, name, sections.ToList(), Get<ISettingReader<ILupusRunSettings>>().Value);
        // The run is found by name, and Single throws if two runs share it.
        var run = jobs.GetAllInversions().Single(j => j.InversionName == name);
        // Polls at most 600 times at 100 ms, about 60 s. On timeout the id is still returned
        // without an error, so the caller's own checks are what fail.
        for (var waited = 0; waited < 600 && !ended.ContainsKey(run.InversionId); waited++)
            await Task.Delay(100);
        // Unsubscribes with the same dictionary that served as the recipient.
        events.Unsubscribe<InversionProgressEvent>(ended);
        return run.InversionId;
    }

    public Task<List<StationModelTable>> ModelsAsync(long inversionId) =>
        Db.Query<StationModelTable>().Where(m => m.InversionId == inversionId).ToListAsync();

    public void Dispose()
    {
        // The provider is disposed before the survey that owns the database, and the temporary
        // folder goes last.
        _services.Dispose();
        _survey.Dispose();
        _folder.Dispose();
    }
}
