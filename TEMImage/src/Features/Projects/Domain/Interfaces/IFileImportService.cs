namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>Stops the import that is running into a project.</summary>
public interface IFileImportService
{
    Task CancelImportAsync(int projectId);
}
