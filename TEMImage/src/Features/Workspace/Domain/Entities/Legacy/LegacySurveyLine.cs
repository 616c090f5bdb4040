namespace TEMImage.Features.Workspace.Domain.Entities.Legacy;

/// <summary>
/// Represents a survey line in the legacy database.
/// This corresponds to the surveyline table in the original SQLite database.
/// </summary>
/// <param name="LineNumber">Integer part of UTM-X coordinate of the line.</param>
/// <param name="StartTime">Start time of line acquisition.</param>
/// <param name="EndTime">Completion time of line acquisition.</param>
/// <param name="StartUtmX">X UTM coordinate of line start.</param>
/// <param name="StartUtmY">Y UTM coordinate of line start.</param>
/// <param name="EndUtmX">X UTM coordinate of line end.</param>
/// <param name="EndUtmY">Y UTM coordinate of line end.</param>
public sealed record LegacySurveyLine(
    int LineNumber,
    DateTime StartTime,
    DateTime EndTime,
    double StartUtmX,
    double StartUtmY,
    double EndUtmX,
    double EndUtmY);
