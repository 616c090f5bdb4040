/*
 * Fetches the protocol of one project by id, with no cancellation.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

public interface IGetProtocolInfoUseCase
{
	Task<Protocol> GetProtocolInfoAsync(long projectId);
}
