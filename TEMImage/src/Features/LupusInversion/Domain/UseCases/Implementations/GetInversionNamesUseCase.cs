/*
 * Loads inversion run names from the repository and returns them as a list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations
{
    /// <summary>
    /// Use case implementation for getting available inversions
    /// </summary>
    public class GetInversionNamesUseCase : IGetInversionNamesUseCase
    {
        private readonly ILupusInversionRepository _repository;

        public GetInversionNamesUseCase(ILupusInversionRepository repository)
        {
            _repository = repository;
        }

        public async Task<List<string>> GetInversionNamesAsync()
        {
            // The repository result is copied into a new List, so the caller can change it without
            // touching what the repository returned.
            var inversionNames = await _repository.GetInversionRunNamesAsync();
            return inversionNames.ToList();
        }
    }
}
