/*
 * Immutable record naming a project by id and name together with its coordinate display mode.
 */
namespace TEMImage.Features.Map.Domain.Interfaces;

using TEMImage.Shared.Types;

public sealed record MapVisibleProject(int ProjectId, string ProjectName, CoordinateSource DisplayMode);
