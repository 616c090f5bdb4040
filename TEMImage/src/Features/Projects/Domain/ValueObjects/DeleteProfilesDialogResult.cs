namespace TEMImage.Features.Projects.Domain.ValueObjects;

/// <summary>
/// The profiles the user chose to delete, and whether they chose the selection or all.
/// </summary>
public sealed record DeleteProfilesDialogResult(DeleteProfilesAction Action, IReadOnlyList<long> ProfileIds);
