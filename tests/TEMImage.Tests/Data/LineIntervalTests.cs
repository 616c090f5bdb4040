using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Features.FileImport.Data.Services;
using TEMImage.Features.FileImport.Domain.UseCases.Implementations;
using TEMImage.Features.FileImport.Service;
using TEMImage.Features.LineIntervals.Data;
using TEMImage.Features.LineIntervals.Data.Repositories;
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

        Assert.Equal(2, await CreateUseCase(db).ExecuteAsync(projectId, folder.File("lines.lin")));

        var config = Assert.Single(await db.Query<LineConfigTable>().ToListAsync());
        Assert.True(config.IsActive);
        Assert.Equal("lines", config.Name);
        var lines = (await db.Query<LineTable>().ToListAsync()).ToDictionary(l => l.LineId, l => l.LineNumber);
        var raw = (await db.Query<RawDataTable>().ToListAsync()).OrderBy(r => r.UtmTime).ToList();
        Assert.Equal([7, 7, 7, 7, 7, 8, 8, 8, 8, 8], raw.Select(r => lines[r.LineId!.Value]));
        Assert.Equal([0.0, 10, 20, 30, 40, 0, 10, 20, 30, 40], raw.Select(r => r.LineProfileCoordinate!.Value));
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

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CreateUseCase(db).ExecuteAsync(projectId, folder.File("broken.lin")));

        Assert.Contains("Missing End line for line 7", error.Message);
        Assert.Empty(await db.Query<LineConfigTable>().ToListAsync());
        db.Disconnect();
    }
}
