using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Interfaces
{
	public interface IUISettingsService
	{
		/// <summary>
		/// Returns a clone, so edits take effect only when passed to UpdateTo.
		/// </summary>
		UISettingsDTO GetUISettingsClone();

		/// <summary>
		/// A new instance holding the built-in values.
		/// </summary>
		UISettingsDTO GetUISettingsDefaults();

		Task<bool> UpdateTo(UISettingsDTO settings);

		bool SubscribeToSettingsChanged(SWSubscribeType subscribeType, Func<UISettingsDTO, Task> callback);
	}
}
