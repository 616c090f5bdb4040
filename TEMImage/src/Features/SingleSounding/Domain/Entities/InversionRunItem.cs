namespace TEMImage.Features.SingleSounding.Domain.Entities;

/// <summary>An inversion run shown in the run picker.</summary>
public sealed record InversionRunItem(long InversionRunId, string Name)
{
    /// <summary>
    /// The run picker displays Name directly.
    /// </summary>
    public override string ToString() => Name;
}
