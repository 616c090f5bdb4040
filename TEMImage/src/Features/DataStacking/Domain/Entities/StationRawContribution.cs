/*
 * Immutable record that ties one raw data entry to its station, file, project and optional line,
 * with its moment and channel.
 */
namespace TEMImage.Features.DataStacking.Domain.Entities;

using TEMImage.Shared.Types;

public sealed record StationRawContribution(
    long StationId,
    long RawDataId,
    long FileId,
    long ProjectId,
    long? LineId,
    int StationNumber,
    int LineNumber,
    MomentType TransmitterMoment,
    ChannelType ReceiverChannel);
