using System;
using System.Collections.Generic;

namespace TEMImage.Shared.Contracts.MeanResistivityMaps;

/// <summary>
/// DTO summary metadata for a set of mean-resistivity grid layers.
/// </summary>
public sealed record ResistivityGridSetSummaryDto(
    long Id,
    long InversionRunId,
    string Name,
    DateTime CreatedUtc);

/// <summary>
/// Result of exporting a mean-resistivity grid set to GIS rasters.
/// </summary>
public sealed record ResistivityGridSetGisExportResultDto(
    int LayerCount,
    IReadOnlyList<string> Files);
