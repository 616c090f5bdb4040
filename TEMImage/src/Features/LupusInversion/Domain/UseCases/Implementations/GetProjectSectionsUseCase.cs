/*
 * Forwards a project id to the repository and returns the plot sections it stores for that
 * project.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations
{
    /// <summary>
    /// Use case implementation for getting available sections
    /// </summary>
    public class GetProjectSectionsUseCase : IGetProjectSectionsUseCase
    {
        private readonly ILupusInversionRepository _repository;

        public GetProjectSectionsUseCase(ILupusInversionRepository repository)
        {
            _repository = repository;
        }

        public async Task<ICollection<PlotSection>> GetProjectSectionsAsync(long projectId)
        {
            // Awaits the repository call so its result and any exception pass straight to the
            // caller.
            return await _repository.GetSectionsAsync(projectId);
        }
    }
}
