/*
 * Tests for line configurations over a small survey stored in a workspace database. AddSurveyAsync
 * lays down one project with ten soundings. A test then either imports a line file through the
 * chain that CreateUseCase builds, or draws a line through the drawn line repository. It then
 * reads back the configurations, lines, memberships and profile coordinates.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Features.FileImport.Data.Services;
using TEMImage.Features.FileImport.Domain.UseCases.Implementations;
using TEMImage.Features.FileImport.Service;
using TEMImage.Features.LineIntervals.Data;
using TEMImage.Features.LineIntervals.Data.Repositories;
using TEMImage.Features.LineIntervals.Domain.Calculations;
using TEMImage.Features.LineIntervals.Domain.UseCases.Implementations;
using TEMImage.Features.LineIntervals.Service;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;

namespace TEMImage.Tests.Data;

public class LineIntervalTests
{
    private static readonly DateTime Start = new(2024, 6, 1, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>A project with ten raw soundings a second apart, moving 10 m east each.</summary>
    private static async Task<long> AddSurveyAsync(IDatabaseService db)
    {
        // Sounding i sits at UtmX 500000 + 10i and Start + i seconds, so sounding 4 is 40 m east
        // at 09:00:04; GlobalProfileCoordinate repeats that 10i distance. The returned project id
        // scopes every later call.
        var projectId = await db.InsertAndReturnRowIdAsync(new ProjectsTable { Name = "Survey", CreatedAt = Start, EPSG = 32632 });
        var fileId = await db.InsertAndReturnRowIdAsync(new STBFileTable { ProjectId = projectId, FileName = "s.stb", FileHash = "h", ImportedAt = Start });
        for (int i = 0; i < 10; i++)
        {
            await db.InsertAsync(new RawDataTable
            {
                ProjectId = projectId, FileId = fileId, TransmitterMoment = MomentType.Low,
                GpsTime = Start.AddSeconds(i), UtmTime = Start.AddSeconds(i), UtmX = 500000 + 10 * i, UtmY = 6200000,
                GlobalProfileCoordinate = 10 * i, dBdt = [1e-6f], Std = [1e-8f], Filtered = [FilteringReason.None],
            });
        }
        return projectId;
    }

    private static ImportLineFileAsConfigUseCase CreateUseCase(IDatabaseService db)
    {
        var repository = new FileAndDataRepository(db);
        // The line file use case is wrapped in a parse provider and a parser client, and the
        // create-and-activate use case gets its configuration, activation and division pieces;
        // every piece works on the same database the test reads back.
        var parser = new LineFileParserClient(new LineFileParseProvider(new ImportLineFileUseCase(repository)));
        var createAndActivate = new CreateAndActivateLineConfigUseCase(new LineConfigRepository(db),
            new LineConfigActivationRepository(db, NullLogger<LineConfigActivationRepository>.Instance), new LineDivisionTransaction(db));
        return new ImportLineFileAsConfigUseCase(parser, createAndActivate, NullLogger<ImportLineFileAsConfigUseCase>.Instance);
    }

    [Fact]
    public async Task Lines_of_a_line_file_become_the_active_configuration_and_take_their_soundings()
    {
        using var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("w.tiw"));
        var projectId = await AddSurveyAsync(db);
        await File.WriteAllLinesAsync(folder.File("lines.lin"),
        [
            "01-06-2024 09:00:00 7 55.9 9.0 ! Start",
            "01-06-2024 09:00:04 7 55.9 9.0 ! End",
            "01-06-2024 09:00:05 8 55.9 9.0 ! Start",
            "01-06-2024 09:00:09 8 55.9 9.0 ! End",
        ]);

        // The test expects 2, one for each line in the file.
        Assert.Equal(2, await CreateUseCase(db).ExecuteAsync(projectId, folder.File("lines.lin")));

        var config = Assert.Single(await db.Query<LineConfigTable>().ToListAsync());
        Assert.True(config.IsActive);
        // The configuration is named after the file, without its extension.
        Assert.Equal("lines", config.Name);
        var lines = (await db.Query<LineTable>().ToListAsync()).ToDictionary(l => l.LineId, l => l.LineNumber);
        var raw = (await db.Query<RawDataTable>().ToListAsync()).OrderBy(r => r.UtmTime).ToList();
        Assert.Equal([7, 7, 7, 7, 7, 8, 8, 8, 8, 8], raw.Select(r => lines[r.LineId!.Value]));
        Assert.Equal([0.0, 10, 20, 30, 40, 0, 10, 20, 30, 40], raw.Select(r => r.LineProfileCoordinate!.Value));
        // There is one membership row for each of the ten soundings.
        Assert.Equal(10, (await db.Query<RawDataLineMembershipTable>().ToListAsync()).Count);
        db.Disconnect();
    }

    [Fact]
    public async Task A_line_file_with_an_unclosed_line_is_refused_and_nothing_is_stored()
    {
        using var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("w.tiw"));
        var projectId = await AddSurveyAsync(db);
        await File.WriteAllLinesAsync(folder.File("broken.lin"), ["01-06-2024 09:00:00 7 55.9 9.0 ! Start"]);

        // The refusal comes as an exception rather than a count, and its message names the open
        // line.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CreateUseCase(db).ExecuteAsync(projectId, folder.File("broken.lin")));

        Assert.Contains("Missing End line for line 7", error.Message);
        Assert.Empty(await db.Query<LineConfigTable>().ToListAsync());
        db.Disconnect();
    }

    [Fact]
    public async Task A_line_drawn_on_the_map_over_a_project_with_lines_stores_a_drawn_configuration_with_its_stations()
    {
        using var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("w.tiw"));
        var projectId = await AddSurveyAsync(db);
        var lineId = await db.InsertAndReturnRowIdAsync(new LineTable { ProjectId = projectId, LineNumber = 1, LineStartTime = Start, LineEndTime = Start.AddSeconds(9) });
        await db.UpdateAsync<RawDataTable>(r => r.ProjectId == projectId, new { LineId = lineId });
        var raw = (await db.Query<RawDataTable>().ToListAsync()).OrderBy(r => r.UtmTime).ToList();
        // Five stations 20 m apart, each stacked from two soundings of line 1.
        for (int k = 0; k < 5; k++)
        {
            // Station k stacks soundings 2k and 2k+1. Its UtmX of 500005 + 20k lies midway between
            // theirs, so station 0 sits between 500000 and 500010.
            await db.InsertAsync(new StationStackTable
            {
                ProjectId = projectId, FileId = raw[0].FileId, LineId = lineId, StationNumber = k + 1, LineNumber = 1,
                Time = Start.AddSeconds(2 * k), UtmX = 500005 + 20 * k, UtmY = 6200000,
                UsedRawIds = [raw[2 * k].RawDataId, raw[2 * k + 1].RawDataId],
            });
        }

        // The polyline runs 100 m east along UtmY 6200000 from the first sounding's position.
        // originalConfigName names the configuration that the project's existing line is kept
        // under.
        var result = await new DrawnLineRepository(db, NullLogger<DrawnLineRepository>.Instance).AddDrawnLineFromPolylineAsync(
            projectId, "Drawn lines", [new DrawnLineSelector.Vertex(500000, 6200000), new DrawnLineSelector.Vertex(500100, 6200000)],
            5, originalConfigName: "Original");

        var configs = (await db.Query<LineConfigTable>().ToListAsync()).ToDictionary(c => c.Name, c => c.Kind);
        Assert.Equal(LineConfigKind.DrawnOverlapping, configs["Drawn lines"]);
        Assert.Equal(LineConfigKind.ImportedPartition, configs["Original"]);
        Assert.Equal(2, result.LineNumber);
        Assert.Contains(await db.Query<LineTable>().ToListAsync(), l => l.LineNumber == 2 && l.ConfigLineId == result.ConfigLineId);
        var stations = (await db.Query<LineStationTable>().ToListAsync()).Where(m => m.ConfigLineId == result.ConfigLineId).OrderBy(m => m.OrderIndex);
        // Each station's distance from the polyline's start at 500000 gives its coordinate:
        // station k at 500005 + 20k is at 5, 25, 45, 65 and 85.
        Assert.Equal([5.0, 25, 45, 65, 85], stations.Select(m => m.LineProfileCoordinate!.Value));
        var memberships = await db.Query<RawDataLineMembershipTable>().ToListAsync();
        Assert.Equal(10, memberships.Count(m => m.ConfigLineId == result.ConfigLineId));
        // The project's own line is kept, with its stations and soundings, as the original configuration.
        Assert.Equal(10, memberships.Count(m => m.ConfigLineId != result.ConfigLineId));
        Assert.Equal(5, (await db.Query<LineStationTable>().ToListAsync()).Count(m => m.ConfigLineId != result.ConfigLineId));
        db.Disconnect();
    }
}
