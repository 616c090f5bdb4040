/*
 * Builds a Telegram inline-keyboard interface for listing, inspecting and controlling the
 * execution algos that IExecutionAlgoManager holds for the session. Each chat has one tracked
 * message that every view redraws through BaseSendOrUpdate, and callbacks from any other message
 * are ignored once an "open" callback has recorded its id. The list view works from a Snapshot of
 * algo rows that is built once, sorted and paged four at a time. The details, errors and
 * bulk-confirmation views each store a per-chat session naming the snapshot to go back to. Opening
 * the list clears those sessions, so their back, confirm and action callbacks only work while the
 * matching view is on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MITEVEX.Engine.TelegramBot.UI;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Algos;
using Telegram.BotAPI.AvailableTypes;

namespace MITEVEX.Engine.TelegramBot.Controllers;

/// <summary>
/// Routes "algorithms" callback data to the views below. All per-chat state is kept in dictionaries
/// keyed by chat id, and CleanUp removes it.
/// </summary>
public class AlgorithmsTelegramController : BaseTelegramController
{
    /// <summary>
    /// Number of algos per list page. It drives the pagination helpers, the running entry numbers
    /// and the keycap detail buttons.
    /// </summary>
    private const int PageSize = 4;
    /// <summary>
    /// Source of the live algos. Every action looks an algo up again by guid here instead of
    /// trusting the rows stored in a snapshot.
    /// </summary>
    private readonly IExecutionAlgoManager _executionAlgoManager;
    /// <summary>
    /// Creates the payload for the Trade button's callback to the "trade/direct" controller.
    /// </summary>
    private readonly Trade.ITradeEntrySessionStore _tradeEntrySessionStore;
    /// <summary>
    /// Id of the message this controller edits in each chat. It is set on "open", and callbacks
    /// carrying any other message id are dropped.
    /// </summary>
    private readonly SWConcDictionary<long, int> _chatIdToMessageId = new();
    /// <summary>
    /// The list snapshot currently shown per chat. It holds the sort, direction and page used by
    /// the sort, paging, detail and bulk callbacks.
    /// </summary>
    private readonly SWConcDictionary<long, Snapshot> _snapshots = new();
    /// <summary>
    /// Set while a chat is viewing one algo's details. The "a:", "e:" and "back" callbacks need it.
    /// </summary>
    private readonly SWConcDictionary<long, DetailsSession> _detailsSessions = new();
    /// <summary>
    /// Set while a chat is viewing one algo's failed orders. The acknowledge, stop and
    /// "errors:back" callbacks need it.
    /// </summary>
    private readonly SWConcDictionary<long, ErrorsSession> _errorsSessions = new();
    /// <summary>
    /// Set between pressing Start All or Stop All and choosing Confirm or Cancel.
    /// </summary>
    private readonly SWConcDictionary<long, BulkActionSession> _bulkActionSessions = new();

    public AlgorithmsTelegramController(
        ILogger logger,
        ISubWay subWay,
        ISWFunnel swFunnel,
        IEngineSettingsService engineSettingsService,
        ITelegramSettingsService telegramSettingsService,
        IExecutionAlgoManager executionAlgoManager,
        Trade.ITradeEntrySessionStore tradeEntrySessionStore,
        Telemetry.ITelegramUsageTelemetry? usageTelemetry = null)
        : base(logger, subWay, swFunnel, engineSettingsService, telegramSettingsService, usageTelemetry)
    {
        _executionAlgoManager = executionAlgoManager;
        _tradeEntrySessionStore = tradeEntrySessionStore;
    }

    /// <summary>
    /// Checks the callback data against each known command in turn, and the first matching branch
    /// handles it. If nothing matches, for example "p:x" or a callback whose session has already
    /// been removed, the callback does nothing.
    /// </summary>
    public override async Task HandleCallbackQuery(CallbackQuery update, string path,
        CallbackQueryCallbackData data)
    {
        if (update.Message?.Chat is null) return;
        long chatId = update.Message.Chat.Id;

        if (data.Data == "open")
        {
            // Pressing "open" makes this message the one the controller edits, whatever message
            // was tracked before.
            _chatIdToMessageId.AddOrUpdate(chatId, update.Message.MessageId, (_, _) => update.Message.MessageId);
            await RunInitCommand(chatId);
            return;
        }

        // Stops stale keyboards on older messages in the chat from acting on the current state.
        if (!_chatIdToMessageId.TryGetValue(chatId, out var currentMessageId) || currentMessageId != update.Message.MessageId)
            return;

        // Targets come from the snapshot on screen, filtered to the state the action applies to:
        // paused for start, running for stop. They are stored so the confirmation counts and acts
        // on the same set the user saw.
        if ((data.Data == "bulk:start" || data.Data == "bulk:stop") &&
            _snapshots.TryGetValue(chatId, out var bulkSnapshot))
        {
            var action = data.Data == "bulk:start" ? BulkAction.Start : BulkAction.Stop;
            var targets = bulkSnapshot.Items
                .Where(x => x.Info.State == GetApplicableState(action))
                .Select(x => x.Info.AlgoGuid)
                .ToList();
            var count = targets.Count;
            // State can change after the list was drawn. If nothing qualifies any more, only a
            // toast is shown and the view stays as it is.
            if (count == 0)
            {
                SWTelegramBot.SetCallbackToast(update.Id, "No eligible algos remained.");
                return;
            }

            _bulkActionSessions.AddOrUpdate(chatId, new BulkActionSession
            {
                OriginatingSnapshot = bulkSnapshot,
                Action = action,
                TargetAlgoGuids = targets
            }, (_, _) => new BulkActionSession { OriginatingSnapshot = bulkSnapshot, Action = action, TargetAlgoGuids = targets });
            await ShowBulkActionConfirmationAsync(chatId, action, count);
            return;
        }

        // Cancel returns to the stored snapshot, so the user keeps the same sort and page.
        if (data.Data == "bulk:cancel" && _bulkActionSessions.TryRemove(chatId, out var cancelledBulkSession))
        {
            await ShowListAsync(chatId, cancelledBulkSession.OriginatingSnapshot);
            return;
        }

        // TryRemove consumes the session, so a second Confirm press matches no branch and cannot
        // run the bulk action twice.
        if (data.Data == "bulk:confirm" && _bulkActionSessions.TryRemove(chatId, out var confirmedBulkSession))
        {
            await ExecuteBulkActionAsync(chatId, update.Id, confirmedBulkSession);
            return;
        }

        // Opens details only for an algo on the current page of the stored snapshot. The algo must
        // also still exist in the manager.
        if (data.Data.StartsWith("d:") && Guid.TryParse(data.Data[2..], out var detailAlgoGuid))
        {
            if (_snapshots.TryGetValue(chatId, out var listSnapshot) &&
                GetCurrentPage(listSnapshot).Any(x => x.Info.AlgoGuid == detailAlgoGuid) &&
                _executionAlgoManager.TryGetSessionAlgo(detailAlgoGuid, out var sessionAlgo))
            {
                await ShowDetailsAsync(chatId, sessionAlgo, listSnapshot);
            }
            return;
        }

        if (data.Data == "back")
        {
            // Removing the details session before showing the list means a later "a:" or "e:"
            // press from the old keyboard no longer matches.
            if (_detailsSessions.TryRemove(chatId, out var details))
            {
                await ShowListAsync(chatId, details.OriginatingSnapshot);
            }
            return;
        }

        // The guid must match the algo whose details are open, which ties the Errors button to the
        // view that drew it.
        if (data.Data.StartsWith("e:") && Guid.TryParse(data.Data[2..], out var errorsAlgoGuid) &&
            _detailsSessions.TryGetValue(chatId, out var errorsDetails) &&
            errorsDetails.AlgoGuid == errorsAlgoGuid &&
            _executionAlgoManager.TryGetSessionAlgo(errorsAlgoGuid, out var errorsSessionAlgo))
        {
            await ShowErrorsAsync(chatId, errorsSessionAlgo, errorsDetails.OriginatingSnapshot);
            return;
        }

        // Going back removes the errors session and redraws details. ShowDetailsAsync stores a
        // fresh details session with the same originating snapshot.
        if (data.Data == "errors:back" &&
            _errorsSessions.TryRemove(chatId, out var errors) &&
            _executionAlgoManager.TryGetSessionAlgo(errors.AlgoGuid, out var errorAlgo))
        {
            await ShowDetailsAsync(chatId, errorAlgo, errors.OriginatingSnapshot);
            return;
        }

        if ((data.Data == "errors:acknowledge" || data.Data == "errors:stop") &&
            _errorsSessions.TryGetValue(chatId, out var errorsSession))
        {
            await HandleErrorsActionAsync(chatId, update.Id, errorsSession, data.Data == "errors:stop");
            return;
        }

        // Pressing the active sort again flips its direction, while a new sort starts in its
        // default direction. Example: the list is sorted by Symbol ascending; "s:Symbol" gives
        // descending, while "s:Value" gives descending because DefaultDescending(Value) is true.
        if (data.Data.StartsWith("s:") && Enum.TryParse(data.Data[2..], true, out Sort sort))
        {
            var descending = !_snapshots.TryGetValue(chatId, out var current) || current.Sort != sort
                ? DefaultDescending(sort)
                : !current.Descending;
            // Re-sorting builds a new snapshot from live data, which resets to page 0.
            await ShowListAsync(chatId, CreateSnapshot(sort, descending));
            return;
        }

        if (data.Data.StartsWith("a:") && Guid.TryParse(data.Data[2..], out var actionAlgoGuid) &&
            _detailsSessions.TryGetValue(chatId, out var actionDetails) &&
            actionDetails.AlgoGuid == actionAlgoGuid &&
            _executionAlgoManager.TryGetSessionAlgo(actionAlgoGuid, out var actionAlgo))
        {
            // Picks the telemetry label from the state at press time, in the same order as
            // ActionButton: paused starts, running stops, any other state archives.
            var action = actionAlgo.GetAlgoInfo().State switch
            {
                AlgorithmState.Paused => "algos.start",
                AlgorithmState.Running => "algos.stop",
                _ => "algos.archive"
            };
            try
            {
                switch (actionAlgo.GetAlgoInfo().State)
                {
                    case AlgorithmState.Paused:
                        await actionAlgo.Start();
                        break;
                    case AlgorithmState.Running:
                        await actionAlgo.Stop(AlgorithmStopReason.UserInitiated);
                        break;
                    // After archiving, the details of that algo are not shown again. A new
                    // symbol-sorted list is drawn instead and the method returns early.
                    default:
                        await _executionAlgoManager.ArchiveAlgo(actionAlgo);
                        RecordActionOutcome(action, true);
                        await ShowListAsync(chatId, CreateSnapshot(Sort.Symbol, false));
                        return;
                }
                RecordActionOutcome(action, true);
            }
            catch
            {
                RecordActionOutcome(action, false);
                throw;
            }
            await ShowDetailsAsync(chatId, actionAlgo, actionDetails.OriginatingSnapshot);
            return;
        }

        // Moves one page forward for "p:n" or back for "p:p". The view is redrawn only when
        // TryMovePage reports a change.
        if (data.Data is "p:n" or "p:p" && _snapshots.TryGetValue(chatId, out var paged))
        {
            if (TelegramPagination.TryMovePage(paged, PageSize, data.Data == "p:n" ? 1 : -1))
            {
                await ShowListAsync(chatId, paged);
            }
        }
    }

    /// <summary>
    /// Text messages are never consumed by this controller.
    /// </summary>
    public override Task<bool> HandleMessage(Message update) => Task.FromResult(false);

    /// <summary>
    /// The initial list is sorted by symbol, ascending.
    /// </summary>
    public override Task RunInitCommand(long chatId) =>
        ShowListAsync(chatId, CreateSnapshot(Sort.Symbol, false));

    /// <summary>
    /// Removes the snapshot and all sessions for the chat. The tracked message id in
    /// _chatIdToMessageId is left in place.
    /// </summary>
    public override Task CleanUp(long chatId)
    {
        _snapshots.TryRemove(chatId, out _);
        _detailsSessions.TryRemove(chatId, out _);
        _errorsSessions.TryRemove(chatId, out _);
        _bulkActionSessions.TryRemove(chatId, out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads every session algo once into an immutable row, so sorting and paging work on fixed
    /// values until a new snapshot is built.
    /// </summary>
    private Snapshot CreateSnapshot(Sort sort, bool descending)
    {
        // Uses a row's account instrument for the display symbol and quote currency when one
        // exists. Otherwise it falls back to info.SymbolExchange and "—".
        var rows = _executionAlgoManager.GetSessionAlgos().Select(x =>
        {
            var parameters = x.GetParamsBase();
            var feedback = x.GetFeedbackBase();
            var info = x.GetAlgoInfo();
            var accountInstrument = x.GetAccountInstrumentAtCreation();
            return new Algorithm
            {
                Info = info,
                Quantity = parameters.TotalOrderQuantity,
                Value = feedback.TotalOrderQuantityInCurrentUserCurrency,
                FilledPercent = feedback.PercentageofVolumeFilled,
                AverageExecutionPrice = feedback.AverageExecutionPrice,
                QuoteCurrency = accountInstrument?.QuoteCurrency ?? "—",
                SymbolDisplay = accountInstrument == null ? info.SymbolExchange : TelegramInstrumentFormatter.Format(accountInstrument),
                OrderSide = parameters.OrderSide,
                UnacknowledgedFailedOrderCount = GetUnacknowledgedFailedOrderCount(feedback),
                CreatedUtc = info.CreatedUTC
            };
        }).ToList();

        // Keys are returned as object, so ordering compares values through their runtime types.
        // Sort.Value, and any value not listed, falls into the default branch and sorts by Value.
        Func<Algorithm, object?> keySelector = sort switch
        {
            Sort.Symbol => x => x.SymbolDisplay,
            Sort.Quantity => x => x.Quantity,
            Sort.Filled => x => x.FilledPercent,
            Sort.Type => x => x.Info.AlgoName,
            Sort.State => x => x.Info.State,
            Sort.Date => x => x.CreatedUtc,
            _ => x => x.Value
        };
        // A snapshot always starts on the first page.
        return new Snapshot
        {
            Items = descending ? rows.OrderByDescending(keySelector).ToList() : rows.OrderBy(keySelector).ToList(),
            Sort = sort,
            Descending = descending,
            Page = 0
        };
    }

    /// <summary>
    /// Opening the list removes the details, errors and bulk sessions. Their callbacks then fall
    /// through until those views are opened again.
    /// </summary>
    private async Task ShowListAsync(long chatId, Snapshot snapshot)
    {
        _detailsSessions.TryRemove(chatId, out _);
        _errorsSessions.TryRemove(chatId, out _);
        _bulkActionSessions.TryRemove(chatId, out _);
        _snapshots.AddOrUpdate(chatId, snapshot, (_, _) => snapshot);
        // The page count is taken before ClampPage adjusts Page. This covers a stored snapshot
        // whose page may not fit the current item count.
        var pages = TelegramPagination.PageCount(snapshot, PageSize);
        TelegramPagination.ClampPage(snapshot, PageSize);
        // Entries are numbered across pages. Example: with PageSize 4 on the second page (Page 1),
        // the third entry gets 1 * 4 + 2 + 1 = 7, which matches the keycap on its detail button.
        var text = snapshot.Items.Count == 0
            ? $"{GetListHeaderText(0)}{Environment.NewLine}{Environment.NewLine}No algos.{Environment.NewLine}{Environment.NewLine}Use the arrow keys to navigate"
            : $"{GetListHeaderText(snapshot.Items.Count)}{Environment.NewLine}{Environment.NewLine}" +
              $"{string.Join(Environment.NewLine + Environment.NewLine, GetCurrentPage(snapshot).Select((algorithm, index) => FormatListEntry(algorithm, snapshot.Page * PageSize + index + 1)))}" +
              $"{Environment.NewLine}{Environment.NewLine}Use the arrow keys to navigate";
        await BaseSendOrUpdate(_chatIdToMessageId, chatId, text, ListButtons(snapshot, pages));
    }

    /// <summary>
    /// Shows the count of targets chosen when Start All or Stop All was pressed. The final numbers
    /// can differ, because the targets are checked again on confirm.
    /// </summary>
    private Task ShowBulkActionConfirmationAsync(long chatId, BulkAction action, int count)
    {
        var verb = action == BulkAction.Start ? "start" : "stop";
        return BaseSendOrUpdate(_chatIdToMessageId, chatId,
            $"💎 *Algos*{Environment.NewLine}{Environment.NewLine}Confirm {verb} {count} algos",
            new List<List<InlineKeyboardButton>>
            {
                new()
                {
                    new("Confirm") { CallbackData = new CallbackQueryCallbackData("algorithms", "bulk:confirm").ToString() },
                    new("Cancel") { CallbackData = new CallbackQueryCallbackData("algorithms", "bulk:cancel").ToString() }
                },
                HomeButtonRow
            });
    }

    /// <summary>
    /// Checks the stored guids against live state twice: once on confirm to build the eligible
    /// list, and again just before each call. Example: 5 targets where 1 has gone gives 4 eligible
    /// and skipped 1. If one then changes state, skipped becomes 2 and attempted 3. If one of those
    /// throws, the toast reads "Stopped 2; 1 failed. 2 no longer eligible."
    /// </summary>
    private async Task ExecuteBulkActionAsync(long chatId, string callbackQueryId, BulkActionSession session)
    {
        var action = session.Action;
        var applicableState = GetApplicableState(action);
        // Guids the manager no longer knows map to null. The state filter then drops them, since a
        // null algo's state cannot equal the target state, so the Cast never sees a null.
        var eligible = session.TargetAlgoGuids
            .Select(algoGuid => _executionAlgoManager.TryGetSessionAlgo(algoGuid, out var sessionAlgo) ? sessionAlgo : null)
            .Where(x => x?.GetAlgoInfo().State == applicableState)
            .Cast<ISessionAlgo>()
            .ToList();
        var skipped = session.TargetAlgoGuids.Count - eligible.Count;
        if (eligible.Count == 0)
        {
            SWTelegramBot.SetCallbackToast(callbackQueryId, "No eligible algos remained.");
            await ShowListAsync(chatId, CreateSnapshot(Sort.Symbol, false));
            return;
        }

        var attempted = 0;
        var failed = 0;
        foreach (var algo in eligible)
        {
            try
            {
                // Earlier starts or stops in this loop, or outside activity, may have changed an
                // algo's state since the eligible list was built.
                if (algo.GetAlgoInfo().State != (action == BulkAction.Start ? AlgorithmState.Paused : AlgorithmState.Running))
                {
                    skipped++;
                    continue;
                }
                attempted++;
                if (action == BulkAction.Start)
                {
                    await algo.Start();
                }
                else
                {
                    await algo.Stop(AlgorithmStopReason.UserInitiated);
                }
            }
            catch (Exception e)
            {
                failed++;
                await _logger.Error(e, nameof(ExecuteBulkActionAsync));
            }
        }
        if (attempted == 0)
        {
            SWTelegramBot.SetCallbackToast(callbackQueryId, "No eligible algos remained.");
            await ShowListAsync(chatId, CreateSnapshot(Sort.Symbol, false));
            return;
        }
        // One telemetry outcome covers the whole batch, and it counts as a success only when no
        // call failed.
        RecordActionOutcome(action == BulkAction.Start ? "algos.start_all" : "algos.stop_all", failed == 0);
        var result = action == BulkAction.Start ? "Started" : "Stopped";
        var message = failed == 0
            ? $"{result} {attempted} algo{(attempted == 1 ? string.Empty : "s")}."
            : $"{result} {attempted - failed}; {failed} failed.";
        if (skipped > 0) message += $" {skipped} no longer eligible.";
        SWTelegramBot.SetCallbackToast(callbackQueryId, message);
        await ShowListAsync(chatId, CreateSnapshot(Sort.Symbol, false));
    }

    /// <summary>
    /// Maps each bulk action to the only state it can act on.
    /// </summary>
    private static AlgorithmState GetApplicableState(BulkAction action) =>
        action == BulkAction.Start ? AlgorithmState.Paused : AlgorithmState.Running;

    /// <summary>
    /// Records which algo is open and where "back" returns, removes any errors session, then builds
    /// the page from five text blocks separated by blank lines.
    /// </summary>
    private async Task ShowDetailsAsync(long chatId, ISessionAlgo algo, Snapshot originatingSnapshot)
    {
        _errorsSessions.TryRemove(chatId, out _);
        _detailsSessions.AddOrUpdate(chatId, new DetailsSession
        {
            AlgoGuid = algo.GetAlgoGuid(),
            OriginatingSnapshot = originatingSnapshot
        }, (_, _) => new DetailsSession
        {
            AlgoGuid = algo.GetAlgoGuid(),
            OriginatingSnapshot = originatingSnapshot
        });
        var info = algo.GetAlgoInfo();
        var parameters = algo.GetParamsBase();
        var feedback = algo.GetFeedbackBase();
        var accountInstrument = algo.GetAccountInstrumentAtCreation();
        var header = FormatDetailsHeader(info, parameters, accountInstrument);
        var text = string.Join(Environment.NewLine + Environment.NewLine,
            header,
            FormatParametersTile(info, parameters, feedback, accountInstrument),
            FormatPerformanceTile(parameters, feedback),
            FormatFeesAndParticipationTile(feedback),
            FormatOrdersTile(feedback, algo));
        await BaseSendOrUpdate(_chatIdToMessageId, chatId, text, DetailButtons(info, feedback, accountInstrument));
    }

    /// <summary>
    /// Lists up to five of the newest retained log entries that are algo events and contain "order
    /// failed", matched without regard to case. The details session is left in place, so
    /// "errors:back" can redraw that algo.
    /// </summary>
    private async Task ShowErrorsAsync(long chatId, ISessionAlgo algo, Snapshot originatingSnapshot)
    {
        _errorsSessions.AddOrUpdate(chatId, new ErrorsSession
        {
            AlgoGuid = algo.GetAlgoGuid(),
            OriginatingSnapshot = originatingSnapshot
        }, (_, _) => new ErrorsSession
        {
            AlgoGuid = algo.GetAlgoGuid(),
            OriginatingSnapshot = originatingSnapshot
        });

        var info = algo.GetAlgoInfo();
        var parameters = algo.GetParamsBase();
        var accountInstrument = algo.GetAccountInstrumentAtCreation();
        var unacknowledgedCount = GetUnacknowledgedFailedOrderCount(algo.GetFeedbackBase());
        var failedOrderEntries = algo.GetRecentAlgoLogs()
                .Where(x => x.AlgoEventType == AlgoEventType.AlgoEvent &&
                            x.Entry.Contains("order failed", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.DateTimeUTC)
                .Take(5)
                .ToList();
        var failedOrderBody = failedOrderEntries.Count == 0
            ? "No retained failed-order messages are available."
            : string.Join(Environment.NewLine + Environment.NewLine, failedOrderEntries.Select(FormatFailedOrderEntry));

        var text = $"{FormatDetailsHeader(info, parameters, accountInstrument)}{Environment.NewLine}{Environment.NewLine}" +
                   $"*Unacknowledged failed orders: {unacknowledgedCount}*{Environment.NewLine}{Environment.NewLine}" +
                   $"*Failed order messages*{Environment.NewLine}{failedOrderBody}";
        await BaseSendOrUpdate(_chatIdToMessageId, chatId, text, ErrorsButtons(info));
    }

    /// <summary>
    /// Stops the algo only if a stop was requested and it is still running, then always
    /// acknowledges its failed orders. If nothing was stopped, the telemetry label is acknowledge,
    /// even when Stop was pressed.
    /// </summary>
    private async Task HandleErrorsActionAsync(long chatId, string callbackQueryId, ErrorsSession session, bool stopRequested)
    {
        // The algo may have been archived or removed after the errors view was drawn.
        if (!_executionAlgoManager.TryGetSessionAlgo(session.AlgoGuid, out var algo))
        {
            SWTelegramBot.SetCallbackToast(callbackQueryId, "This algo is no longer available.");
            return;
        }

        try
        {
            var stopped = stopRequested && algo.GetAlgoInfo().State == AlgorithmState.Running;
            if (stopped) await algo.Stop(AlgorithmStopReason.UserInitiated);
            await algo.AcknowledgeFailedAlgoOrders();
            RecordActionOutcome(stopped ? "algos.errors.stop" : "algos.errors.acknowledge", true);
            SWTelegramBot.SetCallbackToast(callbackQueryId, stopped
                ? "Algo stopped and failed orders acknowledged."
                : "Failed orders acknowledged.");
            await ShowDetailsAsync(chatId, algo, session.OriginatingSnapshot);
        }
        catch (Exception e)
        {
            await _logger.Error(e, nameof(HandleErrorsActionAsync));
            RecordActionOutcome(stopRequested ? "algos.errors.stop" : "algos.errors.acknowledge", false);
            SWTelegramBot.SetCallbackToast(callbackQueryId, "Unable to acknowledge failed orders.");
        }
    }

    /// <summary>
    /// Builds the bold title line from the symbol and exchange, then a line with the escaped algo
    /// name, order side and state.
    /// </summary>
    private string FormatDetailsHeader(AlgoInfoDTO info, ExecutionAlgoParameters parameters,
        AccountInstrumentDTO? accountInstrument)
    {
        var symbol = TelegramInstrumentFormatter.FormatTitleMarkdown(FormatSymbolDisplay(accountInstrument, info), info.ExchangeName);
        var type = TelegramHelper.EscapeDynamicText(info.AlgoName.ToString());
        return $"*💎 {symbol}*{Environment.NewLine}{type} · {parameters.OrderSide} · {info.State}";
    }

    /// <summary>
    /// The result is clamped at zero. Example: 3 failed orders with 5 acknowledged gives 0, not -2.
    /// </summary>
    private static int GetUnacknowledgedFailedOrderCount(ExecutionAlgoFeedbackDTO feedback) =>
        Math.Max(0, feedback.NumberOfFailedOrders - feedback.NumberOfAcknowledgedFailedOrders);

    /// <summary>
    /// Joins a multi-line log message onto one line, trims it and calls Truncate with 500 before
    /// escaping. The time comes from ToLocalTime, so it uses the host machine's time zone.
    /// </summary>
    private static string FormatFailedOrderEntry(AlgoLogEntryDTO entry)
    {
        var message = entry.Entry.ReplaceLineEndings(" ").Trim();
        return $"`{entry.DateTimeUTC.ToLocalTime():HH:mm:ss}` {TelegramHelper.EscapeDynamicText(message.Truncate(500))}";
    }

    /// <summary>
    /// Builds the rows in this order: sort buttons, keycap detail buttons for the current page,
    /// bulk buttons, pagination and home.
    /// </summary>
    private List<List<InlineKeyboardButton>> ListButtons(Snapshot snapshot, int pages)
    {
        var rows = new List<List<InlineKeyboardButton>>
        {
            new()
            {
                // The "p:x" callback matches no branch in HandleCallbackQuery, so this button and
                // the page label only act as labels.
                new InlineKeyboardButton("Sort By:") { CallbackData = new CallbackQueryCallbackData("algorithms", "p:x").ToString() },
                SortButton("Symbol", Sort.Symbol, snapshot),
                SortButton("Value", Sort.Value, snapshot),
                SortButton("Date", Sort.Date, snapshot)
            }
        };
        var numberButtons = GetCurrentPage(snapshot).Select((algorithm, index) => new InlineKeyboardButton(KeycapNumber(snapshot.Page * PageSize + index + 1))
        {
            CallbackData = new CallbackQueryCallbackData("algorithms", $"d:{algorithm.Info.AlgoGuid}").ToString()
        }).ToList();
        if (numberButtons.Count > 0)
        {
            rows.Add(numberButtons);
        }
        var bulkButtons = new List<InlineKeyboardButton>();
        // Each bulk button appears only when the snapshot holds at least one algo in the state
        // that action needs.
        if (snapshot.Items.Any(x => x.Info.State == AlgorithmState.Paused))
        {
            bulkButtons.Add(new("▶️ Start All") { CallbackData = new CallbackQueryCallbackData("algorithms", "bulk:start").ToString() });
        }
        if (snapshot.Items.Any(x => x.Info.State == AlgorithmState.Running))
        {
            bulkButtons.Add(new("⏹️ Stop All") { CallbackData = new CallbackQueryCallbackData("algorithms", "bulk:stop").ToString() });
        }
        if (bulkButtons.Count > 0)
        {
            rows.Add(bulkButtons);
        }
        rows.Add(new()
        {
            new InlineKeyboardButton("‹ Prev") { CallbackData = new CallbackQueryCallbackData("algorithms", "p:p").ToString() },
            new InlineKeyboardButton($"Page {snapshot.Page + 1} of {pages}") { CallbackData = new CallbackQueryCallbackData("algorithms", "p:x").ToString() },
            new InlineKeyboardButton("Next ›") { CallbackData = new CallbackQueryCallbackData("algorithms", "p:n").ToString() }
        });
        rows.Add(HomeButtonRow);
        return rows;
    }

    /// <summary>
    /// Builds the detail keyboard: Trade, Errors with the unacknowledged count, and a Start, Stop
    /// or Archive button that depends on the state, followed by Back and Home rows.
    /// </summary>
    private List<List<InlineKeyboardButton>> DetailButtons(AlgoInfoDTO info, ExecutionAlgoFeedbackDTO feedback,
        AccountInstrumentDTO? accountInstrument) => new()
    {
        new()
        {
            new InlineKeyboardButton("👨‍🚀 Trade")
            {
                // When the instrument is unknown, the trade entry session is created with an empty
                // symbol.
                CallbackData = new CallbackQueryCallbackData("trade/direct",
                    _tradeEntrySessionStore.Create(info.ApiKeyUniqueId, accountInstrument?.SymbolSW ?? string.Empty)).ToString()
            },
            new InlineKeyboardButton($"❗️ Errors ({GetUnacknowledgedFailedOrderCount(feedback)})")
            {
                CallbackData = new CallbackQueryCallbackData("algorithms", $"e:{info.AlgoGuid}").ToString()
            },
            ActionButton(info)
        },
        new() { MITEVEX.Engine.TelegramBot.UI.TelegramUi.BackButton("Algos", new CallbackQueryCallbackData("algorithms", "back").ToString()) },
        HomeButtonRow
    };

    private static List<List<InlineKeyboardButton>> ErrorsButtons(AlgoInfoDTO info)
    {
        var buttons = new List<InlineKeyboardButton>
        {
            new("Acknowledge") { CallbackData = new CallbackQueryCallbackData("algorithms", "errors:acknowledge").ToString() }
        };
        // Stop is offered only for a running algo, which matches the state check in
        // HandleErrorsActionAsync.
        if (info.State == AlgorithmState.Running)
        {
            buttons.Add(new("Stop") { CallbackData = new CallbackQueryCallbackData("algorithms", "errors:stop").ToString() });
        }

        return new()
        {
            buttons,
            new() { MITEVEX.Engine.TelegramBot.UI.TelegramUi.BackButton("Algo", new CallbackQueryCallbackData("algorithms", "errors:back").ToString()) },
            HomeButtonRow
        };
    }

    /// <summary>
    /// The label must follow the same state mapping as the "a:" branch, because that branch decides
    /// the action from the live state, not from this label.
    /// </summary>
    private static InlineKeyboardButton ActionButton(AlgoInfoDTO info) => new(info.State switch
    {
        AlgorithmState.Paused => "▶️ Start",
        AlgorithmState.Running => "⏹️ Stop",
        _ => "🧹 Archive"
    })
    {
        CallbackData = new CallbackQueryCallbackData("algorithms", $"a:{info.AlgoGuid}").ToString()
    };

    /// <summary>
    /// Only the active sort shows an arrow: "↓ " for descending and "↑ " for ascending.
    /// </summary>
    private static InlineKeyboardButton SortButton(string label, Sort sort, Snapshot snapshot) =>
        new(((snapshot.Sort == sort ? snapshot.Descending ? "↓ " : "↑ " : "") + label))
        { CallbackData = new CallbackQueryCallbackData("algorithms", $"s:{sort}").ToString() };

    private string GetListHeaderText(int count) =>
        GetHeaderText($"💎 Algos ({count})", string.Empty) + Environment.NewLine + "Sort by one of the options below";

    /// <summary>
    /// Formats one list entry: a bold keycap number and symbol, then algo type, side and state with
    /// a "❗️n" suffix when unacknowledged failures exist, then an aligned block for quantity,
    /// value, fill and average price.
    /// </summary>
    private string FormatListEntry(Algorithm algorithm, int number)
    {
        var baseCurrency = EngineUtils.ConvertToSymbolWherePossible(_engineSettingsService.GetUserBaseCurrency());
        var rows = new List<(string Label, string Value)>
        {
            ("Qty", FormatMagnitude(algorithm.Quantity)),
            ("Val", TelegramUtils.FormatCurrency(algorithm.Value, baseCurrency, TelegramFormatting.Abbreviated)),
            ("Fill", FormatPercent(algorithm.FilledPercent)),
            ("Avg Px", FormatMagnitude(algorithm.AverageExecutionPrice) + " " + algorithm.QuoteCurrency)
        };
        var failedOrderSuffix = algorithm.UnacknowledgedFailedOrderCount > 0
            ? $" · ❗️{algorithm.UnacknowledgedFailedOrderCount}"
            : string.Empty;
        return $"*{KeycapNumber(number)} {TelegramInstrumentFormatter.FormatTitleMarkdown(algorithm.SymbolDisplay, algorithm.Info.ExchangeName)}*{Environment.NewLine}{TelegramHelper.EscapeDynamicText(algorithm.Info.AlgoName.ToString())} · {algorithm.OrderSide} · {algorithm.Info.State}{failedOrderSuffix}{Environment.NewLine}{FormatRows(rows)}";
    }

    private static string FormatSymbolDisplay(AccountInstrumentDTO? accountInstrument, AlgoInfoDTO info) =>
        accountInstrument is null ? info.SymbolExchange : TelegramInstrumentFormatter.Format(accountInstrument);

    /// <summary>
    /// Shows the fixed rows first, then up to four rows read by reflection from the algo's specific
    /// parameter class.
    /// </summary>
    private string FormatParametersTile(AlgoInfoDTO info, ExecutionAlgoParameters parameters,
        ExecutionAlgoFeedbackDTO feedback, AccountInstrumentDTO? accountInstrument)
    {
        var baseCurrency = EngineUtils.ConvertToSymbolWherePossible(_engineSettingsService.GetUserBaseCurrency());
        var rows = new List<(string Label, string Value)>
        {
            ("Account", Display(info.AccountName)),
            ("Quantity", FormatMagnitude(parameters.TotalOrderQuantity) + " " + (accountInstrument?.GetDefaultQuantityCurrency() ?? "—")),
            ("Value", TelegramUtils.FormatCurrency(feedback.TotalOrderQuantityInCurrentUserCurrency, baseCurrency, TelegramFormatting.Abbreviated)),
            ("Side", Display(parameters.OrderSide)),
            ("Reduce only", parameters.ReduceOnly ? "True" : "False")
        };
        rows.AddRange(GetTypedParameterRows(parameters));
        return FormatTile("Parameters", rows);
    }

    /// <summary>
    /// Slippage against each benchmark is given in basis points. The buy or sell direction comes
    /// from the order side, so its sign follows the trade direction.
    /// </summary>
    private static string FormatPerformanceTile(ExecutionAlgoParameters parameters, ExecutionAlgoFeedbackDTO feedback)
    {
        var buySell = ExchangeUtils.GetBuySellFromOrderSide(parameters.OrderSide);
        var basic = new List<(string Label, string Value)>
        {
            ("Fill %", FormatPercent(feedback.PercentageofVolumeFilled)),
            ("Avg Exec Px", FormatMagnitude(feedback.AverageExecutionPrice))
        };
        var benchmarks = new List<(string Label, string Value)>
        {
            ("Arrival Px", FormatBasisPoints(AlgoUIHelper.CalculateSlippageInBasisPoints(feedback.AverageExecutionPrice, feedback.ArrivalPrice, buySell))),
            ("Sweep Px", FormatBasisPoints(AlgoUIHelper.CalculateSlippageInBasisPoints(feedback.AverageExecutionPrice, feedback.SweepPriceAtAlgoStart, buySell))),
            ("Market VWAP", FormatBasisPoints(AlgoUIHelper.CalculateSlippageInBasisPoints(feedback.AverageExecutionPrice, feedback.MarketVWAP, buySell))),
            ("Market TWAP", FormatBasisPoints(AlgoUIHelper.CalculateSlippageInBasisPoints(feedback.AverageExecutionPrice, feedback.MarketTWAP, buySell)))
        };
        return $"*Performance*{Environment.NewLine}{FormatRows(basic)}{Environment.NewLine}{Environment.NewLine}{FormatRows(benchmarks)}";
    }

    /// <summary>
    /// The fee row shows "—" when no basis-point figure exists, instead of formatting a null.
    /// </summary>
    private string FormatFeesAndParticipationTile(ExecutionAlgoFeedbackDTO feedback)
    {
        var baseCurrency = EngineUtils.ConvertToSymbolWherePossible(_engineSettingsService.GetUserBaseCurrency());
        return FormatTile("Fees & Participation", new List<(string Label, string Value)>
        {
            ("Exchange fees", TelegramUtils.FormatCurrency(feedback.ExchangeFeesPaidInUserCurrency, baseCurrency, TelegramFormatting.Abbreviated)),
            ("Fee", feedback.ExchangeFeesPaidInBasisPoints.HasValue ? FormatTwoDecimals(feedback.ExchangeFeesPaidInBasisPoints) + " bps" : "—"),
            ("Maker", FormatPercent(feedback.MakerPercentage)),
            ("Participation", FormatPercent(feedback.RealisedParticipationRate))
        });
    }

    /// <summary>
    /// Placed and Failed come from the feedback counters. Open, Filled and Cancelled are counted
    /// from the algo's current orders, with New and PartiallyFilled both counted as open.
    /// </summary>
    private static string FormatOrdersTile(ExecutionAlgoFeedbackDTO feedback, ISessionAlgo algo)
    {
        var orders = algo.GetOrders();
        return FormatTile("Orders", new List<(string Label, string Value)>
        {
            ("Placed", feedback.TotalNumberOfOrdersPlaced.ToString()),
            ("Failed", feedback.NumberOfFailedOrders.ToString()),
            ("Open", orders.Count(x => x.OrderState is MITEVEX.Models.EngineModels.OrderState.New or MITEVEX.Models.EngineModels.OrderState.PartiallyFilled).ToString()),
            ("Filled", orders.Count(x => x.OrderState == MITEVEX.Models.EngineModels.OrderState.Filled).ToString()),
            ("Cancelled", orders.Count(x => x.OrderState == MITEVEX.Models.EngineModels.OrderState.Cancelled).ToString())
        });
    }

    private static IReadOnlyList<Algorithm> GetCurrentPage(Snapshot snapshot) =>
        TelegramPagination.CurrentPage(snapshot, PageSize);

    /// <summary>
    /// Symbol, Type and State default to ascending. Quantity, Value, Filled and Date default to
    /// descending, so the largest or newest come first.
    /// </summary>
    private static bool DefaultDescending(Sort sort) => sort is not (Sort.Symbol or Sort.Type or Sort.State);

    /// <summary>
    /// Adds the keycap suffix to each decimal digit separately. Example: 12 becomes the keycap for
    /// 1 followed by the keycap for 2.
    /// </summary>
    private static string KeycapNumber(int number) => string.Concat(number.ToString().Select(digit => $"{digit}️⃣"));

    /// <summary>
    /// DeclaredOnly keeps only properties declared on the concrete parameter type, so none of the
    /// base-class fields already shown above are repeated. Readable simple properties with a
    /// non-null value are kept, and the first four in reflection order are shown.
    /// </summary>
    private static IEnumerable<(string Label, string Value)> GetTypedParameterRows(
        ExecutionAlgoParameters parameters) =>
        parameters.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
            .Where(x => x.CanRead && IsSimpleParameterType(x.PropertyType))
            .Select(x => (Property: x, Value: x.GetValue(parameters)))
            .Where(x => x.Value != null)
            .Take(4)
            .Select(x => (GetParameterLabel(x.Property), FormatParameterValue(x.Property, x.Value)));

    /// <summary>
    /// The two SmartTWAP properties get fixed labels. Any other property uses its DisplayName
    /// attribute, or its name when there is none.
    /// </summary>
    private static string GetParameterLabel(PropertyInfo property) => property.Name switch
    {
        nameof(SmartTWAPParams.TotalTimeSpanInSeconds) => "Total Time Span",
        nameof(SmartTWAPParams.DeviationPercent) => "Deviation",
        _ => property.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName
             ?? property.Name
    };

    /// <summary>
    /// Unwraps nullable types first, so int? or decimal? properties count as simple just like int
    /// or decimal.
    /// </summary>
    private static bool IsSimpleParameterType(Type type)
    {
        var actualType = Nullable.GetUnderlyingType(type) ?? type;
        return actualType.IsPrimitive || actualType.IsEnum || actualType == typeof(decimal) ||
               actualType == typeof(string) || actualType == typeof(DateTime);
    }

    /// <summary>
    /// A boxed non-null int? value arrives as int, so the seconds case also matches nullable
    /// properties. Other decimals use magnitude formatting, and all remaining values go through
    /// Display.
    /// </summary>
    private static string FormatParameterValue(PropertyInfo property, object value) => property.Name switch
    {
        nameof(SmartTWAPParams.TotalTimeSpanInSeconds) when value is int seconds => FormatTimeSpan(seconds),
        nameof(SmartTWAPParams.DeviationPercent) when value is decimal percentage => FormatPercent(percentage),
        _ when value is decimal decimalValue => FormatMagnitude(decimalValue),
        _ => Display(value)
    };

    private static string FormatTile(string title, IEnumerable<(string Label, string Value)> rows) =>
        $"*{title}*{Environment.NewLine}{FormatRows(rows)}";

    /// <summary>
    /// Pads every label to the longest label's length and wraps the block in backticks so the
    /// columns line up. Max needs at least one row, and every caller passes a fixed list that is
    /// not empty.
    /// </summary>
    private static string FormatRows(IEnumerable<(string Label, string Value)> rows)
    {
        var materialized = rows.ToList();
        var width = materialized.Max(x => x.Label.Length);
        return "`" + string.Join(Environment.NewLine,
            materialized.Select(x => x.Label.TruncateAndStuff(width) + " : " + TelegramHelper.EscapeCodeText(x.Value))) + "`";
    }

    /// <summary>
    /// A null input, or a null result from FormatValue, shows as "—".
    /// </summary>
    private static string FormatMagnitude(decimal? value) => value.HasValue
        ? TelegramUtils.FormatValue(value.Value, TelegramFormatting.Magnitude)?.ToString() ?? "—"
        : "—";

    private static string FormatAbbreviated(decimal? value) => value.HasValue
        ? TelegramUtils.FormatValue(value.Value, TelegramFormatting.Abbreviated)?.ToString() ?? "—"
        : "—";

    private static string FormatTwoDecimals(decimal? value) => value.HasValue
        ? TelegramUtils.FormatValue(value.Value, TelegramFormatting.TwoDecimals)?.ToString() ?? "—"
        : "—";

    /// <summary>
    /// Inputs are fractions. Example: 0.1234 becomes 12.34 before two-decimal formatting, with "%"
    /// appended.
    /// </summary>
    private static string FormatPercent(decimal? value) => value.HasValue
        ? FormatTwoDecimals(value.Value * 100m) + "%"
        : "—";

    /// <summary>
    /// Only positive values get a "+" prefix, and zero has no sign.
    /// </summary>
    private static string FormatBasisPoints(decimal? value) => value.HasValue
        ? (value.Value > 0m ? "+" : string.Empty) + FormatTwoDecimals(value.Value) + " bps"
        : "—";

    /// <summary>
    /// Keeps at most two units. Examples: 5400 s gives "1h30m", 3600 s gives "1h", 90000 s gives
    /// "25h", 90 s gives "1m" (leftover seconds are dropped) and 45 s gives "45s".
    /// </summary>
    private static string FormatTimeSpan(int seconds)
    {
        var span = TimeSpan.FromSeconds(seconds);
        if (span.TotalHours >= 1)
        {
            return span.Minutes == 0 ? $"{(int)span.TotalHours}h" : $"{(int)span.TotalHours}h{span.Minutes}m";
        }
        return span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes}m" : $"{span.Seconds}s";
    }

    /// <summary>
    /// Null, empty or whitespace-only text shows as "—".
    /// </summary>
    private static string Display(object? value) => string.IsNullOrWhiteSpace(value?.ToString()) ? "—" : value.ToString()!;

    /// <summary>
    /// One list row with values copied when the snapshot was built. They do not change until a new
    /// snapshot is made.
    /// </summary>
    private sealed class Algorithm
    {
        public required AlgoInfoDTO Info { get; init; }
        public decimal Quantity { get; init; }
        public decimal? Value { get; init; }
        public decimal FilledPercent { get; init; }
        public decimal? AverageExecutionPrice { get; init; }
        public required string QuoteCurrency { get; init; }
        public required string SymbolDisplay { get; init; }
        public OrderSide OrderSide { get; init; }
        public int UnacknowledgedFailedOrderCount { get; init; }
        public DateTime? CreatedUtc { get; init; }
    }

    /// <summary>
    /// Gets Items, Sort, Descending and Page from TelegramPagedSnapshot, which the pagination
    /// helpers read and change.
    /// </summary>
    private sealed class Snapshot : TelegramPagedSnapshot<Algorithm, Sort>;

    /// <summary>
    /// Remembers which algo's details are open and which snapshot "back" returns to.
    /// </summary>
    private sealed class DetailsSession
    {
        public required Guid AlgoGuid { get; init; }
        public required Snapshot OriginatingSnapshot { get; init; }
    }

    private sealed class ErrorsSession
    {
        public required Guid AlgoGuid { get; init; }
        public required Snapshot OriginatingSnapshot { get; init; }
    }

    /// <summary>
    /// Keeps the action, the guids captured from the snapshot on screen, and that snapshot for
    /// Cancel.
    /// </summary>
    private sealed class BulkActionSession
    {
        public required Snapshot OriginatingSnapshot { get; init; }
        public required BulkAction Action { get; init; }
        public required List<Guid> TargetAlgoGuids { get; init; }
    }

    private enum BulkAction { Start, Stop }

    /// <summary>
    /// Only Symbol, Value and Date get buttons in ListButtons. An "s:" callback naming any of these
    /// values is still handled by the sort branch.
    /// </summary>
    private enum Sort { Symbol, Quantity, Value, Filled, Type, State, Date }
}
