/*
 * Immutable record describing one inversion run, which shows as its name in text and lists.
 */
using System;

namespace TEMImage.Features.ModelPlot.Domain.Entities;

public sealed record ModelInversionRunInfo(
    long InversionRunId,
    string Name,
    DateTime CreatedAt,
    DateTime? FinishedAt)
{
    /// <summary>
    /// Shared sentinel with id 0 and DateTime.MinValue, which stands for the choice of having no
    /// run.
    /// </summary>
    public static ModelInversionRunInfo NoInversion { get; } = new(0, "No Inversion", DateTime.MinValue, null);

    public override string ToString() => Name;
}
