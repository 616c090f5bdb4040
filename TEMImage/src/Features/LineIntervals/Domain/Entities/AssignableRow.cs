using System;

namespace TEMImage.Features.LineIntervals.Domain.Entities;

/// <summary>One candidate row that can carry a line number (a cut marker).</summary>
public sealed record AssignableRow(long Id, DateTime Time, double UtmX, double UtmY);
