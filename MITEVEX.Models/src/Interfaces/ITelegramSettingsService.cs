/*
 * Hands out copies of the Telegram settings and applies replacements, reporting success.
 */
using MITEVEX.Models.DTO.Settings;

namespace MITEVEX.Models.Interfaces
{
	public interface ITelegramSettingsService
	{
		TelegramSettingsDTO GetTelegramSettingsClone();

		bool UpdateTo(TelegramSettingsDTO settings);
	}
}
