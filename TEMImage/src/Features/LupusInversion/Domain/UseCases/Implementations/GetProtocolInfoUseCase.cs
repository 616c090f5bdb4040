/*
 * Fetches a project's protocol by delegating to the inversion repository, returning whatever it
 * returns, including null.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations;

public class GetProtocolInfoUseCase : Interfaces.IGetProtocolInfoUseCase
{
    private readonly ILupusInversionRepository _repository;

    public GetProtocolInfoUseCase(ILupusInversionRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// The project id is passed straight through, with no caching or checks at this level.
    /// </summary>
    public async Task<Protocol?> GetProtocolInfoAsync(long projectId)
    {
        return await _repository.GetProtocolAsync(projectId);
    }
}
