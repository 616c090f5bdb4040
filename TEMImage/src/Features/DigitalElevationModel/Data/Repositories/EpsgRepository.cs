/*
 * Reads the EPSG code stored on a project row, either by project id or by the project an inversion
 * run belongs to. The inversion lookup takes two queries: it resolves the run's project id, then
 * reuses the project query.
 */
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Features.DigitalElevationModel.Data.Repositories
{
    /// <summary>
    /// SQLite-backed implementation of <see cref="IEpsgRepository"/>.
    /// </summary>
    public class EpsgRepository : IEpsgRepository
    {
        readonly IDatabaseService _databaseService;

        public EpsgRepository(IDatabaseService databaseService)
        {
            _databaseService = databaseService;
        }

        public async Task<int> GetProjectEpsgAsync(long projectId, CancellationToken ct = default) =>
            await _databaseService.Query<ProjectsTable>()
                .Where(p => p.ProjectId == projectId)
                .Select(p => p.EPSG)
                .FirstOrDefaultAsync(ct);

        public async Task<int> GetInversionEpsgAsync(long inversionId, CancellationToken ct = default)
        {
            // The EPSG code is read from the project row, so the run is first mapped to its owning
            // project id.
            long projectId = await _databaseService.Query<InversionRunTable>()
                .Where(i => i.InversionRunId == inversionId)
                .Select(i => i.ProjectId)
                .FirstOrDefaultAsync(ct);

            // The same cancellation token flows into the second query, so one cancel stops either
            // step.
            return await GetProjectEpsgAsync(projectId, ct);
        }
    }
}
