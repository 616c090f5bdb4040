/*
 * Builds the in-memory job for an inversion from a stored InversionRun, copying its identity,
 * timing, file paths, iteration limit and plot sections, while the run state is supplied
 * separately. The Lines accessor rebuilds Line objects from the copied sections whenever it is
 * read.
 */
namespace TEMImage.Features.LupusInversion.Domain.Entities;

using System;
using System.Collections.Generic;
using System.Linq;
using TEMImage.Shared.Types;

public class InversionJob
{
    public long InversionId { get; private set; }
    public string InversionName { get; private set; }
    public long ProjectId { get; private set; }

    /// <summary>
    /// Set from the constructor's state argument, not from inversionRun.State, and left as a public
    /// field so it can be reassigned later.
    /// </summary>
    public InversionRunState State;
    public DateTime StartTime { get; private set; }

    public string InputFilePath { get; init; }
    public string OutputFilePath { get; init; }

    public string StatusText { get; private set; } = string.Empty;
    public int CurrentIteration { get; private set; }
    public int MaximumIterations { get; init; }

    // Unified section model for partial-line detection.
    public List<PlotSection> Sections { get; } = new();

    // Convenience accessor for populating the plot state: non-section entries only,
    // reconstructed as Line objects.
    public List<Line>? Lines =>
        Sections == null || Sections.Count == 0
            ? null
            : Sections
                .Where(s => !s.IsSection && s.LineId.HasValue)
                .Select(s => new Line
                {
                    LineId = s.LineId!.Value,
                    LineNumber = s.LineNumber,
                    StationCount = s.StationCount ?? 0
                })
                .ToList();

    public InversionJob(InversionRun inversionRun, InversionRunState state)
    {
        this.InversionId = inversionRun.InversionId;
        this.ProjectId = inversionRun.ProjectId;
        this.InversionName = inversionRun.InversionName;

        this.State = state;
        this.StartTime = inversionRun.StartTime;

        // History Information
        this.InputFilePath = inversionRun.InputFilePath;
        this.OutputFilePath = inversionRun.OutputFilePath;
        this.MaximumIterations = inversionRun.MaximumIterations;

        // A null Sections on the run is skipped, which leaves the job's list empty, so Lines then
        // returns null.
        if (inversionRun.Sections != null)
        {
            foreach (var s in inversionRun.Sections)
            {
                // Entries go into the job's own list, so adding or removing sections on the job
                // does not change the run's list.
                this.Sections.Add(s);
            }
        }
    }
}
