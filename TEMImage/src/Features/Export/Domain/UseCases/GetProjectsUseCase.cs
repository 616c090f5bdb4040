using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Interfaces;

namespace TEMImage.Features.Export.Domain.UseCases;

/// <summary>
/// Lists the workspace's projects for the data export dialog.
/// </summary>
public class GetProjectsUseCase(IProjectInfoRepository projectInfoRepository) : IGetProjectsUseCase
{
    public Task<ICollection<ProjectInfo>> Execute() => projectInfoRepository.GetProjectsAsync();
}
