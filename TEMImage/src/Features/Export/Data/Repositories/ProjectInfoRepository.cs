/*
 * Reads export metadata for projects and inversion runs through the database service. Each method
 * builds one query over a table type and projects the first matching row into a domain object or a
 * scalar. Protocol rows, keyed by project id, supply the geometry, waveform, gate time, filter and
 * instrument data. Project rows supply names and EPSG codes, and inversion-run rows supply names
 * and the id of the owning project. Lookups that start from an inversion first resolve that
 * project id, then query project or protocol data with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Data.Repositories;

public class ProjectInfoRepository : IProjectInfoRepository
{
    private readonly IDatabaseService _databaseService;

    public ProjectInfoRepository (IDatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    public async Task<GeometryInfo> GetGeometryInfoAsync(long projectId)
    {
        // Geometry comes from fixed array positions: loop X and Y are indices 0 and 1 of
        // TxXYLength, loop Z is index 2 of TxCoilPosition, and the receiver X is index 0 of
        // RxCoilPosition. TxXYLength therefore needs at least two elements and TxCoilPosition at
        // least three.
        return await _databaseService.Query<ProtocolTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => new GeometryInfo
            {
                LoopX = p.TxXYLength[0],
                LoopY = p.TxXYLength[1],
                LoopZ = p.TxCoilPosition[2],
                LoopArea = p.TxCoilArea,
                LoopTurns = p.TxLoopTurns,
                RxCoilX = p.RxCoilPosition[0]
            }).FirstOrDefaultAsync();
    }

    public async Task<WaveformInfo> GetWaveformInfoAsync(long projectId)
    {
        // Each moment takes its time and amplitude values from two separate columns, and each
        // column becomes its own array with ToArray.
        return await _databaseService.Query<ProtocolTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => new WaveformInfo()
            {
                HighMoment = new WaveformMomentInfo
                {
                    Time = p.HighMomentWaveformTime.ToArray(),
                    Waveform = p.HighMomentWaveformAmplitude.ToArray()
                },
                LowMoment = new WaveformMomentInfo
                {
                    Time = p.LowMomentWaveformTime.ToArray(),
                    Waveform = p.LowMomentWaveformAmplitude.ToArray()
                }
            }).FirstOrDefaultAsync();
    }

    public async Task<GateTimeInfo> GetGateTimeInfoAsync(long projectId) 
    {
        // Each moment's gate windows come from three parallel columns of open, close and center
        // times, and each column becomes its own array.
        return await _databaseService.Query<ProtocolTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => new GateTimeInfo()
            {
                HighMoment = new GateTimeMomentInfo
                {
                    GateOpenTime = p.HighMomentGateOpenTimes.ToArray(),
                    GateCloseTime = p.HighMomentGateCloseTimes.ToArray(),
                    GateCenterTime = p.HighMomentGateCenterTimes.ToArray()
                },
                LowMoment = new GateTimeMomentInfo
                {
                    GateOpenTime = p.LowMomentGateOpenTimes.ToArray(),
                    GateCloseTime = p.LowMomentGateCloseTimes.ToArray(),
                    GateCenterTime = p.LowMomentGateCenterTimes.ToArray()
                }
            }).FirstOrDefaultAsync();
    }

    public async Task<FilterInfo> GetFilterInfoAsync(long projectId)
    {
        // FilterCoefficients receives FilterCutOffs as stored, with no array conversion, unlike
        // the waveform and gate time lookups.
        return await _databaseService.Query<ProtocolTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => new FilterInfo
            {
                FilterCoefficients = p.FilterCutOffs
            }).FirstOrDefaultAsync();
    }

    public async Task<string> GetProjectName(long projectId)
    {
        return await _databaseService.Query<ProjectsTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p =>  p.Name)
            .FirstOrDefaultAsync();
    }

    public async Task<string> GetInversionName(long inversionId)
    {
        return await _databaseService.Query<InversionRunTable>()
            .Where(p => p.InversionRunId == inversionId)
            .Select(p => p.InversionRunName)
            .FirstOrDefaultAsync();
    }

    public async Task<ICollection<InversionInfo>> GetInversionsAsync()
    {
        // All inversion runs are loaded in one query first. ModelCount and InstrumentType are then
        // filled in per item by the loop below.
        var inversions = await _databaseService.Query<InversionRunTable>()
            .Select(p => new InversionInfo
            {
                Id = p.InversionRunId,
                Name = p.InversionRunName,
                CreatedAt = p.InversionRunCreateAt
            }).ToListAsync();

        foreach(var info in inversions)
        {
            // Counts the station model rows whose InversionId equals this run's id. A run with no
            // model rows gets a count of 0.
            info.ModelCount = await _databaseService.Query<StationModelTable>()
                .CountAsync(p => p.InversionId == info.Id);

            // The project id has to be resolved before the instrument type can be read, because
            // the instrument type is stored on the project's protocol row, not on the inversion
            // run. Each inversion therefore costs three further awaited queries, run one after
            // another.
            var projectId = await GetProjectIdFromInversionId(info.Id);
            info.InstrumentType = await GetInstrumentTypeFromProject(projectId);
        }

        return inversions;
    }

    public async Task<long> GetProjectIdFromInversionId(long inversionId)
    {
        return await _databaseService.Query<InversionRunTable>()
            .Where(p => p.InversionRunId == inversionId)
            .Select(p => p.ProjectId)
            .FirstOrDefaultAsync();
    }

    public async Task<InstrumentType> GetInstrumentTypeFromProject(long projectId)
    {
        return await _databaseService.Query<ProtocolTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => p.InstrumentType)
            .FirstOrDefaultAsync();
    }

    public async Task<int> GetEpsgFromProject(long projectId)
    {
        return await _databaseService.Query<ProjectsTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => p.EPSG)
            .FirstOrDefaultAsync();
    }

    public async Task<int> GetEpsgFromInversion(long inversionId)
    {
        // Repeats the lookup done by GetProjectIdFromInversionId, then reads the EPSG code from
        // the project row keyed by that id.
        var projectId = await _databaseService.Query<InversionRunTable>()
            .Where(p => p.InversionRunId == inversionId)
            .Select(p => p.ProjectId)
            .FirstOrDefaultAsync();
        return await GetEpsgFromProject(projectId);
    }

    public async Task<ICollection<ProjectInfo>> GetProjectsAsync()
    {
        // Projects every project row into a ProjectInfo of id and name. There is no filter, so all
        // projects are returned.
        return await _databaseService.Query<ProjectsTable>()
           .Select(p => new ProjectInfo(p.ProjectId, p.Name))
           .ToListAsync();
    }
}
