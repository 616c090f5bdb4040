/*
 * Checks legacy workspace support against the file LegacyTestWorkspace writes. The detector must
 * tell a legacy file from an empty one and from a current workspace. The migration repository must
 * carry the project, specs, raw stacks, station and model into a new workspace within one
 * committed transaction, which the test then reads back.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Features.Workspace.Data.Legacy;
using TEMImage.Shared.Database.Detection;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;

namespace TEMImage.Tests.Data;

public class LegacyWorkspaceTests
{
    [Fact]
    public async Task A_legacy_workspace_is_told_apart_from_current_and_empty_files()
    {
        using var folder = new TempFolder();
        LegacyTestWorkspace.Write(folder.File("old.tei"));
        // A zero-byte file, which the detector has to report as empty rather than as legacy or
        // current.
        await File.Create(folder.File("empty.tiw")).DisposeAsync();
        (await TestDatabase.CreateWorkspaceAsync(folder.File("current.tiw"))).Disconnect();
        var detector = new SqliteLegacyWorkspaceDetector();

        var legacy = await detector.DetectAsync(folder.File("old.tei"));

        Assert.Equal(WorkspaceFormat.Legacy, legacy.Format);
        Assert.Contains("RawStackData", legacy.MatchedLegacyTables);
        Assert.Equal(WorkspaceFormat.Empty, (await detector.DetectAsync(folder.File("empty.tiw"))).Format);
        Assert.Equal(WorkspaceFormat.Current, (await detector.DetectAsync(folder.File("current.tiw"))).Format);
    }

    /// <summary>
    /// The steps of the legacy import that follow its licence check: the legacy file is read and
    /// written into a new workspace in one transaction.
    /// </summary>
    [Fact]
    public async Task A_legacy_workspace_is_written_into_a_new_workspace_with_its_raw_data_stations_and_models()
    {
        using var folder = new TempFolder();
        LegacyTestWorkspace.Write(folder.File("old.tei"));
        var legacy = await new LegacyDatabaseReader().ReadAsync(folder.File("old.tei"));
        string target = folder.File("new.tiw");
        // The target exists as an empty file before the repository connects to it.
        await File.Create(target).DisposeAsync();
        var db = TestDatabase.Create();
        var repository = new LegacyMigrationRepository(db, NullLogger<LegacyMigrationRepository>.Instance);

        Assert.False((await repository.ConnectAsync(target)).IsError);
        // The block commits and disposes the transaction before the checks read the target through
        // db.
        await using (var transaction = await repository.StartTransactionAsync("Test"))
        {
            var result = await repository.InsertLegacyWorkspaceAsync(legacy, InstrumentType.tTEM, target, "Test");
            Assert.True(result.StationsImported);
            await transaction.CommitAsync();
        }

        var project = Assert.Single(await db.Query<ProjectsTable>().ToListAsync());
        Assert.Equal("Fjord survey", project.Name);
        // EPSG 32632 is WGS 84 / UTM zone 32N, the zone and northern band that the legacy specs
        // give.
        Assert.Equal(32632, project.EPSG);
        var protocol = Assert.Single(await db.Query<ProtocolTable>().ToListAsync());
        Assert.Equal(InstrumentType.tTEM, protocol.InstrumentType);
        // The low- and high-moment target currents come from the specs' LM and HM target currents,
        // 3 and 30.
        Assert.Equal([3.0, 30.0], protocol.TargetCurrents);
        var raw = await db.Query<RawDataTable>().ToListAsync();
        Assert.Equal(4, raw.Count);
        Assert.Equal(2, raw.Count(r => r.TransmitterMoment == MomentType.High));
        var line = Assert.Single(await db.Query<LineTable>().ToListAsync());
        Assert.All(raw, r => Assert.Equal(line.LineId, r.LineId));
        var stations = await db.Query<StationStackTable>().ToListAsync();
        // The one legacy station row holds both moments, and it becomes one station row per
        // moment.
        Assert.Equal(2, stations.Count);
        // The high moment's in-use flags [1,0] become None for the first gate and
        // NotUsedDueToOtherSelectedGates for the second.
        Assert.Equal([FilteringReason.None, FilteringReason.NotUsedDueToOtherSelectedGates], stations.Single(s => s.TransmitterMoment == MomentType.High).Filtered);
        Assert.Equal(12, stations[0].Elevation);
        var model = Assert.Single(await db.Query<StationModelTable>().ToListAsync());
        Assert.Equal([20.0, 200.0], model.Resistivities);
        // The single legacy thickness of 15 gives one layer boundary at depth 15.
        Assert.Equal([15.0], model.Depths);
        // The model sits on its station, on the line and on the survey's global profile.
        Assert.Equal(10, model.LineProfileCoordinate);
        Assert.Equal(510, model.GlobalProfileCoordinate);
        // Closes the test database's connection to the new workspace.
        db.Disconnect();
    }
}
