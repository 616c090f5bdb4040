/*
 * GetEngineSettingsClone returns the engine settings, UpdateTo takes a replacement and reports
 * success as a bool, and subscribers register async callbacks that receive an EngineSettingsDTO.
 */
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Interfaces
{
	public interface IEngineSettingsService
	{
		string GetUserBaseCurrency();

		EngineSettingsDTO GetEngineSettingsClone();

		bool UpdateTo(EngineSettingsDTO newEngineSettings);

		bool SubscribeToSettingsChanged(SWSubscribeType subscribeType, Func<EngineSettingsDTO, Task> callback);
	}
}
