using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Interfaces;

namespace TEMImage.Features.Export.Domain.UseCases;

/// <summary>
/// Lists the workspace's inversion runs, with their model count and instrument, for the model
/// export dialog.
/// </summary>
public class GetInversionsUseCase(IProjectInfoRepository projectInfoRepository) : IGetInversionsUseCase
{
    public Task<ICollection<InversionInfo>> Execute() => projectInfoRepository.GetInversionsAsync();
}
