/*
 * Summary of a stored grid set for an inversion run, and of its GIS export's layers and files.
 */
using TEMImage.Features.Projects.Domain.Entities;

namespace TEMImage.Features.Projects.Domain.Interfaces;

public sealed record ResistivityGridSetInfo(long Id, long InversionRunId, string Name, DateTime CreatedUtc);

public sealed record ResistivityGridSetGisExportResult(int LayerCount, IReadOnlyList<string> Files);
