/*
 * A per-channel, per-moment record holding the DBdt and Std value lists, the transmitter current,
 * and one FilteringReason entry list used for gate filtering.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.BooleanFiltering.Domain.Entities;

public record FilterPoint: IFilterReasonGates
{
    public required ChannelType Channel { get; init; }
    public required MomentType Moment { get; init; }
    public required List<float> DBdt { get; init; }
    public required List<float> Std { get; init; }
    public required double TxCurrent { get; init; }
    public required List<FilteringReason> FilterReason { get; init; }
}
