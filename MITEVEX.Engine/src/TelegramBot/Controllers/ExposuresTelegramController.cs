/*
 * Exposures screen that sends a one-off text notice when opened; callback taps, text messages and
 * cleanup are all ignored.
 */
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.Interfaces;
using System.IO.Compression;
using Telegram.BotAPI.AvailableTypes;

namespace MITEVEX.Engine.TelegramBot.Controllers
{
    public class ExposuresTelegramController : BaseTelegramController
    {
        /// <summary>
        /// Passes no telemetry, so RecordActionOutcome calls from this controller do nothing.
        /// </summary>
        public ExposuresTelegramController(ILogger logger, ISubWay subWay, ISWFunnel sWFunnel, IEngineSettingsService engineSettingsService, ITelegramSettingsService telegramSettingsService) : base(logger, subWay, sWFunnel, engineSettingsService, telegramSettingsService)
        {
        }

        public override Task HandleCallbackQuery(CallbackQuery update, string path, CallbackQueryCallbackData data)
        {
            return Task.CompletedTask;
        }

        public override Task<bool> HandleMessage(Message update)
        {
            return Task.FromResult(false);
        }

        public override async Task RunInitCommand(long chatId)
        {
            // The notice is not recorded in a chat-to-message map, so this controller holds no id
            // it could later edit or delete.
            await SWTelegramBot.StaticSendMessageAsync(chatId, "Nice find, exposures coming soon...", true, _logger);
        }

        public override Task CleanUp(long chatId)
        {
            return Task.CompletedTask;
        }

       
    }
}
