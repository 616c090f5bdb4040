using System.Collections.Generic;

namespace TEMImage.Features.Workspace.Domain.Entities.Legacy;

/// <summary>
///  Typed, in-memory image of a legacy .tei workspace database.
///  Collections are empty where the old file had no rows;
///  <see cref="RxTxSpecs"/> is required.
/// </summary>
public sealed class LegacyWorkspaceData
{
    public LegacyProject Project { get; init; }

    /// <summary>
    /// Required at construction, unlike the collections, which default to empty.
    /// </summary>
    public required LegacyRxTxSpec RxTxSpecs { get; init; }

    /// <summary>
    /// Defaults to an empty list so a legacy file without these rows yields no nulls.
    /// </summary>
    public IReadOnlyList<LegacySurveyLine> SurveyLines { get; init; } = [];

    public IReadOnlyList<LegacyRawStack> RawStacks { get; init; } = [];

    public IReadOnlyList<LegacyStationStack> StationStacks { get; init; } = [];

    public IReadOnlyList<LegacyInversionModel> InversionModels { get; init; } = [];

    public IReadOnlyList<LegacyProfile> Profiles { get; init; } = [];
}
