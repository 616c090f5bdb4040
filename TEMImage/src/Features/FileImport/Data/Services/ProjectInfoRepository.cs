/*
 * Looks up a project's name and instrument type by project id with two queries. The protocol table
 * is queried only after a non-empty project name is found.
 */
using System.Linq;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Features.FileImport.Data.Services;

public class ProjectInfoRepository : IProjectInfoRepository
{
    private readonly IDatabaseService _databaseService;

    public ProjectInfoRepository(IDatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    public async Task<(string ProjectName, InstrumentType Instrument)> GetProjectInfoAsync(long projectId)
    {
        var name = await _databaseService.Query<ProjectsTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => p.Name)
            .FirstOrDefaultAsync();

        // A missing or empty name returns Unknown without touching the protocol table; the name is
        // passed back as is, so it may be null.
        if (string.IsNullOrEmpty(name))
        {
            return (name, InstrumentType.Unknown);
        }

        // Takes the instrument type from the first protocol row for this project; the query has no
        // ordering, so if several rows exist the choice is not defined here.
        var instrumentType = await _databaseService.Query<ProtocolTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => p.InstrumentType)
            .FirstOrDefaultAsync();

        return (name, instrumentType);
    }
}
