/*
 * Carries one selected item's DataId, whether it is raw or station data, and the gate indices the
 * user picked to enable or disable.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.BooleanFiltering.Domain.Entities;

public class FilterGates
{
    public long DataId { get; init; }
    public SourceType Source { get; init; }
    public IReadOnlyList<int> GateIndices { get; init; }

    public FilterGates(long dataId, SourceType source, IReadOnlyList<int> gateIndices)
    {
        DataId = dataId;
        Source = source;
        GateIndices = gateIndices;
    }
}
