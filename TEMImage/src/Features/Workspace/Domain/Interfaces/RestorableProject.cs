/*
 * Immutable record pairing a project's id and name with a checked flag.
 */
namespace TEMImage.Features.Workspace.Domain.Interfaces;

public sealed record RestorableProject( int Id, string Name, bool IsChecked );
