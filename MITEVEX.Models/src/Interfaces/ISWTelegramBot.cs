/*
 * Sends and deletes chat messages by a long chat id and an int message id, and registers async
 * callbacks for received hello messages.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Logging;

namespace MITEVEX.Models.Interfaces
{
    public interface ISWTelegramBot
    {
        void SubscribeToHelloMessageRecived(SWSubscribeType subscribeType, Func<HelloMessageBufferArgs, Task> callback);

        /// <summary>
        /// Deletion reports a bool result, and the caller chooses whether failure is logged.
        /// </summary>
        Task<bool> DeleteMessageAsync(long chatId, int messageId, bool logFailure);

        Task SendMessageAsync(long chatId, string message, bool showHomeScreenOnError);
    }
}
