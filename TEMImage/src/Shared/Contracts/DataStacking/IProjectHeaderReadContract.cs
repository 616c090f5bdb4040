
namespace TEMImage.Shared.Contracts.DataStacking;

/// <summary>
/// Read-only access to a project's immutable Header fields.
/// Hosted in Plugins.DataStacking and consumed by LupusInversion; the
/// HeaderViewModel is NOT referenced cross-plugin (plugin template:
/// never interact with another plugin's ViewModels directly).
/// </summary>
public interface IProjectHeaderReadContract
{
    /// <summary>
    /// Whole-project only — deliberately no per-line parameter.
    /// ProjectHeader.Id IS ProjectUid. Returns null when no header row
    /// exists yet (Publish's load guard treats that as no column data).
    /// </summary>
    Task<ProjectHeaderDto?> GetAsync(int projectUid, CancellationToken ct = default);
}
