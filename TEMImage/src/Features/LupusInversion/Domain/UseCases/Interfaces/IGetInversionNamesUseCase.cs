/*
 * Supplies the list of inversion names asynchronously, with no cancellation.
 */
namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

public interface IGetInversionNamesUseCase
{
	Task<List<string>> GetInversionNamesAsync();
}
