/*
 * Links a file id to a nullable line coordinate and a required global coordinate.
 */
namespace TEMImage.Shared.Contracts.DataStacking;

public sealed record FileStationCoordinate(
    long FileId,
    double? LineProfileCoordinate,
    double GlobalProfileCoordinate);
