namespace TEMImage.Features.Workspace.Domain.Entities.Legacy;

/// <summary>
/// Represents a project in the legacy database.
/// This corresponds to the PROJECT table in the original SQLite database.
/// </summary>
/// <param name="ProjectName">Unique name of the project.</param>
/// <param name="Description">Description of the project.</param>
/// <param name="SurveyArea">Area covered by the survey.</param>
/// <param name="InstrumentType">Type of instrument used (e.g., DualTX7).</param>
/// <param name="CreatedAt">Date when the project was created.</param>
public sealed record LegacyProject(
    string ProjectName,
    string Description,
    string SurveyArea,
    string InstrumentType,
    DateTime CreatedAt);
