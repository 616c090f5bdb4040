/*
 * Builds the home dashboard for a chat. RunInitCommand deletes the previously tracked home message
 * and gathers NAV, UPnL, notional risk, and the counts of open positions, active orders and
 * running algos. It then sends a new MarkdownV2 message with a navigation keyboard and records
 * that message's id. A callback tap first reconciles the tracked id with the tapped message and
 * then redraws, so each tap replaces the message rather than editing it.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using System.Collections.Immutable;
using Telegram.BotAPI.AvailableMethods;
using Telegram.BotAPI.AvailableTypes;

namespace MITEVEX.Engine.TelegramBot.Controllers
{
    public class HomeTelegramController : BaseTelegramController
    {
        private readonly ICredentialsManager _credentialsManager;
        private readonly IExecutionAlgoManager _executionAlgoManager;
        /// <summary>
        /// Per chat, holds the id of the home message currently shown; RunInitCommand removes it
        /// before redrawing and stores the new id afterwards.
        /// </summary>
        private SWConcDictionary<long, int> _chatIdToMessageId = new();

        public HomeTelegramController(ILogger logger, ISubWay subWay, ISWFunnel sWFunnel, ICredentialsManager credentialsManager, IEngineSettingsService engineSettingsService, ITelegramSettingsService telegramSettingsService, IExecutionAlgoManager executionAlgoManager) : base(logger, subWay, sWFunnel, engineSettingsService, telegramSettingsService)
        {
            _credentialsManager = credentialsManager;
            _executionAlgoManager = executionAlgoManager;
        }

        public override async Task HandleCallbackQuery(CallbackQuery update, string path, CallbackQueryCallbackData data)
        {
            // Example: a tap on message 50 with nothing tracked adopts 50, and RunInitCommand then
            // removes and deletes 50 before sending the new home message, so the tapped message
            // does not linger.
            await EnsureExpectedMessageIdMatchesCallbackMessageId(_chatIdToMessageId, update, _logger);
            await RunInitCommand(update!.Message.Chat.Id);
        }

        public override Task<bool> HandleMessage(Message update)
        {
            return Task.FromResult(false);
        }

        public override async Task RunInitCommand(long chatId)
        {
            // A failed delete is swallowed so the screen is still redrawn.
            try
            {
                if (_chatIdToMessageId.TryRemove(chatId, out int _chatMessageId))
                {
                    await SWTelegramBot.StaticDeleteMessageAsync(chatId, _chatMessageId, false, _logger);
                }
            }
            catch (Exception e)
            {
            }

            // The base currency is turned into a symbol where one exists and used to format both
            // NAV and UPnL.
            var symbol = _engineSettingsService.GetUserBaseCurrency().ConvertToSymbolWherePossible();
            var ixnorenUserName = TelegramDataProvider.GetIxnorenUserName(_credentialsManager);

            var navInUserCurrency = _sWFunnel.GetNAVInUserCurrency();

            var currentNotionalMetric = _sWFunnel.GetNotionalRiskMetrics().Where(x => x.ApiKeyUniqueId == "").FirstOrDefault();

            // One format covers both values: a NAV of 1234.56 gives N0 and "1,235" in an en-US
            // culture, while 42.3 gives N2 and "42.30".
            var navFormat = navInUserCurrency >= 100 ? "N0" : "N2";

            var privacyMode = _telegramSettingsService.GetTelegramSettingsClone().PrivacyMode;
            var upnlInUserCurrency = _sWFunnel.GetUpnlInUserCurrency();
            var openPositionRows = TelegramDataProvider.GetPositions(_sWFunnel).Where(x => x.QuantityExchange != 0m);
            // These filters match the base class's counted order and position buttons, so the home
            // labels agree with the counts shown on other screens.
            var showAlgoOrders = _telegramSettingsService.GetTelegramSettingsClone().ShowAlgoOrders;
            var activeOrderRows = TelegramDataProvider.GetOrders(_sWFunnel).Where(x => x.IsActive && (showAlgoOrders || x.ExecutionAlgoOrder != true));
            var openPositionCount = openPositionRows.Count();
            var activeOrderCount = activeOrderRows.Count();
            var activeAlgoCount = _executionAlgoManager.GetSessionAlgos().Count(x =>
                x.GetAlgoInfo().State is MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.Running or MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.Initializing);
            var navText = TelegramUtils.FormatCurrency(navInUserCurrency, symbol, value => value.ToString(navFormat));
            var upnlText = TelegramUtils.FormatCurrency(upnlInUserCurrency, symbol, value => value.ToString(navFormat));
            // Both values are aligned to the longer of the two strings so NAV and UPnL line up; in
            // MarkdownV2, backticks give fixed-width text and "||" hides the value as a spoiler
            // when privacy mode is on.
            var alignedAccountValueWidth = Math.Max(navText.Length, upnlText.Length);
            var accountValueText = privacyMode
                ? $"||{navText.RightAlign(alignedAccountValueWidth)}||"
                : $"`{navText.RightAlign(alignedAccountValueWidth)}`";
            var upnlValueText = privacyMode
                ? $"||{upnlText.RightAlign(alignedAccountValueWidth)}||"
                : $"`{upnlText.RightAlign(alignedAccountValueWidth)}`";

            // Shown as "-" when no notional risk metric matches.
            var notionalRiskText = "-";
            if (currentNotionalMetric != null)
            {
                notionalRiskText = $"{(privacyMode ? "||" + currentNotionalMetric.CustomLeverageNumber.ToString("N2") + "||" : $"`{currentNotionalMetric.CustomLeverageNumber.ToString("N2")}`")}";
            }

            // The user name is escaped on its own with EscapeDynamicText before the whole text
            // goes through EscapeSpecialCharacters below.
            var messageText = $"🏡 *Home* \r\n\r\nHi {TelegramHelper.EscapeDynamicText(ixnorenUserName)} 🔥\r\nYou have {TelegramDataProvider.GetLoadedExchanges(_subWay).Count} accounts loaded\r\nNAV  : {accountValueText}\r\nUPnL : {upnlValueText}\r\n\r\nNotional Risk : {notionalRiskText}\r\n\r\nUse the buttons below to navigate";
            var balancesButton = new InlineKeyboardButton("💰 Balances")
            {
                CallbackData = "/balances"
            };

            var positionsButton = new InlineKeyboardButton($"📍 ‍Positions ({openPositionCount})")
            {
                CallbackData = "/positions"
            };

            var ordersButton = new InlineKeyboardButton($"🛒 Orders ({activeOrderCount})")
            {
                CallbackData = "/orders"
            };

            var algosButton = new InlineKeyboardButton($"💎 Algos ({activeAlgoCount})")
            {
                CallbackData = "/algorithms"
            };

            var exposuresButton = new InlineKeyboardButton("💥 Exposures")
            {
                CallbackData = "/exposures"
            };

            var accountButton = new InlineKeyboardButton("👝 Accounts")
            {
                CallbackData = "/accounts"
            };

            var watchlistButton = new InlineKeyboardButton("⭐ Watchlist")
            {
                CallbackData = "/watchlist"
            };

            List<InlineKeyboardButton> firstRow = new List<InlineKeyboardButton>
            {
                balancesButton,
                positionsButton,
            };

            List<InlineKeyboardButton> secondRow = new List<InlineKeyboardButton>
            {
                ordersButton,
                algosButton,
            };

            List<InlineKeyboardButton> accountsRow = new List<InlineKeyboardButton>
            {
                accountButton,
                SettingsButton
            };

            List<InlineKeyboardButton> watchlistRow = new List<InlineKeyboardButton>
            {
                watchlistButton
            };

            List<InlineKeyboardButton> tradeRow = new List<InlineKeyboardButton>
            {
                TradeButton
            };

           

            // The layout has five rows: Balances and Positions, Orders and Algos, Accounts and
            // Settings, Watchlist, and Trade.
            var inlineButtons = new InlineKeyboardMarkup(new List<List<InlineKeyboardButton>>()
            {
               firstRow,
               secondRow,
               accountsRow,
               watchlistRow,
               tradeRow
            }.ToArray());

            var finalText = TelegramHelper.EscapeSpecialCharacters(messageText);
            var args = new SendMessageArgs(chatId, finalText);
            args.ParseMode = "MarkdownV2";
            args.ReplyMarkup = inlineButtons;
            // Home always sends a new message and never edits, because the old one was deleted at
            // the start of this method.
            var sentMessage = await SWTelegramBot.SendMessageAsync(chatId, args, true, _logger);
            if (sentMessage is not null)
            {
                // If the send returns null, nothing is tracked, so the next redraw has nothing to
                // delete.
                _chatIdToMessageId.TryAdd(sentMessage.Chat.Id, sentMessage.MessageId);
            }
        }

        /// <summary>
        /// Nothing is removed here; the tracked id stays until the next RunInitCommand deletes that
        /// message.
        /// </summary>
        public override Task CleanUp(long chatId)
        {
            return Task.CompletedTask;
        }
    }
}
