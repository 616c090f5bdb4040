/*
 * Shows a chat a summary of its loaded exchange accounts and ignores other Telegram input.
 * RunInitCommand reads the accounts from TelegramDataProvider, groups them by exchange and marks
 * each one with a coloured status dot. It then passes the text, a single home-button row and the
 * per-chat message id store to BaseSendOrUpdate. Callback queries and cleanup finish at once, and
 * HandleMessage returns false for every message.
 */
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using Telegram.BotAPI.AvailableTypes;

namespace MITEVEX.Engine.TelegramBot.Controllers
{
    public class AccountsTelegramController : BaseTelegramController
    {
        /// <summary>
        /// Keeps one message id per chat for BaseSendOrUpdate.
        /// </summary>
        private SWConcDictionary<long, int> _chatIdToMessageId = new();

        public AccountsTelegramController(MITEVEX.Models.Interfaces.ILogger logger,
                                          ISubWay subWay,
                                          ISWFunnel sWFunnel,
                                          IEngineSettingsService engineSettingsService,
                                          ITelegramSettingsService telegramSettingsService) : base(logger, subWay, sWFunnel, engineSettingsService, telegramSettingsService)
        {

        }

        /// <summary>
        /// Does nothing with any callback, whatever its path or data.
        /// </summary>
        public override Task HandleCallbackQuery(CallbackQuery update, string path, CallbackQueryCallbackData data)
        {
            return Task.CompletedTask;
        }

        public override Task<bool> HandleMessage(Message update)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// With no accounts the text is only the header and a notice. Otherwise it has the header,
        /// the count, and one block per exchange. For example, two accounts on one exchange add a
        /// blank line, the exchange name, and then one line per account in account-name order.
        /// </summary>
        public override async Task RunInitCommand(long chatId)
        {
            var exchanges = TelegramDataProvider.GetLoadedExchanges(_subWay);
            var msg = "";

            if (exchanges.Count == 0)
            {
                msg = GetHeaderText("👝 Accounts", "") + "\r\n\r\nYou do not have any loaded accounts. You need to load accounts in your Ixnoren before using the telegram bot.";
            }
            else
            {
                // The backtick after the count opens a code span, and the backtick appended after
                // both loops closes it, so the whole account list sits inside. The empty branch
                // adds neither backtick.
                msg = $"{GetHeaderText("👝 Accounts", "")}\r\n\r\nNumber of loaded accounts: {exchanges.Count}`";

                // Groups are ordered by the exchange name's text, not by its enum value.
                var groups = exchanges.GroupBy(x => x.SWExchangeInfo.KeyDTO.ExchangeName).OrderBy(x => x.Key.ToString());

                foreach (var outerItem in groups)
                {
                    // Two newlines leave a blank line before each exchange name.
                    msg += Environment.NewLine;
                    msg += Environment.NewLine;
                    msg += TelegramHelper.EscapeDynamicText(outerItem.Key.ToString());

                    foreach (var innerItem in outerItem.OrderBy(x => x.SWExchangeInfo.KeyDTO.AccountName))
                    {
                        msg += Environment.NewLine;

                        // NotLoaded, and any status not listed below, keeps the white marker.
                        var emoji = "⚪";

                        switch (innerItem.SWExchangeInfo.LoadingStatus)
                        {
                            case SWExchangeLoadingStatus.NotLoaded:
                                break;
                            // Accounts that are still loading and accounts waiting on user trust
                            // both get the blue marker.
                            case SWExchangeLoadingStatus.Loading:
                            case SWExchangeLoadingStatus.WaitingOnUserTrust:
                                emoji = "🔵";
                                break;
                            case SWExchangeLoadingStatus.Loaded:
                                emoji = "🟢";
                                break;
                            case SWExchangeLoadingStatus.Error:
                                emoji = "🔴";
                                break;
                        }

                        // A disposed account shows red whatever its loading status.
                        if (innerItem.SWExchangeInfo.IsDisposed)
                            emoji = "🔴";

                        // Names longer than 25 characters are cut to keep each line short.
                        msg += $" {emoji} {TelegramHelper.EscapeCodeText(innerItem.SWExchangeInfo.KeyDTO.AccountName.Truncate(25))}";
                    }
                }

                msg += "`";
            }


            var buttons = new List<List<InlineKeyboardButton>>()
            {
                HomeButtonRow
            };

            await BaseSendOrUpdate(_chatIdToMessageId, chatId, msg, buttons);
        }

        /// <summary>
        /// Leaves this chat's entry in the message id store untouched.
        /// </summary>
        public override Task CleanUp(long chatId)
        {
            return Task.CompletedTask;
        }
    }
}
