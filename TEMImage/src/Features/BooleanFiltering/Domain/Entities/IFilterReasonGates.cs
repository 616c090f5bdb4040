/*
 * Defines interfaces for points that carry filtering reasons: a base with the reason list, a
 * savable variant adding a data id and station flag, and a station variant adding used points.
 */
using System.Collections.Generic;
using TEMImage.Shared.Types;

namespace TEMImage.Features.BooleanFiltering.Domain.Entities;

public interface IFilterReasonGates
{
    List<FilteringReason> FilterReason { get; }
}

public interface ISavableFilterPoint : IFilterReasonGates
{
    long DataId { get; }
    bool IsStation { get; }
}

public interface IStationFilterReasonGates : IFilterReasonGates
{
    List<int> UsedPoints { get; }
}
