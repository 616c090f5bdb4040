/*
 * Pairs a project's id and name with its map coordinate display mode.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Domain.Interfaces;

public sealed record ProjectMapVisibilityItem(
    int ProjectId,
    string ProjectName,
    CoordinateSource DisplayMode);
