/*
 * Shared base for the Telegram bot screens: it holds the injected engine and settings services,
 * the common navigation buttons, and buttons whose labels carry live order, position and algo
 * counts. Each subclass keeps its own map from chat id to the one bot message it owns in that chat
 * and passes it in. BaseSendOrUpdate edits that message in place when this controller was the last
 * one used in the chat. Otherwise it deletes the old message and sends a fresh one, recording the
 * new id. EnsureExpectedMessageIdMatchesCallbackMessageId brings the map in line with whichever
 * message a tapped button belongs to.
 */
using ConcurrentCollections;
using MITEVEX.Engine.TelegramBot.Telemetry;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Telegram.BotAPI.AvailableMethods;
using Telegram.BotAPI.AvailableTypes;
using Telegram.BotAPI.UpdatingMessages;

namespace MITEVEX.Engine.TelegramBot.Controllers
{
    public abstract class BaseTelegramController : IComparable<BaseTelegramController>
    {
        protected readonly ILogger _logger;
        protected readonly ISubWay _subWay;
        protected readonly ISWFunnel _sWFunnel;
        protected readonly IEngineSettingsService _engineSettingsService;
        protected readonly ITelegramSettingsService _telegramSettingsService;
        protected readonly ITelegramUsageTelemetry _usageTelemetry;

        /// <summary>
        /// Telemetry is optional; when it is not supplied, RecordActionOutcome does nothing.
        /// </summary>
        public BaseTelegramController(ILogger logger, ISubWay subWay, ISWFunnel sWFunnel, IEngineSettingsService engineSettingsService, ITelegramSettingsService telegramSettingsService, ITelegramUsageTelemetry? usageTelemetry = null)
        {
            this._logger = logger;
            this._subWay = subWay;
            _sWFunnel = sWFunnel;
            this._engineSettingsService = engineSettingsService;
            this._telegramSettingsService = telegramSettingsService;
            this._usageTelemetry = usageTelemetry;
        }

        public abstract Task HandleCallbackQuery(CallbackQuery update, string path, CallbackQueryCallbackData data);
        public abstract Task<bool> HandleMessage(Message update);

        public abstract Task RunInitCommand(long chatId);
        public abstract Task CleanUp(long chatId);
        /// <summary>
        /// Trade and Settings buttons are instance fields, one copy per controller, while the Home
        /// button and row below are static and shared.
        /// </summary>
        protected InlineKeyboardButton TradeButton = new("👨‍🚀 Trade")
        {
            CallbackData = "/trade"
        };

        protected InlineKeyboardButton SettingsButton = new("⚙ Settings")
        {
            CallbackData = "/settings"
        };

        protected void RecordActionOutcome(string action, bool succeeded)
        {
            // The null-conditional call makes this a no-op for controllers built without
            // telemetry.
            _usageTelemetry?.RecordActionOutcome(action, succeeded);
        }

        protected InlineKeyboardButton CountedOrdersButton(string callbackData)
        {
            // The count is read when the button is built, so the label shows a snapshot and does
            // not change until the keyboard is rebuilt.
            return new($"🛒 Orders ({GetActiveOrderCount()})")
            {
                CallbackData = callbackData
            };
        }

        protected InlineKeyboardButton CountedPositionsButton(string callbackData)
        {
            return new($"📍 Positions ({GetOpenPositionCount()})")
            {
                CallbackData = callbackData
            };
        }

        /// <summary>
        /// Static because the base does not hold an algo manager, so callers pass their own.
        /// </summary>
        protected static InlineKeyboardButton CountedAlgosButton(string callbackData, IExecutionAlgoManager executionAlgoManager)
        {
            // Only algos that are Running or Initializing are counted; for example, two running,
            // one initializing and three stopped give "Algos (3)".
            var activeAlgoCount = executionAlgoManager.GetSessionAlgos().Count(x =>
                x.GetAlgoInfo().State is MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.Running or MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.Initializing);

            return new InlineKeyboardButton($"💎 Algos ({activeAlgoCount})")
            {
                CallbackData = callbackData
            };
        }

        private int GetActiveOrderCount()
        {
            var showAlgoOrders = _telegramSettingsService.GetTelegramSettingsClone().ShowAlgoOrders;
            // "!= true" keeps orders whose ExecutionAlgoOrder is false or null; with
            // ShowAlgoOrders off, an active algo order is left out of the count.
            return TelegramDataProvider.GetOrders(_sWFunnel).Count(x => x.IsActive && (showAlgoOrders || x.ExecutionAlgoOrder != true));
        }

        private int GetOpenPositionCount()
        {
            // Any non-zero quantity counts, so short positions with negative quantity are
            // included.
            return TelegramDataProvider.GetPositions(_sWFunnel).Count(x => x.QuantityExchange != 0m);
        }

        public int CompareTo(BaseTelegramController? other)
        {
            // Non-null instances are compared by the culture-sensitive ordering of their concrete
            // type's short name, so two instances of the same controller type compare as equal.
            if (other is null) return -1; // Treat null as less than any instance
                                          // Compare based on the type name
            return this.GetType().Name.CompareTo(other.GetType().Name);
        }

        /// <summary>
        /// Three outcomes: no tracked id adopts the tapped message, a matching id does nothing, and
        /// a different id deletes the tracked message and adopts the tapped one; for example,
        /// tracked 10 and a tap on 12 deletes 10 and tracks 12.
        /// </summary>
        protected static async Task EnsureExpectedMessageIdMatchesCallbackMessageId(SWConcDictionary<long, int> chatIdToMessageId, CallbackQuery update, ILogger logger)
        {
            //Check that current MessageId is equal to the expected MessageId by our controller
            if (!chatIdToMessageId.TryGetValue(update.Message.Chat.Id, out var existingMessageId))
            {
                chatIdToMessageId.TryAdd(update.Message.Chat.Id, update.Message.MessageId);
            }
            else if (existingMessageId != update.Message.MessageId)
            {
                // The entry is removed before the delete and re-added after it; the TryAdd below
                // can store the new id only because the old entry is gone.
                chatIdToMessageId.TryRemove(update.Message.Chat.Id, out var _);
                await SWTelegramBot.StaticDeleteMessageAsync(update.Message.Chat.Id, existingMessageId, false, logger);
                chatIdToMessageId.TryAdd(update.Message.Chat.Id, update.Message.MessageId);
            }
        }


        /// <summary>
        /// Returns the edited or newly sent message, or null when a send attempt returns nothing;
        /// the map ends up holding the id of whatever message is now shown.
        /// </summary>
        protected async Task<Message> BaseSendOrUpdate(SWConcDictionary<long, int> chatIdToMessageId, long chatId, string messageText,  List<List<InlineKeyboardButton>>? inlineButtons)
        {
            messageText = TelegramHelper.EscapeSpecialCharacters(messageText);
            InlineKeyboardMarkup? inlineButtonsMarkup = null;
           
            if (inlineButtons is not null)
            {
                inlineButtonsMarkup = new InlineKeyboardMarkup(inlineButtons.ToArray());
            }

            bool sendNew = false;

            // If another controller drew last in this chat, this controller's tracked message is
            // stale, so a new one is sent instead of editing the old one.
            if (!SWTelegramBot.IsLastUsedControllerForChat(chatId, this))
            {
                sendNew = true;
            }
        
            if (!chatIdToMessageId.TryGetValue(chatId, out var messageId))
            {
                sendNew = true;
            }
            else if(sendNew)
            {
                //Clean up
                try
                {
                    // Removal comes first so the map never points at a deleted message, and any
                    // delete failure is ignored.
                    chatIdToMessageId.TryRemove(chatId, out var removedMessageId);
                    await SWTelegramBot.StaticDeleteMessageAsync(chatId, removedMessageId, false, _logger);
                }
                catch { }
            }

            // The edit path is taken only when this controller was last used and a tracked id
            // exists.
            if (!sendNew)
            {
                try
                {
                    var args = new EditMessageTextArgs(messageText)
                    {
                        ChatId = chatId,
                        MessageId = messageId,
                        ParseMode = "MarkdownV2",
                        ReplyMarkup = inlineButtonsMarkup
                    };
                    return await SWTelegramBot.EditMessageTextAsync(chatId, args);
                }
                catch (Exception e)
                {
                    // When an edit fails, the tracked message is dropped and deleted so the chat
                    // keeps one message per controller, and control falls through to sending a new
                    // one.
                    try
                    {
                        //So we keep the same messageId count, we remove the current message.
                        chatIdToMessageId.TryRemove(chatId, out var _);
                        await SWTelegramBot.StaticDeleteMessageAsync(chatId, messageId, false, _logger);
                    }
                    catch { }

                    sendNew = true;
                }
            }

            if (sendNew)
            {
                var args = new SendMessageArgs(chatId, messageText);
                args.ParseMode = "MarkdownV2";
                args.ReplyMarkup = inlineButtonsMarkup;
                // A new message gets a new id, which is recorded only when the send returned a
                // message.
                var response = await SWTelegramBot.SendMessageAsync(chatId, args, true, _logger);
                if (response is not null)
                {
                    chatIdToMessageId.TryAdd(chatId, response.MessageId);
                }
                return response;
            }

            throw new Exception("Well this shouldn't have happened");
        }

        /// <summary>
        /// Produces MarkdownV2 bold text, e.g. ("Orders", "3 open") gives "*Orders* 3 open"; a
        /// trailing space remains when normalText is empty.
        /// </summary>
        public string GetHeaderText(string boldText, string normalText = "")
        {
            return "*" + boldText + "* " + normalText;
        }

        protected static InlineKeyboardButton HomeButton = new("🏡 Home")
        {
            CallbackData = "/home"
        };

        /// <summary>
        /// The static row is shared by every controller, so adding to it changes every keyboard
        /// that uses it.
        /// </summary>
        protected static List<InlineKeyboardButton> HomeButtonRow = new()
        {
           HomeButton
        };
    }
}
