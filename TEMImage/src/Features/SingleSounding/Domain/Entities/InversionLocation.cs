namespace TEMImage.Features.SingleSounding.Domain.Entities;

/// <summary>An inversion location within a project and its first line number.</summary>
public sealed record InversionLocation(int ProjectId, int? FirstLineNumber);
