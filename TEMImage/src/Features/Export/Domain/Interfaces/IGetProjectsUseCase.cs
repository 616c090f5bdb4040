/*
 * Returns project info entries for export and takes no arguments.
 */
using TEMImage.Features.Export.Domain.Entities;

namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IGetProjectsUseCase
{
    Task<ICollection<ProjectInfo>> Execute();
}
