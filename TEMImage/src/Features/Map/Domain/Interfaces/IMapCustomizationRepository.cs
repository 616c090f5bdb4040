using TEMImage.Features.Map.Domain.Entities;

namespace TEMImage.Features.Map.Domain.Interfaces;

/// <summary>
/// Repository interface for Map feature customizations (migration 072).
/// </summary>
public interface IMapCustomizationRepository
{
    /// <summary>
    /// One customization row per inversion run.
    /// </summary>
    Task<ModelNodeMapCustomization> GetModelNodeCustomizationAsync(long inversionRunId);
    Task UpsertModelNodeCustomizationAsync(ModelNodeMapCustomization customization);

    /// <summary>
    /// One customization row per project.
    /// </summary>
    Task<ProjectMapCustomization> GetProjectCustomizationAsync(long projectId);
    // Batch overloads — one query covering many ids (Load Saved Grid → Choose from loaded Locate Grids).
    Task<IReadOnlyDictionary<long, ModelNodeMapCustomization>> GetModelNodeCustomizationsAsync(
        IReadOnlyCollection<long> inversionRunIds);
    /// <summary>
    /// Ids without a stored row may be missing from the returned dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<long, ProjectMapCustomization>> GetProjectCustomizationsAsync(
        IReadOnlyCollection<long> projectIds);
    /// <summary>
    /// Upsert inserts the row when absent and overwrites it otherwise.
    /// </summary>
    Task UpsertProjectCustomizationAsync(ProjectMapCustomization customization);
}
