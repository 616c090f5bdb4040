/*
 * Builds a temporary survey database and a dependency-injection container holding the processing
 * features, so tests can run filtering, stacking and reprocessing against real tables. CreateAsync
 * makes the folder and database, builds the container in the constructor and then inserts the
 * survey rows. ProcessAsImportAsync runs the import's processing steps over those rows. The
 * settings file and the database sit in the one temporary folder, which Dispose disposes after the
 * container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TEMImage.Features.BooleanFiltering;
using TEMImage.Features.BulkProcessing.Domain.Interfaces;
using TEMImage.Features.BulkProcessing.Service;
using TEMImage.Features.DataStacking;
using TEMImage.Features.GateProcessing;
using TEMImage.Features.LineIntervals.Data.Repositories;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Features.LineIntervals.Service;
using TEMImage.Features.Projects;
using TEMImage.Features.Reprocessing;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.BarWidth;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Contracts.DataStacking;
using TEMImage.Shared.Contracts.LineIntervals;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Processing;
using TEMImage.Shared.Providers.BarWidth;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;
using TEMImage.Tests.Data;

namespace TEMImage.Tests.Processing;

/// <summary>
/// A workspace holding one tTEM project whose survey crossed two lines, one instrument file a line,
/// with the processing features joined as their registrations join them in the program.
/// </summary>
public sealed class ProcessingWorkspace : IDisposable
{
    /// <summary>Soundings a line; they alternate low and high moment, 2 m apart along the line.</summary>
    public const int SoundingsPerLine = 20;

    /// <summary>Decays as t^-2.5 over the gate centre times, as a smooth sounding does.</summary>
    public static readonly float[] LowMomentDbDt = [1e-6f, 2.789e-7f, 1.203e-7f];
    /// <summary>
    /// Three values, one per gate of the high moment, as for the low moment; BulkProcessingTests
    /// compares flipped stations against these values negated.
    /// </summary>
    public static readonly float[] HighMomentDbDt = [1e-7f, 1.768e-8f, 3.125e-9f];

    /// <summary>
    /// Holds the database file and settings.json; it is disposed last.
    /// </summary>
    private readonly TempFolder _folder;
    private readonly ServiceProvider _services;

    public IDatabaseService Db { get; }
    /// <summary>
    /// Set once by ImportSurveyAsync and zero until then.
    /// </summary>
    public long ProjectId { get; private set; }
    public List<long> FileIds { get; } = [];

    /// <summary>
    /// Private so that CreateAsync, which also inserts the survey, is the only way to get a
    /// workspace.
    /// </summary>
    private ProcessingWorkspace(TempFolder folder, IDatabaseService db)
    {
        _folder = folder;
        Db = db;
        var services = new ServiceCollection();
        services.AddLogging();
        // The single database instance is shared by every service resolved here and by the tests
        // through Db.
        services.AddSingleton(db);
        // Application settings come from settings.json in the temporary folder, with every
        // registered feature setting passed in.
        services.AddSingleton<IAppSettings>(sp => new ApplicationSettingService(
            _folder.File("settings.json"),
            sp.GetRequiredService<ILogger<ApplicationSettingService>>(),
            sp.GetServices<IRegisterdFeatureSettings>()));
        services.RegisterSettings<PlotSectioningSettings>();
        services.AddSingleton<IBarWidthContract, BarWidthProvider>();
        services.AddSingleton<ISectionService, SectionService>();
        services.AddTransient<IProcessingSettingsProvider, ProcessingSettingsProvider>();
        // The line-interval pieces the processing features call; the feature's own registration
        // also wires its dialogs.
        services.AddSingleton<ILineConfigActivationRepository, LineConfigActivationRepository>();
        services.AddSingleton<IDrawnLineRepository, DrawnLineRepository>();
        services.AddSingleton<IRebuildLineMembershipsContract, RebuildLineMembershipsContractAdapter>();
        // Each feature registers itself as it does in the program; bulk processing is added by
        // hand below.
        IFeatureRegistration[] features =
        [
            new ProjectsFeatureRegistration(), new BooleanFilteringFeatureRegistration(),
            new DataStackingFeatureRegistration(), new GateProcessingFeatureRegistration(),
            new ReprocessingFeatureRegistration(),
        ];
        foreach (var feature in features)
            feature.RegisterFeature(services);
        // As BulkProcessingFeatureRegistration registers it beside its window.
        services.AddTransient<IBulkProcessingService, BulkProcessingClient>();
        // Built once; every Get resolves from this provider, so singletons are shared across calls
        // within one workspace.
        _services = services.BuildServiceProvider();
    }

    /// <summary>
    /// Throws if T has no registration.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// The survey as an import leaves it: project, instrument protocol, lines 1 and 2, one file a
    /// line and its raw soundings with no filter reasons yet. High-moment soundings ran at
    /// <paramref name="highMomentCurrent"/> A against a 30 A target.
    /// </summary>
    public static async Task<ProcessingWorkspace> CreateAsync(double highMomentCurrent = 30)
    {
        var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("survey.tiw"));
        var workspace = new ProcessingWorkspace(folder, db);
        // The survey rows are inserted after the container is built; nothing is resolved before
        // that.
        await workspace.ImportSurveyAsync(highMomentCurrent);
        return workspace;
    }

    private async Task ImportSurveyAsync(double highMomentCurrent)
    {
        // A fixed start from which every timestamp is derived: line n starts n minutes later, and
        // its soundings follow one per second.
        var start = new DateTime(2024, 6, 1, 9, 0, 0, DateTimeKind.Utc);
        // EPSG 32632 is WGS 84 / UTM zone 32N, the system of the UtmX and UtmY values written
        // below.
        ProjectId = await Db.InsertAndReturnRowIdAsync(new ProjectsTable { Name = "Fjord", CreatedAt = start, EPSG = 32632 });
        // Three gates per moment, each centre midway between its open and close time; for example,
        // 15e-6 lies between 10e-6 and 20e-6. TargetCurrents holds 3 A for the low moment and 30 A
        // for the high, the currents the raw rows are set against.
        await Db.InsertAsync(new ProtocolTable
        {
            ProjectId = ProjectId, ProtocolHash = "p", ImportedAt = start, InstrumentType = InstrumentType.tTEM,
            LowMomentGateOpenTimes = [10e-6, 20e-6, 30e-6], LowMomentGateCenterTimes = [15e-6, 25e-6, 35e-6],
            LowMomentGateCloseTimes = [20e-6, 30e-6, 40e-6],
            HighMomentGateOpenTimes = [40e-6, 80e-6, 160e-6], HighMomentGateCenterTimes = [60e-6, 120e-6, 240e-6],
            HighMomentGateCloseTimes = [80e-6, 160e-6, 320e-6],
            TargetCurrents = [3, 30], UniStd = 0.02,
        });

        for (int line = 1; line <= 2; line++)
        {
            var lineStart = start.AddMinutes(line);
            // The line ends one second per sounding after it starts.
            var lineId = await Db.InsertAndReturnRowIdAsync(new LineTable
            {
                ProjectId = ProjectId, LineNumber = line, SortOrder = line, LineStartTime = lineStart,
                LineEndTime = lineStart.AddSeconds(SoundingsPerLine), Origin = LineOrigin.File,
            });
            var fileId = await Db.InsertAndReturnRowIdAsync(new STBFileTable
            {
                ProjectId = ProjectId, FileName = $"L{line}.stb", FileHash = $"h{line}", ImportedAt = start,
            });
            FileIds.Add(fileId);
            // Even indices are low moment and odd ones high, so each line gets 10 soundings of
            // each.
            for (int i = 0; i < SoundingsPerLine; i++)
            {
                bool high = i % 2 == 1;
                var time = lineStart.AddSeconds(i);
                await Db.InsertAsync(new RawDataTable
                {
                    ProjectId = ProjectId, FileId = fileId, LineId = lineId,
                    TransmitterMoment = high ? MomentType.High : MomentType.Low, TransmitterOn = true,
                    ReceiverChannel = ChannelType.Channel0, TxCurrent = high ? highMomentCurrent : 3,
                    GpsTime = time, UtmTime = time, GpsLatitude = 56 + line * 0.01, GpsLongitude = 10,
                    UtmX = 500000 + 2 * i, UtmY = 6200000 + 1000 * line,
                    LineProfileCoordinate = 2 * i, GlobalProfileCoordinate = 100 * line + 2 * i,
                    dBdt = [.. high ? HighMomentDbDt : LowMomentDbDt], Std = [0.01f, 0.01f, 0.01f],
                    Filtered = [FilteringReason.None, FilteringReason.None, FilteringReason.None],
                });
            }
        }
    }

    /// <summary>
    /// Filters each file's soundings, stacks them into 10 m stations and filters the stations, in
    /// the order an import runs them.
    /// </summary>
    public async Task ProcessAsImportAsync()
    {
        var filtering = Get<IBooleanFilteringContract>();
        var stacking = Get<IDataStackingImportContract>();
        // Each file is filtered and then stacked before the next file; station filtering runs once
        // over the whole project after all files.
        foreach (var fileId in FileIds)
        {
            await filtering.FilterRawAsync(fileId, "FileImport");
            await stacking.StackFilteredRawData(fileId, soundingDistance: 10, source: "FileImport");
        }
        await filtering.FilterStationAsync(ProjectId, "FileImport");
    }

    /// <summary>
    /// Queries the database on each call, so results reflect the latest processing.
    /// </summary>
    public Task<List<RawDataTable>> RawAsync() => Db.Query<RawDataTable>().Where(r => r.ProjectId == ProjectId).ToListAsync();

    public Task<List<StationStackTable>> StationsAsync() => Db.Query<StationStackTable>().Where(s => s.ProjectId == ProjectId).ToListAsync();

    /// <summary>
    /// The provider goes before the folder that holds its database and settings files.
    /// </summary>
    public void Dispose()
    {
        _services.Dispose();
        _folder.Dispose();
    }
}
