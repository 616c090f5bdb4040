/*
 * Declares gate reads for the data plot in two families, FetchGatesFromProject and
 * FetchStationGatesFromProject, with matching overloads: by line number, by line number with an
 * optional line id and config line id, by a profile-coordinate range, or for the whole project.
 * SubscribeToStackChanges registers a handler for change notifications and returns an IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.Interfaces;

public interface IDataStackRepository
{
    Task<List<Gate>> FetchGatesFromProject(int projectUid, int lineNumber,
        MomentFilter momentFilter = MomentFilter.Both);

    Task<List<Gate>> FetchGatesFromProject(int projectUid, int lineNumber,
        long? lineId,
        MomentFilter momentFilter = MomentFilter.Both);

    Task<List<Gate>> FetchGatesFromProject(int projectUid, int lineNumber,
        long? lineId, long? configLineId,
        MomentFilter momentFilter = MomentFilter.Both);

    /// <summary>
    /// Pass the range as doubles, such as 0.0 and 100.0, so the call binds here rather than to an
    /// overload whose second argument is an int line number.
    /// </summary>
    Task<List<Gate>> FetchGatesFromProject(int projectUid, double fromProfile, double toProfile,
        MomentFilter momentFilter = MomentFilter.Both);

    Task<List<Gate>> FetchGatesFromProject(int projectUid, MomentFilter momentFilter = MomentFilter.Both);

    Task<List<Gate>> FetchStationGatesFromProject(int projectUid, int lineNumber,
        MomentFilter momentFilter = MomentFilter.Both);

    Task<List<Gate>> FetchStationGatesFromProject(int projectUid, int lineNumber,
        long? lineId,
        MomentFilter momentFilter = MomentFilter.Both);

    Task<List<Gate>> FetchStationGatesFromProject(int projectUid, int lineNumber,
        long? lineId, long? configLineId,
        MomentFilter momentFilter = MomentFilter.Both);

    /// <summary>
    /// Unlike its counterparts, this overload gives momentFilter no default, so every call must
    /// pass one.
    /// </summary>
    Task<List<Gate>> FetchStationGatesFromProject(int projectId, double fromProfile, double toProfile,
        MomentFilter momentFilter);

    Task<List<Gate>> FetchStationGatesFromProject(int projectUid,
        MomentFilter momentFilter = MomentFilter.Both);

    IDisposable SubscribeToStackChanges(Action<DataStackChangeNotification> handler);
}
