
namespace TEMImage.Shared.Contracts.DataStacking;

/// <summary>
/// Read-only access to a project's immutable 5-field metadata (notes,
/// contractor, processor, client, area). Hosted in Plugins.DataStacking
/// and consumed by LupusInversion's Publish window; the ProjectMetadataViewModel
/// is NOT referenced cross-plugin (plugin template: never interact with
/// another plugin's ViewModels directly). Mirrors
/// <see cref="IProjectHeaderReadContract"/>.
/// </summary>
public interface IProjectMetadataReadContract
{
    /// <summary>
    /// Whole-project only — deliberately no per-line parameter.
    /// ProjectMetadata.Id IS ProjectUid. Returns null when no metadata row
    /// exists. Never throws for a missing row but does not swallow DB
    /// errors; the caller's try/catch is the hard guard.
    /// </summary>
    Task<ProjectMetadataDto?> GetAsync(long projectUid, CancellationToken ct = default);
}
