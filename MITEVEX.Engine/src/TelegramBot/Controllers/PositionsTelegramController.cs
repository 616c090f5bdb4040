/*
 * Drives a chat screen for open positions: a paged, sortable list, a detail view that closes one
 * position at market or with a TWAP or AdaptiveChase template, and a "close all" flow. Per-chat
 * state sits in concurrent maps keyed by chat id, and HandleCallbackQuery routes each button's
 * callback string to the step that changes that state and redraws the screen through
 * BaseSendOrUpdate. The list and detail views work from a snapshot, but every close step first
 * reads the positions again from the funnel. The bulk flow builds a plan, asks for confirmation,
 * then rebuilds it and compares signatures, so nothing is sent unless the plan the user saw still
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Engine.TelegramBot.Trade;
using MITEVEX.Engine.TelegramBot.UI;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.PositionUtilities;
using MITEVEX.WebService.Models;
using Telegram.BotAPI.AvailableTypes;

namespace MITEVEX.Engine.TelegramBot.Controllers
{
    public class PositionsTelegramController : BaseTelegramController
    {
        /// <summary>
        /// Number of positions shown per list page, and so the number of detail buttons on one
        /// page; index and page arithmetic below all use it.
        /// </summary>
        private const int PageSize = 4;
        private readonly ITheCurrencyConverter _currencyConverter;
        private readonly IExecutionAlgoHelper _executionAlgoHelper;
        private readonly ITradingDefaultsSettingsService _tradingDefaultsSettingsService;
        private readonly ITradeEntrySessionStore _tradeEntrySessionStore;
        private readonly IExecutionAlgoManager _executionAlgoManager;
        /// <summary>
        /// Chat id to the message id of the screen this controller last drew. It is handed to each
        /// BaseSendOrUpdate call and checked first in HandleCallbackQuery, so button presses on
        /// older messages are dropped.
        /// </summary>
        private readonly SWConcDictionary<long, int> _chatIdToMessageId = new();
        /// <summary>
        /// The list the user is viewing, per chat: its sorted items, sort key, direction and
        /// current page. Detail and bulk sessions keep their own reference to it so "back" and
        /// "cancel" can redraw the same list.
        /// </summary>
        private readonly SWConcDictionary<long, PositionSnapshot> _snapshots = new();
        /// <summary>
        /// Open detail view per chat. ShowListAsync, ShowResultAsync and ShowBulkResultAsync remove
        /// it, which disables the detail-only callbacks until a new detail is opened.
        /// </summary>
        private readonly SWConcDictionary<long, DetailsSession> _detailsSessions = new();
        /// <summary>
        /// Close-all session per chat, from the "bulk" button until a result is shown, the user
        /// cancels, or the list is redrawn.
        /// </summary>
        private readonly SWConcDictionary<long, BulkCloseSession> _bulkCloseSessions = new();
        /// <summary>
        /// Marks a chat that is on a result screen; "result:positions" is accepted only while an
        /// entry exists here.
        /// </summary>
        private readonly SWConcDictionary<long, ResultSession> _resultSessions = new();
        /// <summary>
        /// The one non-algo close choice; its Id forms the callback "close:market".
        /// </summary>
        private static readonly CloseOption MarketCloseOption = new("market", "Market");

        public PositionsTelegramController(
                ILogger logger,
                ISubWay subWay,
                ISWFunnel sWFunnel,
                IEngineSettingsService engineSettingsService,
                ITelegramSettingsService telegramSettingsService,
                ITradingDefaultsSettingsService tradingDefaultsSettingsService,
                IExecutionAlgoHelper executionAlgoHelper,
                ITheCurrencyConverter currencyConverter,
                ITradeEntrySessionStore tradeEntrySessionStore,
                IExecutionAlgoManager executionAlgoManager,
                Telemetry.ITelegramUsageTelemetry usageTelemetry = null) : base(
                logger,
                subWay,
                sWFunnel,
                engineSettingsService,
                telegramSettingsService,
                usageTelemetry)
        {
            _currencyConverter = currencyConverter;
            _tradingDefaultsSettingsService = tradingDefaultsSettingsService;
            _executionAlgoHelper = executionAlgoHelper;
            _tradeEntrySessionStore = tradeEntrySessionStore;
            _executionAlgoManager = executionAlgoManager;
        }

        /// <summary>
        /// Routes one button press. The branches are tested in order and the first match returns; a
        /// string that matches none, or matches but whose session is missing or at the wrong stage,
        /// does nothing.
        /// </summary>
        public override async Task HandleCallbackQuery(CallbackQuery update, string path, CallbackQueryCallbackData data)
        {
            // A callback without a message has no chat to answer, so it is ignored.
            if (update.Message?.Chat == null)
            {
                return;
            }

            long chatId = update.Message.Chat.Id;
            // Accept the press only from the latest message this controller drew for the chat;
            // buttons on older copies would act on state the user no longer sees.
            if (!_chatIdToMessageId.TryGetValue(chatId, out int messageId) || messageId != update.Message.MessageId)
            {
                return;
            }

            // Start close-all from the list's current snapshot. Each item becomes a target key of
            // (api key id, position id); positions are matched against live data again later.
            if (data.Data == "bulk" && _snapshots.TryGetValue(chatId, out var bulkSnapshot) && bulkSnapshot.Items.Count > 0)
            {
                var bulk = new BulkCloseSession
                {
                    OriginatingSnapshot = bulkSnapshot,
                    Targets = bulkSnapshot.Items.Select(x => new PositionTarget(x.ApiKeyUniqueId, x.UniqueId)).ToList()
                };
                // Replaces any earlier bulk session for the chat, so pressing "bulk" twice starts
                // over at the Choose stage with 100%.
                _bulkCloseSessions.AddOrUpdate(chatId, bulk, (_, _) => bulk);
                await ShowBulkCloseAsync(chatId, bulk);
                return;
            }

            if (data.Data == "bulk:cancel" && _bulkCloseSessions.TryRemove(chatId, out var cancelledBulk))
            {
                await ShowListAsync(chatId, cancelledBulk.OriginatingSnapshot);
                return;
            }

            // "bulk:cp:" is 8 characters, so the slice holds the number. Only 25, 50, 75 and 100
            // are accepted, and only while still choosing, since a plan built later depends on the
            // percentage.
            if (data.Data.StartsWith("bulk:cp:") && decimal.TryParse(data.Data[8..], out decimal bulkPercentage) && bulkPercentage is 25m or 50m or 75m or 100m && _bulkCloseSessions.TryGetValue(chatId, out var bulkPercentageSession) && bulkPercentageSession.Stage == BulkCloseStage.Choose)
            {
                // Pressing the already-selected percentage with nothing chosen yet changes
                // nothing, so the redraw is skipped.
                if (bulkPercentageSession.ClosePercentage == bulkPercentage / 100m && bulkPercentageSession.TemplateGuid == null && bulkPercentageSession.Plan == null)
                {
                    return;
                }
                // Stored as a fraction: "bulk:cp:75" gives 0.75. Template and plan are cleared so
                // no plan built for another percentage is reused.
                bulkPercentageSession.ClosePercentage = bulkPercentage / 100m;
                bulkPercentageSession.TemplateGuid = null;
                bulkPercentageSession.Plan = null;
                bulkPercentageSession.Stage = BulkCloseStage.Choose;
                await ShowBulkCloseAsync(chatId, bulkPercentageSession);
                return;
            }

            // Market close-all: with no template, the plan puts every live target in
            // MarketPositions, and the user is asked to confirm.
            if (data.Data == "bulk:market" && _bulkCloseSessions.TryGetValue(chatId, out var marketBulk) && marketBulk.Stage == BulkCloseStage.Choose)
            {
                marketBulk.TemplateGuid = null;
                marketBulk.Plan = await BuildBulkClosePlanAsync(marketBulk);
                marketBulk.Stage = BulkCloseStage.MarketConfirmation;
                await ShowBulkCloseAsync(chatId, marketBulk);
                return;
            }

            // "bulk:algo:" is 10 characters. The GUID must still name a TWAP or AdaptiveChase
            // template, since the settings can change between drawing the buttons and pressing
            // one.
            if (data.Data.StartsWith("bulk:algo:") && Guid.TryParse(data.Data[10..], out Guid bulkTemplateGuid) && _bulkCloseSessions.TryGetValue(chatId, out var algoBulk) && algoBulk.Stage == BulkCloseStage.Choose && TryGetSupportedTemplate(bulkTemplateGuid, out var _))
            {
                algoBulk.TemplateGuid = bulkTemplateGuid;
                // Fallback is reset so an answer given for an earlier template is not carried
                // over.
                algoBulk.IncludeMinimumFallbackAtMarket = false;
                algoBulk.Plan = await BuildBulkClosePlanAsync(algoBulk);
                // When some positions fail only the algo's size checks, the user is first asked
                // whether to close those at market; otherwise go straight to the summary.
                algoBulk.Stage = algoBulk.Plan.MinimumSizePositions.Count > 0 ? BulkCloseStage.MinimumFallback : BulkCloseStage.FinalConfirmation;
                await ShowBulkCloseAsync(chatId, algoBulk);
                return;
            }

            // Include the too-small positions as market closes; they are then counted in the
            // summary and executed with the algo actions.
            if (data.Data == "bulk:fallback:yes" && _bulkCloseSessions.TryGetValue(chatId, out var fallbackYes) && fallbackYes.Stage == BulkCloseStage.MinimumFallback)
            {
                fallbackYes.IncludeMinimumFallbackAtMarket = true;
                fallbackYes.Stage = BulkCloseStage.FinalConfirmation;
                await ShowBulkCloseAsync(chatId, fallbackYes);
                return;
            }

            // Leave the too-small positions out; they are then counted as skipped in the summary
            // and result.
            if (data.Data == "bulk:fallback:no" && _bulkCloseSessions.TryGetValue(chatId, out var fallbackNo) && fallbackNo.Stage == BulkCloseStage.MinimumFallback)
            {
                fallbackNo.IncludeMinimumFallbackAtMarket = false;
                fallbackNo.Stage = BulkCloseStage.FinalConfirmation;
                await ShowBulkCloseAsync(chatId, fallbackNo);
                return;
            }

            // Confirm is honoured only at a confirmation stage. ConfirmBulkCloseAsync rebuilds the
            // plan and may ask again instead of executing.
            if (data.Data == "bulk:confirm" && _bulkCloseSessions.TryGetValue(chatId, out var confirmBulk) && (confirmBulk.Stage == BulkCloseStage.MarketConfirmation || confirmBulk.Stage == BulkCloseStage.FinalConfirmation))
            {
                await ConfirmBulkCloseAsync(chatId, confirmBulk);
                return;
            }

            // "d:N" opens item N, numbered from 1 across all pages.
            if (data.Data.StartsWith("d:") && int.TryParse(data.Data[2..], out int detailsIndex) && _snapshots.TryGetValue(chatId, out var detailSnapshot))
            {
                // N must lie on the page being shown. On page index 1 with 4 per page, start is 5,
                // so a full page accepts 5 to 8, and item 5 is Items[4].
                int start = detailSnapshot.Page * PageSize + 1;
                if (detailsIndex >= start && detailsIndex < start + GetCurrentPage(detailSnapshot).Count)
                {
                    TelegramPosition position = detailSnapshot.Items[detailsIndex - 1];
                    // A fresh DetailsSession each time, so percentage, confirmations and
                    // validation text from an earlier detail are dropped.
                    _detailsSessions.AddOrUpdate(chatId, new DetailsSession { Position = position, OriginatingSnapshot = detailSnapshot }, (_, _) => new DetailsSession { Position = position, OriginatingSnapshot = detailSnapshot });
                    await ShowDetailAsync(chatId, _detailsSessions[chatId]);
                }
                return;
            }

            // Back from a detail redraws the snapshot the detail came from, keeping its sort and
            // page, rather than loading positions again.
            if (data.Data == "back")
            {
                if (_detailsSessions.TryRemove(chatId, out var detailsSession))
                {
                    await ShowListAsync(chatId, detailsSession.OriginatingSnapshot);
                }
                return;
            }

            // Only valid from a result screen; the list is loaded again with the default
            // symbol-ascending sort.
            if (data.Data == "result:positions" && _resultSessions.TryRemove(chatId, out _))
            {
                await ShowListAsync(chatId, CreateSnapshot(PositionSort.Symbol, false));
                return;
            }

            // Sorting loads positions again. Picking a new key, or having no snapshot, uses that
            // key's default direction; picking the active key flips it. Example: Value descending,
            // then Value gives ascending; then UPnL gives descending.
            if (data.Data.StartsWith("s:") && Enum.TryParse(data.Data[2..], true, out PositionSort sort))
            {
                bool descending = !_snapshots.TryGetValue(chatId, out var existing) || existing.Sort != sort ? DefaultDescending(sort) : !existing.Descending;
                await ShowListAsync(chatId, CreateSnapshot(sort, descending));
                return;
            }

            // Page change on the existing snapshot without reloading; the screen is redrawn only
            // when TryMovePage reports that the page moved.
            if (data.Data == "p:n" || data.Data == "p:p")
            {
                if (_snapshots.TryGetValue(chatId, out var snapshot) && TelegramPagination.TryMovePage(snapshot, PageSize, data.Data == "p:n" ? 1 : -1))
                {
                    await ShowListAsync(chatId, snapshot);
                }
                return;
            }

            // "cp:" is 3 characters. The detail-view percentage uses the same four values;
            // changing it withdraws a pending market prompt, since that prompt named the old
            // percentage.
            if (data.Data.StartsWith("cp:") && decimal.TryParse(data.Data[3..], out decimal percentage) && percentage is 25m or 50m or 75m or 100m && _detailsSessions.TryGetValue(chatId, out var percentageSession))
            {
                if (percentageSession.ClosePercentage == percentage / 100m)
                {
                    return;
                }
                percentageSession.ClosePercentage = percentage / 100m;
                percentageSession.AwaitingMarketConfirmation = false;
                await ShowDetailAsync(chatId, percentageSession);
                return;
            }

            // Market close is two-step: this only raises the prompt, and "market:confirm" sends
            // the orders.
            if (data.Data == "close:" + MarketCloseOption.Id && _detailsSessions.TryGetValue(chatId, out var marketSession))
            {
                marketSession.AwaitingMarketConfirmation = true;
                await ShowDetailAsync(chatId, marketSession);
                return;
            }

            // "close:algo:" is 11 characters. Choosing a template only validates it against the
            // live position; CloseWithAlgoAsync with validateOnly then raises the confirm prompt
            // or shows why it failed.
            if (data.Data.StartsWith("close:algo:") && Guid.TryParse(data.Data[11..], out Guid templateGuid) && _detailsSessions.TryGetValue(chatId, out var algoSession) && TryGetSupportedTemplate(templateGuid, out var _))
            {
                algoSession.SelectedAlgoTemplateGuid = templateGuid;
                algoSession.AwaitingMarketConfirmation = false;
                algoSession.ValidationFailure = null;
                await CloseWithAlgoAsync(chatId, algoSession, validateOnly: true);
                return;
            }

            // Opens the close-option chooser and clears any pending prompt or earlier validation
            // message.
            if (data.Data == "close" && _detailsSessions.TryGetValue(chatId, out var closeSession))
            {
                closeSession.IsChoosingCloseOption = true;
                closeSession.AwaitingMarketConfirmation = false;
                closeSession.AwaitingAlgoConfirmation = false;
                closeSession.ValidationFailure = null;
                await ShowDetailAsync(chatId, closeSession);
                return;
            }

            // Drops the chosen template, so a later "algo:confirm" cannot pass its check.
            if (data.Data == "algo:cancel" && _detailsSessions.TryGetValue(chatId, out var cancelSession))
            {
                cancelSession.AwaitingAlgoConfirmation = false;
                cancelSession.SelectedAlgoTemplateGuid = null;
                await ShowDetailAsync(chatId, cancelSession);
                return;
            }

            if (data.Data == "market:cancel" && _detailsSessions.TryGetValue(chatId, out var cancelMarketSession))
            {
                cancelMarketSession.AwaitingMarketConfirmation = false;
                await ShowDetailAsync(chatId, cancelMarketSession);
                return;
            }

            // The order is sent only if the market prompt is still up; a cancel or a percentage
            // change in between makes this press do nothing.
            if (data.Data == "market:confirm" && _detailsSessions.TryGetValue(chatId, out var confirmSession) && confirmSession.AwaitingMarketConfirmation)
            {
                await CloseAtMarketAsync(chatId, confirmSession);
                return;
            }

            // Starting an algo needs the confirm prompt to be up and a template chosen;
            // CloseWithAlgoAsync then validates again against the current position.
            if (data.Data == "algo:confirm" && _detailsSessions.TryGetValue(chatId, out var algoConfirmationSession) && algoConfirmationSession.AwaitingAlgoConfirmation && algoConfirmationSession.SelectedAlgoTemplateGuid != null)
            {
                await CloseWithAlgoAsync(chatId, algoConfirmationSession, validateOnly: false);
                return;
            }
        }

        /// <summary>
        /// Text messages are not handled here; false lets other handlers take them.
        /// </summary>
        public override Task<bool> HandleMessage(Message message)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Entry point: positions sorted by symbol ascending, first page.
        /// </summary>
        public override Task RunInitCommand(long chatId)
        {
            return ShowListAsync(chatId, CreateSnapshot(PositionSort.Symbol, false));
        }

        /// <summary>
        /// Drops every per-chat session. The message-id entry is kept, so the guard in
        /// HandleCallbackQuery still compares against the last drawn message.
        /// </summary>
        public override Task CleanUp(long chatId)
        {
            _snapshots.TryRemove(chatId, out _);
            _detailsSessions.TryRemove(chatId, out _);
            _bulkCloseSessions.TryRemove(chatId, out _);
            _resultSessions.TryRemove(chatId, out _);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a sorted list of the positions with a non-zero exchange quantity, starting at
        /// page 0.
        /// </summary>
        private PositionSnapshot CreateSnapshot(PositionSort sort, bool descending)
        {
            IEnumerable<TelegramPosition> positions = TelegramDataProvider.GetPositions(_sWFunnel).Where(x => x.QuantityExchange != 0);
            // Liquidation sorting leaves out positions without a liquidation distance, so the
            // count in the header can be lower than under other sorts.
            if (sort == PositionSort.Liquidation)
            {
                positions = positions.Where(x => x.AbsoluteLiquidationPercentageFromMark != null);
            }
            // The default branch handles UPnL. Null keys sort first in ascending order under the
            // default comparer.
            IOrderedEnumerable<TelegramPosition> ordered = sort switch
            {
                PositionSort.Liquidation => descending ? positions.OrderByDescending(x => x.AbsoluteLiquidationPercentageFromMark) : positions.OrderBy(x => x.AbsoluteLiquidationPercentageFromMark),
                PositionSort.Value => descending ? positions.OrderByDescending(x => x.EntryQuantityInCurrentUserCurrency) : positions.OrderBy(x => x.EntryQuantityInCurrentUserCurrency),
                PositionSort.Symbol => descending ? positions.OrderByDescending(x => x.SymbolDisplay) : positions.OrderBy(x => x.SymbolDisplay),
                _ => descending ? positions.OrderByDescending(x => x.UnrealisedPnLUserCurrency) : positions.OrderBy(x => x.UnrealisedPnLUserCurrency),
            };
            return new PositionSnapshot { Items = ordered.ToList(), Sort = sort, Descending = descending, Page = 0 };
        }

        /// <summary>
        /// Draws the list and makes this snapshot current for the chat; paging and detail buttons
        /// then refer to it.
        /// </summary>
        private async Task ShowListAsync(long chatId, PositionSnapshot snapshot)
        {
            // Opening the list ends any detail or bulk flow, so their buttons on this message no
            // longer match a session.
            _detailsSessions.TryRemove(chatId, out _);
            _bulkCloseSessions.TryRemove(chatId, out _);
            _snapshots.AddOrUpdate(chatId, snapshot, (_, _) => snapshot);
            // Page count is taken before the current page is clamped to it, for cases where the
            // snapshot's page is out of range.
            int pages = TelegramPagination.PageCount(snapshot, PageSize);
            TelegramPagination.ClampPage(snapshot, PageSize);
            // Item numbers run across pages: page index 2 begins at 2*4+1 = 9, which matches the
            // "d:N" buttons.
            string message = snapshot.Items.Count == 0
                ? GetHeaderText($"📍 Positions (0)") + Environment.NewLine + Environment.NewLine + "No positions." + Environment.NewLine + Environment.NewLine + "Use the arrow keys to navigate"
                : GetHeaderText($"📍 Positions ({snapshot.Items.Count})") + Environment.NewLine + "Sort by one of the options below" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine + Environment.NewLine, GetCurrentPage(snapshot).Select((position, index) => FormatPosition(position, snapshot.Page * PageSize + index + 1))) + Environment.NewLine + Environment.NewLine + "Use the arrow keys to navigate";
            await BaseSendOrUpdate(_chatIdToMessageId, chatId, message, ListButtons(snapshot, pages));
        }

        /// <summary>
        /// Draws one position. A validation failure takes precedence over the algo confirm
        /// question, and the market question is added independently, so a size-related algo failure
        /// shows both the reason and the offer to close at market.
        /// </summary>
        private Task ShowDetailAsync(long chatId, DetailsSession detailsSession)
        {
            // A null number gives the pin prefix used for the detail view instead of a keycap
            // index.
            string message = FormatPosition(detailsSession.Position, null);
            if (!string.IsNullOrWhiteSpace(detailsSession.ValidationFailure))
            {
                // The validation reason comes from algo code, so it is escaped before it goes into
                // Markdown.
                message += Environment.NewLine + Environment.NewLine + "Algo validation failed: " + TelegramHelper.EscapeDynamicText(detailsSession.ValidationFailure);
            }
            else if (detailsSession.AwaitingAlgoConfirmation && detailsSession.SelectedAlgoTemplateGuid is Guid selectedAlgoGuid && TryGetSupportedTemplate(selectedAlgoGuid, out var selectedTemplate))
            {
                message += $"{Environment.NewLine}{Environment.NewLine}*Are you sure you wish to close {detailsSession.ClosePercentage:P0} using {TelegramHelper.EscapeDynamicText(selectedTemplate.DisplayName)}?*";
            }
            // P0 formats the fraction with no decimals: 0.75 gives about "75 %", depending on the
            // current culture.
            if (detailsSession.AwaitingMarketConfirmation)
            {
                message += $"{Environment.NewLine}{Environment.NewLine}*Would you like to close {detailsSession.ClosePercentage:P0} at market?*";
            }
            return BaseSendOrUpdate(_chatIdToMessageId, chatId, message, DetailButtons(detailsSession));
        }

        /// <summary>
        /// Picks the keyboard by priority: market confirm, then algo confirm, then the plain detail
        /// view, then the close-option chooser. The tests follow that order so one prompt wins when
        /// several flags are set.
        /// </summary>
        private List<List<InlineKeyboardButton>> DetailButtons(DetailsSession detailsSession)
        {
            if (detailsSession.AwaitingMarketConfirmation)
            {
                return new List<List<InlineKeyboardButton>>
                {
                    new() { new("Confirm Market Close") { CallbackData = new CallbackQueryCallbackData("positions", "market:confirm").ToString() }, new("Cancel") { CallbackData = new CallbackQueryCallbackData("positions", "market:cancel").ToString() } },
                    new() { TelegramUi.BackButton("Positions", new CallbackQueryCallbackData("positions", "back").ToString()) },
                    HomeButtonRow
                };
            }
            // If the chosen template has since left the settings, this test fails and the keyboard
            // falls through to the other views.
            if (detailsSession.AwaitingAlgoConfirmation && detailsSession.SelectedAlgoTemplateGuid is Guid confirmationGuid && TryGetSupportedTemplate(confirmationGuid, out var algoConfirmationTemplate))
            {
                return new List<List<InlineKeyboardButton>>
                {
                    new() { new("Confirm " + algoConfirmationTemplate.DisplayName) { CallbackData = new CallbackQueryCallbackData("positions", "algo:confirm").ToString() }, new("Cancel") { CallbackData = new CallbackQueryCallbackData("positions", "algo:cancel").ToString() } },
                    new() { TelegramUi.BackButton("Positions", new CallbackQueryCallbackData("positions", "back").ToString()) },
                    HomeButtonRow
                };
            }
            // Plain detail view: a trade shortcut and the entry to the close chooser.
            if (!detailsSession.IsChoosingCloseOption)
            {
                return new List<List<InlineKeyboardButton>>
                {
                    new() { new("👨‍🚀 Trade") { CallbackData = new CallbackQueryCallbackData("trade/direct", _tradeEntrySessionStore.Create(detailsSession.Position.ApiKeyUniqueId, detailsSession.Position.SymbolSW)).ToString() }, new("💀 Close Position") { CallbackData = new CallbackQueryCallbackData("positions", "close").ToString() } },
                    new() { TelegramUi.BackButton("Positions", new CallbackQueryCallbackData("positions", "back").ToString()) },
                    HomeButtonRow
                };
            }

            // Chooser layout: one row of percentages, one row of non-algo options, then one row
            // per supported algo template.
            var buttons = new List<List<InlineKeyboardButton>>
            {
                new()
                {
                    ClosePercentageButton(25m, detailsSession),
                    ClosePercentageButton(50m, detailsSession),
                    ClosePercentageButton(75m, detailsSession),
                    ClosePercentageButton(100m, detailsSession)
                }
            };
            buttons.Add(GetAvailableCloseOptions().Select(option => new InlineKeyboardButton(option.Label) { CallbackData = new CallbackQueryCallbackData("positions", "close:" + option.Id).ToString() }).ToList());
            // Templates are read from settings when the keyboard is drawn; the GUID in each
            // callback is checked again when it is pressed.
            buttons.AddRange(GetSupportedTemplates().Select(template => new List<InlineKeyboardButton> { new(template.DisplayName) { CallbackData = new CallbackQueryCallbackData("positions", $"close:algo:{template.Guid}").ToString() } }));
            buttons.Add(new() { TelegramUi.BackButton("Positions", new CallbackQueryCallbackData("positions", "back").ToString()) });
            buttons.Add(HomeButtonRow);
            return buttons;
        }

        /// <summary>
        /// Ticks the selected percentage: with ClosePercentage 0.5 the 50 button reads "✓ 50%" and
        /// sends "cp:50".
        /// </summary>
        private static InlineKeyboardButton ClosePercentageButton(decimal percentage, DetailsSession detailsSession) => new($"{(detailsSession.ClosePercentage == percentage / 100m ? "✓ " : "")}{percentage:0}%") { CallbackData = new CallbackQueryCallbackData("positions", $"cp:{percentage:0}").ToString() };

        private static IReadOnlyList<CloseOption> GetAvailableCloseOptions() => new[] { MarketCloseOption };

        /// <summary>
        /// Supported close templates are the TWAP and AdaptiveChase entries in a fresh clone of the
        /// trading defaults, so edits to the settings show on the next draw.
        /// </summary>
        private IEnumerable<ClosePositionWithAlgoConfiguration> GetSupportedTemplates() => _tradingDefaultsSettingsService.GetTradingDefaultsClone().ClosePositionsAlgoParams.Values.Where(template => template.ExecutionAlgoName is ExecutionAlgoName.TWAP or ExecutionAlgoName.AdaptiveChase);

        /// <summary>
        /// True only when the GUID is non-null, present in the settings and of a supported algo
        /// type. On a false return the out value can still hold an unsupported template, so callers
        /// must not use it.
        /// </summary>
        private bool TryGetSupportedTemplate(Guid? templateGuid, out ClosePositionWithAlgoConfiguration template)
        {
            template = null;
            bool found = templateGuid != null && _tradingDefaultsSettingsService.GetTradingDefaultsClone().ClosePositionsAlgoParams.TryGetValue(templateGuid.Value, out template);
            return found && template.ExecutionAlgoName is ExecutionAlgoName.TWAP or ExecutionAlgoName.AdaptiveChase;
        }

        /// <summary>
        /// Draws the close-all screen for the session's stage. In Choose the count shown is the
        /// number of targets taken from the snapshot, not the number still open.
        /// </summary>
        private async Task ShowBulkCloseAsync(long chatId, BulkCloseSession session)
        {
            int livePositionCount = session.Targets.Count;
            if (session.Stage == BulkCloseStage.Choose)
            {
                var rows = new List<List<InlineKeyboardButton>>
                {
                    new()
                    {
                        BulkPercentageButton(25m, session),
                        BulkPercentageButton(50m, session),
                        BulkPercentageButton(75m, session),
                        BulkPercentageButton(100m, session)
                    },
                    new() { new("Market") { CallbackData = new CallbackQueryCallbackData("positions", "bulk:market").ToString() } }
                };
                rows.AddRange(GetSupportedTemplates().Select(template => new List<InlineKeyboardButton> { new(template.DisplayName) { CallbackData = new CallbackQueryCallbackData("positions", $"bulk:algo:{template.Guid}").ToString() } }));
                rows.Add(new() { new("Cancel") { CallbackData = new CallbackQueryCallbackData("positions", "bulk:cancel").ToString() } });
                rows.Add(HomeButtonRow);
                await BaseSendOrUpdate(_chatIdToMessageId, chatId, $"📍 *Close All Positions*{Environment.NewLine}{Environment.NewLine}Choose how to close {livePositionCount} positions.", rows);
                return;
            }

            // Stages after Choose need a plan; one left from the last button press is reused here
            // so the screen matches what confirm will check.
            BulkClosePlan plan = session.Plan ?? await BuildBulkClosePlanAsync(session);
            session.Plan = plan;
            if (session.Stage == BulkCloseStage.MarketConfirmation)
            {
                await BaseSendOrUpdate(_chatIdToMessageId, chatId, $"📍 *Close All Positions*{Environment.NewLine}{Environment.NewLine}*Would you like to close {plan.MarketPositions.Count} positions at market?*", ConfirmationButtons("bulk:confirm"));
                return;
            }
            if (session.Stage == BulkCloseStage.MinimumFallback)
            {
                await BaseSendOrUpdate(_chatIdToMessageId, chatId, $"📍 *Close All Positions*{Environment.NewLine}{Environment.NewLine}{plan.MinimumSizePositions.Count} positions are below the minimum algo size.{Environment.NewLine}{Environment.NewLine}*Would you like to close them at market?*", new()
                {
                    new() { new("Confirm Market Close") { CallbackData = new CallbackQueryCallbackData("positions", "bulk:fallback:yes").ToString() }, new("Cancel") { CallbackData = new CallbackQueryCallbackData("positions", "bulk:fallback:no").ToString() } },
                    new() { new("Cancel All") { CallbackData = new CallbackQueryCallbackData("positions", "bulk:cancel").ToString() } },
                    HomeButtonRow
                });
                return;
            }

            // Summary example: five targets, TWAP plan with three algo actions, one too-small and
            // one skipped position, fallback accepted. This shows 3 algo starts, 1 market close
            // and 1 skipped; with fallback declined the skip count is 2 and market closes 0.
            int marketCount = GetBulkMarketPositions(session, plan).Count;
            int skipped = plan.SkippedPositions.Count + (session.IncludeMinimumFallbackAtMarket ? 0 : plan.MinimumSizePositions.Count);
            // A template removed from the settings since planning shows as "Market" here.
            string scope = TryGetSupportedTemplate(session.TemplateGuid, out var template) ? template.DisplayName : "Market";
            string summary = $"{plan.AlgoActions.Count} {TelegramHelper.EscapeDynamicText(scope)} algo starts{Environment.NewLine}{marketCount} market closes";
            if (skipped > 0)
            {
                summary += $"{Environment.NewLine}{skipped} positions skipped due to validation";
            }
            await BaseSendOrUpdate(_chatIdToMessageId, chatId, $"📍 *Close All Positions*{Environment.NewLine}{Environment.NewLine}{summary}{Environment.NewLine}{Environment.NewLine}*Confirm these close actions?*", ConfirmationButtons("bulk:confirm"));
        }

        /// <summary>
        /// Shared confirm and cancel row for close-all; cancel goes back to the originating list.
        /// </summary>
        private static List<List<InlineKeyboardButton>> ConfirmationButtons(string confirmData) => new()
        {
            new() { new("Confirm") { CallbackData = new CallbackQueryCallbackData("positions", confirmData).ToString() }, new("Cancel") { CallbackData = new CallbackQueryCallbackData("positions", "bulk:cancel").ToString() } },
            HomeButtonRow
        };

        /// <summary>
        /// Same tick logic as the detail percentage buttons, but sends "bulk:cp:N" so the bulk
        /// branch handles it.
        /// </summary>
        private static InlineKeyboardButton BulkPercentageButton(decimal percentage, BulkCloseSession session) => new($"{(session.ClosePercentage == percentage / 100m ? "✓ " : string.Empty)}{percentage:0}%") { CallbackData = new CallbackQueryCallbackData("positions", $"bulk:cp:{percentage:0}").ToString() };

        /// <summary>
        /// Every non-flat position from all funnel updates, read at call time; used to check
        /// targets against current state.
        /// </summary>
        private List<SWPositionDTO> GetLivePositions() => _sWFunnel.GetPositions()
            .SelectMany(x => x.AddedOrUpdated)
            .Where(x => x.QuantityExchange != 0)
            .ToList();

        /// <summary>
        /// Splits the targets still open into plan buckets. Market mode puts them all in
        /// MarketPositions. A template that is no longer supported marks them all skipped.
        /// Otherwise each position is validated in turn, so one exchange lookup per position runs
        /// one after another.
        /// </summary>
        private async Task<BulkClosePlan> BuildBulkClosePlanAsync(BulkCloseSession session)
        {
            var plan = new BulkClosePlan();
            // Targets are matched by the pair of api key id and position id, as a position id on
            // its own is not treated as unique across keys.
            var targetIds = session.Targets.Select(x => (x.ApiKeyUniqueId, x.UniqueId)).ToHashSet();
            var livePositions = GetLivePositions().Where(x => targetIds.Contains((x.ApiKeyUniqueId, x.UniqueId))).ToList();
            // Targets that have closed since the snapshot: six targets with four still open gives
            // 2, reported in the result text.
            plan.NoLongerOpenCount = session.Targets.Count - livePositions.Count;

            if (session.TemplateGuid == null)
            {
                plan.MarketPositions.AddRange(livePositions);
                return plan;
            }

            if (!TryGetSupportedTemplate(session.TemplateGuid, out var template))
            {
                plan.SkippedPositions.AddRange(livePositions);
                return plan;
            }

            // Each position lands in one bucket: built algo action, failed on size or quantity
            // only, or failed for another reason, including a missing exchange or price.
            foreach (SWPositionDTO position in livePositions)
            {
                CloseAlgoBuildResult result = await TryBuildCloseAlgoAsync(position, template, session.ClosePercentage);
                if (result.Action != null)
                {
                    plan.AlgoActions.Add(result.Action);
                    continue;
                }
                if (IsMinimumAlgoFailure(result.ValidationFeedback))
                {
                    plan.MinimumSizePositions.Add(position);
                    continue;
                }
                plan.SkippedPositions.Add(position);
            }
            return plan;
        }

        /// <summary>
        /// Positions that confirm will close at market: all of them in market mode, only the
        /// too-small ones in algo mode when fallback was accepted, none otherwise.
        /// </summary>
        private List<SWPositionDTO> GetBulkMarketPositions(BulkCloseSession session, BulkClosePlan plan)
            => session.TemplateGuid == null
                ? plan.MarketPositions
                : session.IncludeMinimumFallbackAtMarket
                    ? plan.MinimumSizePositions
                    : new List<SWPositionDTO>();

        /// <summary>
        /// The list state: sorted items, sort key, direction and page index.
        /// </summary>
        private sealed class PositionSnapshot : TelegramPagedSnapshot<TelegramPosition, PositionSort>;

        /// <summary>
        /// State of one open detail view; the flags choose which prompt and keyboard
        /// ShowDetailAsync and DetailButtons draw.
        /// </summary>
        private sealed class DetailsSession
        {
            public required TelegramPosition Position { get; init; }
            public required PositionSnapshot OriginatingSnapshot { get; init; }
            public bool IsChoosingCloseOption { get; set; }
            /// <summary>
            /// Fraction of the position to close; 1 is the whole position.
            /// </summary>
            public decimal ClosePercentage { get; set; } = 1m;
            public bool AwaitingMarketConfirmation { get; set; }
            public Guid? SelectedAlgoTemplateGuid { get; set; }
            public bool AwaitingAlgoConfirmation { get; set; }
            public string? ValidationFailure { get; set; }
        }

        /// <summary>
        /// Outcome of the last close action; its existence is what "result:positions" checks.
        /// </summary>
        private sealed class ResultSession
        {
            public required TelegramPosition Position { get; init; }
            public required string ActionName { get; init; }
            public required bool IsAlgo { get; init; }
            public required bool Succeeded { get; init; }
            public string Reason { get; init; }
        }

        /// <summary>
        /// Close-all state carried between button presses; Stage starts at Choose as the enum's
        /// first value.
        /// </summary>
        private sealed class BulkCloseSession
        {
            public required PositionSnapshot OriginatingSnapshot { get; init; }
            public required List<PositionTarget> Targets { get; init; }
            public Guid? TemplateGuid { get; set; }
            public decimal ClosePercentage { get; set; } = 1m;
            public BulkCloseStage Stage { get; set; }
            public bool IncludeMinimumFallbackAtMarket { get; set; }
            public BulkClosePlan? Plan { get; set; }
        }

        /// <summary>
        /// Key of one position selected for close-all, matched against live data by both fields.
        /// </summary>
        private sealed record PositionTarget(string ApiKeyUniqueId, int UniqueId);

        /// <summary>
        /// Result of classifying the open targets; algo actions, too-small, skipped and market
        /// lists are kept apart so the summary and the execution use the same split.
        /// </summary>
        private sealed class BulkClosePlan
        {
            public List<BulkAlgoAction> AlgoActions { get; } = new();
            public List<SWPositionDTO> MinimumSizePositions { get; } = new();
            public List<SWPositionDTO> SkippedPositions { get; } = new();
            public List<SWPositionDTO> MarketPositions { get; } = new();
            public int NoLongerOpenCount { get; set; }

            /// <summary>
            /// Order-independent fingerprint of the plan. Ids are sorted within each bucket and
            /// each bucket ends with a marker, so moving a position between buckets changes it.
            /// With algo positions k1:7 and k1:3 and nothing else it is "k1:3|k1:7|-1|-2|-3|-4|0".
            /// </summary>
            public string Signature => string.Join("|",
                AlgoActions.Select(x => PositionIdentity(x.Position)).Order().Append("-1")
                    .Concat(MinimumSizePositions.Select(PositionIdentity).Order().Append("-2"))
                    .Concat(SkippedPositions.Select(PositionIdentity).Order().Append("-3"))
                    .Concat(MarketPositions.Select(PositionIdentity).Order().Append("-4"))
                    .Append(NoLongerOpenCount.ToString()));
        }

        /// <summary>
        /// Everything needed to start one close algo for one position, captured while planning.
        /// </summary>
        private sealed record BulkAlgoAction(SWPositionDTO Position, ISWExchange Exchange, ExecutionAlgoParameters Parameters, ExecutionAlgoName AlgoName);

        /// <summary>
        /// Close-all steps: choose method, confirm market, decide on too-small positions, confirm
        /// the algo summary.
        /// </summary>
        private enum BulkCloseStage
        {
            Choose,
            MarketConfirmation,
            MinimumFallback,
            FinalConfirmation
        }

        /// <summary>
        /// Action is set on success; otherwise the validation feedback and error say why.
        /// </summary>
        private sealed record CloseAlgoBuildResult(BulkAlgoAction? Action, List<ValidationFeedback> ValidationFeedback, string? Error);

        /// <summary>
        /// Builds and validates close-algo parameters for one position without starting anything;
        /// the single-position path in CloseWithAlgoAsync builds the same input.
        /// </summary>
        private async Task<CloseAlgoBuildResult> TryBuildCloseAlgoAsync(SWPositionDTO position, ClosePositionWithAlgoConfiguration template, decimal closePercentage)
        {
            // With no exchange or instrument the feedback list is empty, so IsMinimumAlgoFailure
            // is false and the position is counted as skipped.
            if (!_subWay.TryGetSWExchange(position.ApiKeyUniqueId, out var exchange) || exchange == null || !exchange.TryGetAccountInstrument(position.SymbolSW, out var instrument))
            {
                return new CloseAlgoBuildResult(null, new List<ValidationFeedback>(), "The live position or exchange instrument is unavailable.");
            }

            // A missing minimum value becomes 0, and the parameters are still built from it.
            decimal minValue = await PositionUtils.GetMinValueInDefaultCurrency(_currencyConverter, instrument, position) ?? 0;
            // The sign is flipped to trade against the position: a 2.0 long at 0.5 gives -1.0, a
            // -4 short at 0.25 gives +1.0.
            decimal quantity = -position.QuantityExchange * closePercentage;
            var input = new ClosePositionWithAlgoParameters
            {
                AccountInstrument = instrument,
                Position = position,
                ApiKey = exchange.SWExchangeInfo.KeyDTO,
                ClosePositionWithAlgoConfiguration = template,
                MinValueInDefaultQuantityCurrency = minValue,
                Quantity = quantity
            };

            // AdaptiveChase also needs clip sizes and a chase distance. They come from the
            // template's aggression levels and the trading defaults, and are rounded to the
            // instrument's quantity step and up to its price step; the distance uses the current
            // price, so no price means no algo.
            if (template is ClosePositionWithAdaptiveChaseConfiguration adaptive)
            {
                if (!PositionUtils.TryGetPrice(position, out decimal? currentPrice) || currentPrice == null)
                {
                    return new CloseAlgoBuildResult(null, new List<ValidationFeedback>(), "Current price is unavailable.");
                }
                TradingDefaultsSettingsDTO defaults = _tradingDefaultsSettingsService.GetTradingDefaultsClone();
                input = new ClosePositionWithAdaptiveChaseParameters
                {
                    AccountInstrument = instrument,
                    Position = position,
                    ApiKey = exchange.SWExchangeInfo.KeyDTO,
                    ClosePositionWithAlgoConfiguration = template,
                    MinValueInDefaultQuantityCurrency = minValue,
                    Quantity = quantity,
                    MaxOrderSize = InstrumentHelper.RoundToQuantityStepSize(instrument, MITEVEX.Utilities.Algos.AlgoUIHelper.GetMaxClipSizeFromMaxOrderSizePercentageOfTotal(MITEVEX.Utilities.Algos.AlgoUIHelper.GetAdaptiveChaseMaxClipSizeFromAggressionLevel(defaults, adaptive.MaxSizeAggressionLevel), quantity, minValue, instrument)),
                    MinOrderSize = InstrumentHelper.RoundToQuantityStepSize(instrument, MITEVEX.Utilities.Algos.AlgoUIHelper.GetMinClipSizeFromAggressionLevel(MITEVEX.Utilities.Algos.AlgoUIHelper.GetAdaptiveChaseMinClipSizeFromAggressionLevel(defaults, adaptive.MinSizeAggressionLevel), quantity, minValue, instrument)),
                    ChaseDistance = InstrumentHelper.RoundPriceStepSizeUp(instrument, MITEVEX.Utilities.Algos.AlgoUIHelper.GetOrderbookLevelFromAgressionLevel(MITEVEX.Utilities.Algos.AlgoUIHelper.GetAdaptiveChaseOrderbookLevelFromAggressionLevel(defaults, adaptive.ChaseAggressionLevel), currentPrice.Value))
                };
            }

            // A template outside the two supported algos throws, which TryGetSupportedTemplate
            // normally rules out.
            ConstructAlgoParametersForClosingPositionResult result = template.ExecutionAlgoName switch
            {
                ExecutionAlgoName.TWAP => await PositionUtils.ConstructTWAPAlgoParameters(_executionAlgoHelper, input, OrderCreationSource.FromEngine_ClosePositionsAlgo),
                ExecutionAlgoName.AdaptiveChase => await PositionUtils.ConstructAdaptiveChaseAlgoParameters(_executionAlgoHelper, input, OrderCreationSource.FromEngine_ClosePositionsAlgo),
                _ => throw new InvalidOperationException($"Unsupported close algo: {template.ExecutionAlgoName}")
            };

            // Missing parameters count as a failure even without an error flag; the feedback is
            // passed on so size failures can be picked out.
            if (result.HasError || result.AlgoParameters == null)
            {
                return new CloseAlgoBuildResult(null, result.ValidationFeedbacks, result.ErrorMessage ?? "The close algo could not be validated.");
            }
            return new CloseAlgoBuildResult(new BulkAlgoAction(position, exchange, result.AlgoParameters, template.ExecutionAlgoName), result.ValidationFeedbacks, null);
        }

        /// <summary>
        /// Same "apikey:id" form that the plan's signature sorts and joins.
        /// </summary>
        private static string PositionIdentity(SWPositionDTO position) => $"{position.ApiKeyUniqueId}:{position.UniqueId}";

        /// <summary>
        /// A failure counts as "below minimum" when any error-level feedback names a property
        /// containing "Size" or "Quantity", in any case, such as MinOrderSize; such positions can
        /// then be closed at market instead.
        /// </summary>
        private static bool IsMinimumAlgoFailure(IEnumerable<ValidationFeedback> feedback) => feedback.Any(x => x.ValidationFeedbackType == MITEVEX.Models.EngineModels.Algos.Execution.ValidationFeedbackType.Error && (x.PropertyName.Contains("Size", StringComparison.OrdinalIgnoreCase) || x.PropertyName.Contains("Quantity", StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Executes close-all. If the plan rebuilt from current data differs from the one
        /// confirmed, the new plan is shown for another confirmation instead. One failed action
        /// does not stop the others, and the count of failures is reported.
        /// </summary>
        private async Task ConfirmBulkCloseAsync(long chatId, BulkCloseSession session)
        {
            BulkClosePlan latestPlan = await BuildBulkClosePlanAsync(session);
            // Only bucket membership is compared, so the actions run are the freshly built ones
            // even when the signature matches.
            if (session.Plan == null || latestPlan.Signature != session.Plan.Signature)
            {
                session.Plan = latestPlan;
                // Stage for the new confirmation: ask about too-small positions if some exist and
                // fallback was not accepted, otherwise the algo summary, or the market prompt when
                // no template is set.
                session.Stage = session.TemplateGuid != null && latestPlan.MinimumSizePositions.Count > 0 && !session.IncludeMinimumFallbackAtMarket
                    ? BulkCloseStage.MinimumFallback
                    : session.TemplateGuid != null ? BulkCloseStage.FinalConfirmation : BulkCloseStage.MarketConfirmation;
                await ShowBulkCloseAsync(chatId, session);
                return;
            }

            List<SWPositionDTO> marketPositions = GetBulkMarketPositions(session, latestPlan);
            int requested = latestPlan.AlgoActions.Count + marketPositions.Count;
            // Nothing to do, for example every target closed or failed validation: go straight to
            // the result without sending.
            if (requested == 0)
            {
                await ShowBulkResultAsync(chatId, 0, 0, latestPlan.SkippedPositions.Count + latestPlan.MinimumSizePositions.Count, latestPlan.NoLongerOpenCount);
                return;
            }

            int failures = 0;
            foreach (BulkAlgoAction action in latestPlan.AlgoActions)
            {
                try
                {
                    (bool success, ISessionAlgo? algo, _) = await _executionAlgoHelper.InstantiateSessionAlgo(action.AlgoName, action.Exchange.SWExchangeInfo.KeyDTO.UniqueId);
                    // Each algo counts as one failure if it cannot be instantiated or its Create
                    // call fails; only a created algo is started.
                    if (!success || algo == null || !(await algo.Create(action.Parameters, OrderCreationSource.FromEngine_ClosePositionsAlgo)).Success)
                    {
                        failures++;
                        continue;
                    }
                    await algo.Start();
                }
                catch (Exception ex)
                {
                    // A thrown exception is logged and counted, and the loop goes on to the next
                    // action.
                    await _logger.Error(ex, nameof(ConfirmBulkCloseAsync));
                    failures++;
                }
            }

            foreach (SWPositionDTO position in marketPositions)
            {
                try
                {
                    // The exchange and instrument are looked up again at send time, since they may
                    // be gone since planning.
                    if (!_subWay.TryGetSWExchange(position.ApiKeyUniqueId, out var exchange) || exchange == null || !exchange.TryGetAccountInstrument(position.SymbolSW, out var instrument))
                    {
                        failures++;
                        continue;
                    }
                    // Too-small positions included as a fallback are closed with the same
                    // percentage as the algo actions.
                    var closeAction = await PositionUtils.CreateCloseAtMarketAction(position, exchange.SWExchangeInfo.KeyDTO, instrument, session.ClosePercentage, OrderCreationSource.FromEngine_ClosePositionsAlgoManual, _currencyConverter, exchange.IBob);
                    // One order is sent singly and several as a batch; none produces an empty
                    // list, which is then a failure.
                    List<SWPlaceOrderFeedback> responses = closeAction.CorrectlySizedOrders.Count switch
                    {
                        0 => new List<SWPlaceOrderFeedback>(),
                        1 => new List<SWPlaceOrderFeedback> { await exchange.PlaceOrder(closeAction.CorrectlySizedOrders[0]) },
                        _ => await exchange.PlaceBatchOrder(closeAction.CorrectlySizedOrders)
                    };
                    // One failure per position, however many of its orders failed: no orders, a
                    // missing response, or any response other than ApiSuccessful.
                    if (closeAction.CorrectlySizedOrders.Count == 0 || responses.Count != closeAction.CorrectlySizedOrders.Count || responses.Any(x => x.TradeState != TradeState.ApiSuccessful))
                    {
                        failures++;
                    }
                }
                catch (Exception ex)
                {
                    await _logger.Error(ex, nameof(ConfirmBulkCloseAsync));
                    failures++;
                }
            }

            await ShowBulkResultAsync(chatId, requested, failures, latestPlan.SkippedPositions.Count + (session.IncludeMinimumFallbackAtMarket ? 0 : latestPlan.MinimumSizePositions.Count), latestPlan.NoLongerOpenCount);
        }

        /// <summary>
        /// Ends close-all on a result screen. Telemetry counts success only when something was sent
        /// and nothing failed.
        /// </summary>
        private Task ShowBulkResultAsync(long chatId, int requested, int failures, int skipped, int noLongerOpen = 0)
        {
            RecordActionOutcome("positions.close_all", requested > 0 && failures == 0);
            _bulkCloseSessions.TryRemove(chatId, out _);
            _detailsSessions.TryRemove(chatId, out _);
            // A placeholder position is stored only so the result screen's positions button passes
            // its session check.
            _resultSessions.AddOrUpdate(chatId, new ResultSession { Position = new TelegramPosition(), ActionName = "Bulk close", IsAlgo = false, Succeeded = failures == 0, Reason = null }, (_, _) => new ResultSession { Position = new TelegramPosition(), ActionName = "Bulk close", IsAlgo = false, Succeeded = failures == 0, Reason = null });
            // Example: 4 sent, 1 failed, 2 skipped gives "1 position close actions failed. 2
            // positions were skipped due to validation."
            string message = requested == 0 ? "No position close actions could be prepared." : failures == 0 ? $"All {requested} position close actions submitted successfully." : $"{failures} position close actions failed.";
            if (skipped > 0) message += $" {skipped} positions were skipped due to validation.";
            if (noLongerOpen > 0) message += $" {noLongerOpen} positions were no longer open.";
            return BaseSendOrUpdate(_chatIdToMessageId, chatId, "📍 *Close All Positions*" + Environment.NewLine + Environment.NewLine + message, new()
            {
                new() { CountedPositionsButton(new CallbackQueryCallbackData("positions", "result:positions").ToString()), BaseTelegramController.CountedAlgosButton(new CallbackQueryCallbackData("algorithms", "open").ToString(), _executionAlgoManager) },
                HomeButtonRow
            });
        }

        /// <summary>
        /// Sends the market close for one detail and always ends on the result screen, whether it
        /// worked, failed or threw.
        /// </summary>
        private async Task CloseAtMarketAsync(long chatId, DetailsSession detailsSession)
        {
            string failure = null;
            try
            {
                // Looks the position up again in live data by both ids and requires a non-zero
                // quantity, so a position closed since the snapshot is reported as unavailable.
                SWPositionDTO position = _sWFunnel.GetPositions().SelectMany(x => x.AddedOrUpdated).FirstOrDefault(x => x.UniqueId == detailsSession.Position.UniqueId && x.ApiKeyUniqueId == detailsSession.Position.ApiKeyUniqueId && x.QuantityExchange != 0);
                if (position is not null && _subWay.TryGetSWExchange(position.ApiKeyUniqueId, out var exchange) && exchange != null && exchange.TryGetAccountInstrument(position.SymbolSW, out var instrument))
                {
                    var action = await PositionUtils.CreateCloseAtMarketAction(position, exchange.SWExchangeInfo.KeyDTO, instrument, detailsSession.ClosePercentage, OrderCreationSource.FromEngine_ClosePositionsAlgoManual, _currencyConverter, exchange.IBob);
                    // Same single, batch or none dispatch as the bulk market path.
                    var results = action.CorrectlySizedOrders.Count switch
                    {
                        1 => new List<MITEVEX.Models.EngineModels.TradingFeedback.SWPlaceOrderFeedback> { await exchange.PlaceOrder(action.CorrectlySizedOrders[0]) },
                        > 1 => await exchange.PlaceBatchOrder(action.CorrectlySizedOrders),
                        _ => new List<MITEVEX.Models.EngineModels.TradingFeedback.SWPlaceOrderFeedback>()
                    };
                    if (action.CorrectlySizedOrders.Count == 0)
                    {
                        failure = "No correctly sized market close order could be created.";
                    }
                    else if (results.Count != action.CorrectlySizedOrders.Count || results.Any(x => x.TradeState != MITEVEX.Models.EngineModels.TradeState.ApiSuccessful))
                    {
                        // The first rejected order's error message is shown; a missing response
                        // with no rejection gives the generic text.
                        failure = results.FirstOrDefault(x => x.TradeState != MITEVEX.Models.EngineModels.TradeState.ApiSuccessful)?.ErrorMessage ?? "The exchange did not accept every close order.";
                    }
                }
                else
                {
                    failure = "The live position or exchange instrument is unavailable.";
                }
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(CloseAtMarketAsync));
                failure = "An unexpected error occurred while submitting the market close.";
            }

            await ShowResultAsync(chatId, detailsSession.Position, "Market", false, failure == null, failure);
        }

        /// <summary>
        /// Validates or starts a close algo for one detail. With validateOnly it stops at the
        /// confirm prompt; otherwise it rebuilds and validates against the current position, then
        /// creates and starts the algo. Failures before validation go to the result screen;
        /// validation failures stay on the detail view.
        /// </summary>
        private async Task CloseWithAlgoAsync(long chatId, DetailsSession detailsSession, bool validateOnly = false)
        {
            try
            {
                // Read again from live data so a confirmed close uses the current quantity rather
                // than the snapshot's.
                SWPositionDTO position = _sWFunnel.GetPositions().SelectMany(x => x.AddedOrUpdated).FirstOrDefault(x => x.UniqueId == detailsSession.Position.UniqueId && x.ApiKeyUniqueId == detailsSession.Position.ApiKeyUniqueId && x.QuantityExchange != 0);
                if (position is null || !TryGetSupportedTemplate(detailsSession.SelectedAlgoTemplateGuid, out var closeAlgoTemplate) || !_subWay.TryGetSWExchange(position.ApiKeyUniqueId, out var exchange) || exchange == null || !exchange.TryGetAccountInstrument(position.SymbolSW, out var instrument))
                {
                    await ShowResultAsync(chatId, detailsSession.Position, "Close algo", true, false, "The live position, template, or exchange instrument is unavailable.");
                    return;
                }

                decimal minValue = await PositionUtils.GetMinValueInDefaultCurrency(_currencyConverter, instrument, position) ?? 0;
                // Same sign flip as the bulk path: a 3 long at 1 gives -3.
                decimal quantity = -position.QuantityExchange * detailsSession.ClosePercentage;
                var input = new ClosePositionWithAlgoParameters
                {
                    AccountInstrument = instrument,
                    Position = position,
                    ApiKey = exchange.SWExchangeInfo.KeyDTO,
                    ClosePositionWithAlgoConfiguration = closeAlgoTemplate,
                    MinValueInDefaultQuantityCurrency = minValue,
                    Quantity = quantity
                };
                // AdaptiveChase clip sizes and chase distance are derived as in
                // TryBuildCloseAlgoAsync; a missing price ends on the result screen.
                if (closeAlgoTemplate is ClosePositionWithAdaptiveChaseConfiguration adaptive)
                {
                    if (!PositionUtils.TryGetPrice(position, out decimal? price) || price == null)
                    {
                        await ShowResultAsync(chatId, detailsSession.Position, closeAlgoTemplate.DisplayName, true, false, "Current price is unavailable.");
                        return;
                    }
                    var settings = _tradingDefaultsSettingsService.GetTradingDefaultsClone();
                    input = new ClosePositionWithAdaptiveChaseParameters
                    {
                        AccountInstrument = instrument,
                        Position = position,
                        ApiKey = exchange.SWExchangeInfo.KeyDTO,
                        ClosePositionWithAlgoConfiguration = closeAlgoTemplate,
                        MinValueInDefaultQuantityCurrency = minValue,
                        Quantity = quantity,
                        MaxOrderSize = InstrumentHelper.RoundToQuantityStepSize(instrument, MITEVEX.Utilities.Algos.AlgoUIHelper.GetMaxClipSizeFromMaxOrderSizePercentageOfTotal(MITEVEX.Utilities.Algos.AlgoUIHelper.GetAdaptiveChaseMaxClipSizeFromAggressionLevel(settings, adaptive.MaxSizeAggressionLevel), quantity, minValue, instrument)),
                        MinOrderSize = InstrumentHelper.RoundToQuantityStepSize(instrument, MITEVEX.Utilities.Algos.AlgoUIHelper.GetMinClipSizeFromAggressionLevel(MITEVEX.Utilities.Algos.AlgoUIHelper.GetAdaptiveChaseMinClipSizeFromAggressionLevel(settings, adaptive.MinSizeAggressionLevel), quantity, minValue, instrument)),
                        ChaseDistance = InstrumentHelper.RoundPriceStepSizeUp(instrument, MITEVEX.Utilities.Algos.AlgoUIHelper.GetOrderbookLevelFromAgressionLevel(MITEVEX.Utilities.Algos.AlgoUIHelper.GetAdaptiveChaseOrderbookLevelFromAggressionLevel(settings, adaptive.ChaseAggressionLevel), price.Value))
                    };
                }

                ConstructAlgoParametersForClosingPositionResult result = closeAlgoTemplate.ExecutionAlgoName switch
                {
                    ExecutionAlgoName.TWAP => await PositionUtils.ConstructTWAPAlgoParameters(_executionAlgoHelper, input),
                    ExecutionAlgoName.AdaptiveChase => await PositionUtils.ConstructAdaptiveChaseAlgoParameters(_executionAlgoHelper, input),
                    _ => throw new InvalidOperationException($"Unsupported close algo: {closeAlgoTemplate.ExecutionAlgoName}")
                };

                if (result.HasError || result.AlgoParameters == null)
                {
                    detailsSession.AwaitingAlgoConfirmation = false;
                    detailsSession.ValidationFailure = result.ErrorMessage?.Trim() ?? "The close algo could not be validated.";
                    // When the failure is size-related, the market prompt is raised so the user
                    // can close that portion at market instead.
                    detailsSession.AwaitingMarketConfirmation = IsMinimumAlgoFailure(result.ValidationFeedbacks);
                    await ShowDetailAsync(chatId, detailsSession);
                    return;
                }
                // Template selection stops here: validation passed, so ask for confirmation
                // without creating anything.
                if (validateOnly)
                {
                    detailsSession.AwaitingAlgoConfirmation = true;
                    await ShowDetailAsync(chatId, detailsSession);
                    return;
                }
                (bool success, ISessionAlgo? algo, _) = await _executionAlgoHelper.InstantiateSessionAlgo(closeAlgoTemplate.ExecutionAlgoName, exchange.SWExchangeInfo.KeyDTO.UniqueId);
                if (!success || algo == null)
                {
                    await ShowResultAsync(chatId, detailsSession.Position, closeAlgoTemplate.DisplayName, true, false, "The close algo could not be created.");
                    return;
                }
                AlgoCreationFeedback creationFeedback = await algo.Create(result.AlgoParameters, OrderCreationSource.FromEngine_ClosePositionsAlgo);
                if (!creationFeedback.Success)
                {
                    await ShowResultAsync(chatId, detailsSession.Position, closeAlgoTemplate.DisplayName, true, false, creationFeedback.ErrorMessage ?? "The close algo could not be created.");
                    return;
                }
                // The algo is started only after Create succeeds; the result screen then reports
                // it as started.
                await algo.Start();
                await ShowResultAsync(chatId, detailsSession.Position, closeAlgoTemplate.DisplayName, true, true, null);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(CloseWithAlgoAsync));
                await ShowResultAsync(chatId, detailsSession.Position, "Close algo", true, false, "An unexpected error occurred while starting the close algo.");
            }
        }

        /// <summary>
        /// Draws the outcome of a single close and leaves the detail flow, so its buttons on this
        /// message stop working.
        /// </summary>
        private Task ShowResultAsync(long chatId, TelegramPosition position, string actionName, bool isAlgo, bool succeeded, string? reason)
        {
            RecordActionOutcome(isAlgo ? "positions.close_algo" : "positions.close_market", succeeded);
            DetailsSession removed;
            _detailsSessions.TryRemove(chatId, out removed);
            var result = new ResultSession { Position = position, ActionName = actionName, IsAlgo = isAlgo, Succeeded = succeeded, Reason = reason };
            _resultSessions.AddOrUpdate(chatId, result, (_, _) => result);

            // The side comes from the snapshot's quantity sign: 0 or more reads CloseLong, below 0
            // reads CloseShort.
            string side = position.QuantityExchange >= 0 ? "CloseLong" : "CloseShort";
            string status = succeeded ? (isAlgo ? "Started" : "Placed") : "Failed";
            string icon = isAlgo ? "💎" : "🛒";
            string outcome = succeeded
                ? (isAlgo ? actionName + " started successfully." : "Market close order submitted successfully.")
                : (isAlgo ? actionName : "Market close order") + " failed: " + (reason ?? "Unknown error");
            string message = $"{icon} *{TelegramInstrumentFormatter.FormatTitleMarkdown(position.SymbolDisplay, position.ExchangeName)}*{Environment.NewLine}{TelegramHelper.EscapeDynamicText(actionName)} · {side} · {status}{Environment.NewLine}{Environment.NewLine}{TelegramHelper.EscapeDynamicText(outcome)}";

            // Algo results also get a button to the algorithms screen.
            var buttons = new List<List<InlineKeyboardButton>>();
            if (isAlgo)
            {
                buttons.Add(new List<InlineKeyboardButton> { CountedPositionsButton(new CallbackQueryCallbackData("positions", "result:positions").ToString()), BaseTelegramController.CountedAlgosButton(new CallbackQueryCallbackData("algorithms", "open").ToString(), _executionAlgoManager) });
            }
            else
            {
                buttons.Add(new List<InlineKeyboardButton> { CountedPositionsButton(new CallbackQueryCallbackData("positions", "result:positions").ToString()) });
            }
            buttons.Add(BaseTelegramController.HomeButtonRow);
            return BaseSendOrUpdate(_chatIdToMessageId, chatId, message, buttons);
        }

        /// <summary>
        /// List keyboard: sort row, numbered detail buttons for this page, close-all if there are
        /// items, pager and home.
        /// </summary>
        private List<List<InlineKeyboardButton>> ListButtons(PositionSnapshot snapshot, int pages)
        {
            var buttons = new List<List<InlineKeyboardButton>>
            {
                new()
                {
                    // The "Sort By:" label and the page label send "p:x", which no branch of
                    // HandleCallbackQuery matches, so pressing them does nothing.
                    new("Sort By:") { CallbackData = new CallbackQueryCallbackData("positions", "p:x").ToString() },
                    SortButton("Symbol", PositionSort.Symbol, snapshot),
                    SortButton("Value", PositionSort.Value, snapshot),
                    SortButton("UPnL", PositionSort.UPnL, snapshot),
                    SortButton("Liq%", PositionSort.Liquidation, snapshot)
                }
            };
            // Each number sends its index across all pages, the same numbering as the text and the
            // "d:" check.
            var numbers = GetCurrentPage(snapshot).Select((_, index) => new InlineKeyboardButton(KeycapNumber(snapshot.Page * PageSize + index + 1)) { CallbackData = new CallbackQueryCallbackData("positions", $"d:{snapshot.Page * PageSize + index + 1}").ToString() }).ToList();
            if (numbers.Count > 0)
            {
                buttons.Add(numbers);
            }
            if (snapshot.Items.Count > 0)
            {
                buttons.Add(new() { new("💀 Close All Positions") { CallbackData = new CallbackQueryCallbackData("positions", "bulk").ToString() } });
            }
            // Prev and Next are always drawn; TelegramPagination decides whether a move happens.
            buttons.Add(new()
            {
                new("‹ Prev") { CallbackData = new CallbackQueryCallbackData("positions", "p:p").ToString() },
                new($"Page {snapshot.Page + 1} of {pages}") { CallbackData = new CallbackQueryCallbackData("positions", "p:x").ToString() },
                new("Next ›") { CallbackData = new CallbackQueryCallbackData("positions", "p:n").ToString() }
            });
            buttons.Add(BaseTelegramController.HomeButtonRow);
            return buttons;
        }

        /// <summary>
        /// Renders one position. The quantity, value, price, UPnL and liquidation lines sit in a
        /// code span so their labels line up, and code-span text is escaped with EscapeCodeText.
        /// </summary>
        private string FormatPosition(TelegramPosition position, int? number)
        {
            // The liquidation value is multiplied by 100 for display, and anything above 500 shows
            // as ">500": a raw 0.034 shows as 3.4, a raw 6 as ">500".
            const int liquidationUnitThreshold = 100;
            const int liquidationExtremeValue = 500;
            string target = EngineUtils.ConvertToSymbolWherePossible(_engineSettingsService.GetUserBaseCurrency());
            decimal? liquidationPercentage = position.AbsoluteLiquidationPercentageFromMark * liquidationUnitThreshold;
            string liq = liquidationPercentage != null
                ? (liquidationPercentage > liquidationExtremeValue ? $">{liquidationExtremeValue}" : FormatMagnitude(liquidationPercentage))
                : "—";
            // UPnL is marked approximate and drawn as a dash when unknown.
            string upnl = position.UnrealisedPnLUserCurrency != null ? $"≈{TelegramUtils.FormatCurrency(position.UnrealisedPnLUserCurrency, target, TelegramFormatting.Abbreviated)}" : "—";
            string prefix = number == null ? "📍 " : KeycapNumber(number.Value) + " ";
            return $"{prefix}*{TelegramInstrumentFormatter.FormatTitleMarkdown(position.SymbolDisplay, position.ExchangeName)}*{Environment.NewLine}{position.PositionSide} · {position.MarginMode} · x{FormatMagnitude(position.Leverage)}{Environment.NewLine}{Environment.NewLine}`Qty   : {FormatMagnitude(position.QuantityExchange)} {TelegramHelper.EscapeCodeText(position.QuantityExchangeUnit)}{Environment.NewLine}Value : {TelegramUtils.FormatCurrency(position.EntryQuantityInCurrentUserCurrency, target, TelegramFormatting.Abbreviated)}{Environment.NewLine}Entry : {FormatPrice(position.EntryPriceQuoteCurrency)} {TelegramHelper.EscapeCodeText(position.QuoteCurrency)}{Environment.NewLine}Mark  : {FormatMagnitude(position.MarkPriceQuoteCurrency)} {TelegramHelper.EscapeCodeText(position.QuoteCurrency)}{Environment.NewLine}UPnL  : {upnl}{Environment.NewLine}Liq%  : {liq}`";
        }

        /// <summary>
        /// Items on the snapshot's current page, using the same PageSize as the index checks.
        /// </summary>
        private static IReadOnlyList<TelegramPosition> GetCurrentPage(PositionSnapshot snapshot) => TelegramPagination.CurrentPage(snapshot, PageSize);

        /// <summary>
        /// First-press direction: Value and UPnL start descending, Symbol and Liquidation
        /// ascending.
        /// </summary>
        private static bool DefaultDescending(PositionSort sort) => sort != PositionSort.Liquidation && sort != PositionSort.Symbol;

        /// <summary>
        /// The active sort shows an arrow for its direction; every button sends its key, and
        /// HandleCallbackQuery decides whether to flip.
        /// </summary>
        private static InlineKeyboardButton SortButton(string label, PositionSort sort, PositionSnapshot snapshot) => new($"{(snapshot.Sort == sort ? (snapshot.Descending ? "↓ " : "↑ ") : "")}{label}") { CallbackData = new CallbackQueryCallbackData("positions", $"s:{sort}").ToString() };

        private static string KeycapNumber(int number) => TelegramUi.KeycapNumber(number);

        /// <summary>
        /// A dash stands in both for a null value and for a formatter that returns null.
        /// </summary>
        private static string FormatMagnitude(decimal? value) => value == null ? "—" : TelegramUtils.FormatValue(value.Value, TelegramFormatting.Magnitude)?.ToString() ?? "—";

        private static string FormatPrice(decimal? value) => value == null ? "—" : TelegramUtils.FormatValue(value.Value, TelegramFormatting.RemoveTrailingZeros)?.ToString() ?? "—";

        private static string FormatAbbreviated(decimal? value) => value == null ? "—" : TelegramUtils.FormatValue(value.Value, TelegramFormatting.Abbreviated)?.ToString() ?? "—";

        /// <summary>
        /// Sort keys; the enum name is carried in the "s:" callback and parsed back
        /// case-insensitively.
        /// </summary>
        private enum PositionSort
        {
            Liquidation,
            Value,
            UPnL,
            Symbol
        }

        /// <summary>
        /// A non-algo close choice: Id goes into the "close:" callback, Label onto the button.
        /// </summary>
        private sealed record CloseOption(string Id, string Label);
    }
}
