/*
 * Returns a read-only list of projects; the call takes no parameters.
 */
using System.Collections.Generic;
using TEMImage.Features.Projects.Domain.Entities;

namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface IGetProjectsUseCase
{
    Task<IReadOnlyList<Project>> ExecuteAsync();
}
