/*
 * Reads and writes customization options keyed by an integer line uid.
 */
using TEMImage.Features.Map.Domain.Entities;

namespace TEMImage.Features.Map.Domain.UseCases.Interfaces;

public interface ILineCustomizationOptionsUseCase
{

	Task<CustomizationOptions> GetCustomizationOptionsForLineAsync(int lineUid);

	/// <summary>
	/// The options come first and the line uid second, the reverse of most lookups.
	/// </summary>
	Task SetCustomizationOptionsForLineAsync(CustomizationOptions options, int lineUid);
}
