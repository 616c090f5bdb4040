/*
 * Runs inversions on a results workspace and checks what is stored: layered models per station,
 * run records with input, output and progress, deletion of runs, the sweep of expired run files
 * and the refusal without a licence. Each test builds its own workspace and reads back through
 * database queries or the job manager interfaces.
 */
using TEMImage.Features.LupusInversion.Domain.Exceptions;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;

namespace TEMImage.Tests.Results;

/// <summary>Runs one at a time: the inversion run folder is set for the whole process.</summary>
[Collection(nameof(ResultsWorkspace))]
public class InversionTests
{
    [Fact]
    public async Task An_inversion_runs_through_the_engine_and_stores_one_layered_model_a_station()
    {
        using var ws = await ResultsWorkspace.CreateAsync();

        var inversionId = await ws.InvertAsync();

        var stations = await ws.Db.Query<StationStackTable>().Where(s => s.ProjectId == ws.ProjectId).ToListAsync();
        var models = await ws.ModelsAsync(inversionId);
        // Both moments of a station are inverted together into one model.
        Assert.Equal(stations.Select(s => (s.LineNumber, s.StationNumber)).Distinct().Count(), models.Count);
        Assert.All(models, m =>
        {
            // Six resistivities with five thicknesses: the last layer has no thickness.
            Assert.Equal(6, m.Resistivities.Count);
            Assert.Equal(5, m.Thicknesses.Count);
            Assert.All(m.Resistivities, r => Assert.InRange(r, 0.1, 1e5));
            Assert.True(m.DOI > 0);
        });
        var run = await ws.Db.Query<InversionRunTable>().Where(r => r.InversionRunId == inversionId).FirstOrDefaultAsync();
        Assert.NotEmpty(run!.InversionInput);
        Assert.NotEmpty(run.InversionOutput);
        // The engine's iteration log is kept with the run and read back as its progress.
        var progress = await ws.Get<IInversionJobManager>().LoadStoredProgressAsync(inversionId);
        Assert.NotEmpty(progress!.IterationMetrics);
    }

    [Fact]
    public async Task Deleting_inversions_removes_their_runs_and_models()
    {
        using var ws = await ResultsWorkspace.CreateAsync();
        var first = await ws.InvertAsync("first");
        var second = await ws.InvertAsync("second");

        // Only the first run is removed; the second must keep its models and stay listed, both in
        // the run table and by the job manager.
        await ws.Get<IInversionJobManagerContract>().RemoveJobsAsync([first]);

        Assert.Empty(await ws.ModelsAsync(first));
        Assert.NotEmpty(await ws.ModelsAsync(second));
        Assert.Equal([second], await ws.Db.Query<InversionRunTable>().Select(r => r.InversionRunId).ToListAsync());
        Assert.Equal([second], ws.Get<IInversionJobManagerContract>().GetAllInversions().Select(j => j.InversionId));
    }

    [Fact]
    public async Task Expired_run_files_are_swept_and_other_files_in_their_run_folder_are_kept()
    {
        using var ws = await ResultsWorkspace.CreateAsync();
        var paths = ws.Get<IInversionPaths>();
        // Thirty days back, well past the seven-day limit given to the sweep.
        var monthAgo = DateTime.UtcNow.AddDays(-30);
        var output = paths.GetOutputPath("old run", monthAgo);
        paths.EnsureRunFolder("old run");
        var notes = Path.Combine(paths.GetRunFolderPath("old run"), "notes.txt");
        foreach (var file in new[] { output, notes })
        {
            File.WriteAllText(file, "");
            // Both files and then the folder are back-dated, so the whole run looks expired to the
            // sweep; even so, only the output file is expected to go.
            File.SetLastWriteTimeUtc(file, monthAgo);
        }
        Directory.SetLastWriteTimeUtc(paths.GetRunFolderPath("old run"), monthAgo);

        paths.CleanupExpiredRunFolders(TimeSpan.FromDays(7));

        Assert.False(File.Exists(output));
        Assert.True(File.Exists(notes));
    }

    [Fact]
    public async Task Without_an_active_licence_no_inversion_is_started()
    {
        // The licence is checked out as inactive, so the job manager must refuse the start.
        using var ws = await ResultsWorkspace.CreateAsync(new ResultsWorkspace.CheckedOutLicence(active: false));

        var refusal = await Assert.ThrowsAsync<InversionInstrumentNotLicensedException>(() =>
            ws.Get<IInversionJobManager>().StartNewInversion(ws.ProjectId, "refused", [], ws.Get<ISettingReader<ILupusRunSettings>>().Value));

        // The refusal names the project's instrument, tTEM here.
        Assert.Equal(InstrumentType.tTEM, refusal.InstrumentType);
        // No run row is written when the start is refused.
        Assert.Empty(await ws.Db.Query<InversionRunTable>().ToListAsync());
    }
}
