/*
 * Pairs a project's id and name with its coordinate display mode.
 */
using TEMImage.Shared.Types;
namespace TEMImage.Shared.Contracts.Map;

public sealed record MapProjectGpsVisibility(
    int ProjectId,
    string ProjectName,
    CoordinateSource DisplayMode);
