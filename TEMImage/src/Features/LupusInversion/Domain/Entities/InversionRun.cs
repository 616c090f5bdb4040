/*
 * Holds the stored record of one inversion run: its identity, project, timing, state, file paths,
 * iteration limit, error text and plot sections. InversionJob reads it to build its working copy.
 */
namespace TEMImage.Features.LupusInversion.Domain.Entities;

using System;
using System.Collections.Generic;
using TEMImage.Shared.Types;

public class InversionRun
{
    public InversionRun()
    {
    }

    public long InversionId { get; init; }
    public long ProjectId { get; init; }
    public required string InversionName { get; init; }
    public required string ProjectName { get; init; }
    public DateTime StartTime { get; init; }
    public DateTime? FinishedAt { get; init; }

    public InversionRunState State { get; init; }

    // Persisted metadata
    public string InputFilePath { get; init; } = string.Empty;
    public string OutputFilePath { get; init; } = string.Empty;
    public int MaximumIterations { get; init; }
    public string? ErrorMessage { get; init; }
    public string RunFolderPath { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list, so code reading it gets no null unless an initializer sets null
    /// explicitly.
    /// </summary>
    public IList<PlotSection> Sections { get; init; } = new List<PlotSection>();

    public int SortOrder { get; set; }
}
