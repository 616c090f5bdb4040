/*
 * Drives a per-chat Telegram watchlist of favourite instruments: a paged, sortable list, a details
 * view with trade and favourite buttons, and a multi-step editor for picking favourites from an
 * exchange's tradeable instruments. HandleCallbackQuery checks the callback data strings in a
 * fixed order, and HandleMessage passes a typed search term to an edit session that is waiting for
 * one. Per-chat state lives in four concurrent dictionaries keyed by chat id: the message being
 * drawn into, the current list snapshot, an open details session and an open edit session. Every
 * view is drawn through BaseSendOrUpdate with _messageIds. Only the "open" and trade-return
 * callbacks may bind a new message; all other callbacks must come from the bound message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telegram.BotAPI.AvailableTypes;
using log4net;
using MITEVEX.Engine.TelegramBot.Services;
using MITEVEX.Engine.TelegramBot.Trade;
using MITEVEX.Engine.TelegramBot.UI;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.TelegramBot.Controllers
{
    /// <summary>
    /// Its callbacks use the "watchlist" path, except for the trade button. That button targets
    /// "trade/direct" and carries a "watchlist/return" callback, so the trade flow can hand control
    /// back to this item's details view.
    /// </summary>
    public sealed class WatchlistTelegramController : BaseTelegramController
    {
        /// <summary>
        /// Sort keys for the list are parsed case-insensitively from "s:" callbacks. Symbol starts
        /// ascending and the two numeric keys start descending, as set by DefaultDescending.
        /// </summary>
        private enum Sort
        {
            Symbol,
            Volume,
            Change24Hr
        }

        /// <summary>
        /// An ordered copy of the watchlist items together with the active sort, direction and
        /// page. The list is redrawn from it without refetching until a sort change, a committed
        /// edit or a favourite toggle builds a new one.
        /// </summary>
        private sealed class Snapshot : TelegramPagedSnapshot<TelegramWatchlistItem, Sort>;

        /// <summary>
        /// State for one open details view. FavouriteChanged records that the favourite set was
        /// altered here, so the back button rebuilds the list instead of reusing the old snapshot.
        /// </summary>
        private sealed class DetailsSession
        {
            public required TelegramWatchlistItem Item { get; init; }
            public required Snapshot OriginatingSnapshot { get; init; }
            public bool IsFavourite { get; set; }
            public bool FavouriteChanged { get; set; }
        }

        /// <summary>
        /// Pending editor state. Favourite toggles are staged in FavouriteChanges and
        /// ChangedInstruments, keyed by instrument HashCode, and are written to the favourites
        /// service only on Done. The staged toggles persist when the user switches exchange, while
        /// the loaded instruments, tokens, search term and page are reset.
        /// </summary>
        private sealed class EditSession
        {
            public required Snapshot OriginatingSnapshot { get; init; }
            public ExchangeName? ExchangeName { get; set; }
            public List<SWInstrumentDTO> Instruments { get; set; } = [];
            /// <summary>
            /// Maps random tokens to the instruments on the current page, so button callback data
            /// carries a short token rather than an instrument. It is cleared on every render, so
            /// tokens from an earlier render no longer resolve.
            /// </summary>
            public Dictionary<string, SWInstrumentDTO> InstrumentTokens { get; } = new();
            /// <summary>
            /// Holds only toggles that differ from the stored favourite state. Toggling an
            /// instrument back to its stored state removes its entry here and in
            /// ChangedInstruments.
            /// </summary>
            public Dictionary<int, bool> FavouriteChanges { get; } = new();
            public Dictionary<int, SWInstrumentDTO> ChangedInstruments { get; } = new();
            public InstrumentFilter Kind { get; set; } = InstrumentFilter.All;
            /// <summary>
            /// Currency filters. When all three are off, no currency filter applies; otherwise an
            /// instrument passes if any selected filter matches it.
            /// </summary>
            public bool USDT { get; set; }
            public bool USDC { get; set; }
            public bool Other { get; set; }
            public string Search { get; set; } = string.Empty;
            public int Page { get; set; }
            /// <summary>
            /// Set while the bot waits for a typed search term. HandleMessage consumes the next
            /// text message only while this is true.
            /// </summary>
            public bool WaitingForSearch { get; set; }
        }

        /// <summary>
        /// Items per list page. The same value is passed to TelegramPagination for clamping,
        /// paging, detail lookup and the displayed numbering, so all of these agree.
        /// </summary>
        private const int PageSize = 4;
        private const int EditPageSize = 8;

        private readonly TelegramWatchlistService _watchlist;
        private readonly ITradeEntrySessionStore _tradeEntries;
        private readonly IFavouriteInstrumentsService _favourites;
        private readonly ICredentialsManager _credentialsManager;
        /// <summary>
        /// Id of the bot message that each chat's views are drawn into. Guarded callbacks that come
        /// from any other message are ignored.
        /// </summary>
        private readonly SWConcDictionary<long, int> _messageIds = new();
        /// <summary>
        /// The last list snapshot shown per chat. Sort toggling, paging, detail lookup and the edit
        /// entry all read it.
        /// </summary>
        private readonly SWConcDictionary<long, Snapshot> _snapshots = new();
        private readonly SWConcDictionary<long, DetailsSession> _details = new();
        private readonly SWConcDictionary<long, EditSession> _edits = new();

        public WatchlistTelegramController(ILogger logger, ISubWay subWay, ISWFunnel swFunnel, IEngineSettingsService engineSettingsService,
            ITelegramSettingsService telegramSettingsService, TelegramWatchlistService watchlist, ITradeEntrySessionStore tradeEntries,
            IFavouriteInstrumentsService favourites, ICredentialsManager credentialsManager,
            Telemetry.ITelegramUsageTelemetry? usageTelemetry = null)
            : base(logger, subWay, swFunnel, engineSettingsService, telegramSettingsService, usageTelemetry)
        {
            _watchlist = watchlist;
            _tradeEntries = tradeEntries;
            _favourites = favourites;
            _credentialsManager = credentialsManager;
        }

        /// <summary>
        /// Closes any details and edit sessions, then opens a freshly fetched list sorted by
        /// volume, descending.
        /// </summary>
        public override async Task RunInitCommand(long chatId)
        {
            _details.TryRemove(chatId, out _);
            _edits.TryRemove(chatId, out _);
            var snapshot = await CreateSnapshotAsync(Sort.Volume, true);
            await ShowListAsync(chatId, snapshot);
        }

        /// <summary>
        /// The first branch whose condition matches handles the callback and returns. The
        /// trade-return and "open" branches come before the message-id guard, so they can bind a
        /// message that is not yet recorded.
        /// </summary>
        public override async Task HandleCallbackQuery(CallbackQuery update, string path, CallbackQueryCallbackData data)
        {
            if (update.Message?.Chat is null) return;
            var chatId = update.Message.Chat.Id;
            // Return from the trade flow reopens details only when the open details session is
            // still for the same item id. It re-reads the favourite flag from the service before
            // drawing.
            if (path == "watchlist/return" && data.Data.StartsWith("d:") && int.TryParse(data.Data[2..], out var returnDetailId)
                && _details.TryGetValue(chatId, out var returnSession) && returnSession.Item.UniqueId == returnDetailId)
            {
                // Binds this callback's message as the one to draw into, so later taps on it pass
                // the guard below.
                _messageIds.AddOrUpdate(chatId, update.Message.MessageId, (_, _) => update.Message.MessageId);
                returnSession.IsFavourite = _favourites.IsFavourite(returnSession.Item.UniqueId);
                await ShowDetailsAsync(chatId, returnSession); return;
            }
            // Generic entry point: binds this message and restarts the list from scratch.
            if (data.Data == "open")
            {
                _messageIds.AddOrUpdate(chatId, update.Message.MessageId, (_, _) => update.Message.MessageId);
                await RunInitCommand(chatId); return;
            }
            // Everything below needs a recorded message id equal to this callback's message. Taps
            // on older copies of the menu are dropped without a reply.
            if (!_messageIds.TryGetValue(chatId, out var messageId) || messageId != update.Message.MessageId) return;

            // Starts a new editor that remembers the current list snapshot, replacing any existing
            // edit session for the chat.
            if (data.Data == "edit" && _snapshots.TryGetValue(chatId, out var watchlistSnapshot))
            {
                var edit = new EditSession { OriginatingSnapshot = watchlistSnapshot };
                _edits.AddOrUpdate(chatId, edit, (_, _) => edit);
                await ShowExchangeSelectorAsync(chatId, edit); return;
            }
            // Back from the editor discards staged favourite changes and shows the original
            // snapshot unchanged.
            if (data.Data == "edit:back" && _edits.TryRemove(chatId, out var backEdit))
            {
                await ShowListAsync(chatId, backEdit.OriginatingSnapshot); return;
            }
            // Returns to the exchange picker. It clears the per-exchange instrument state but
            // keeps staged favourite changes and the kind and currency filters.
            if (data.Data == "edit:exchanges" && _edits.TryGetValue(chatId, out var exchangeEdit))
            {
                exchangeEdit.ExchangeName = null; exchangeEdit.Instruments = []; exchangeEdit.InstrumentTokens.Clear();
                exchangeEdit.Search = string.Empty; exchangeEdit.Page = 0; exchangeEdit.WaitingForSearch = false;
                await ShowExchangeSelectorAsync(chatId, exchangeEdit); return;
            }
            // The text after the seven-character "edit:e:" prefix is parsed case-insensitively as
            // an ExchangeName. It is accepted only if it is in the current eligible list.
            if (data.Data.StartsWith("edit:e:", StringComparison.OrdinalIgnoreCase) && Enum.TryParse<ExchangeName>(data.Data[7..], true, out var selectedExchange)
                && _edits.TryGetValue(chatId, out var selectedEdit) && GetEligibleExchangeNames().Contains(selectedExchange))
            {
                try
                {
                    // Loads taker-side instruments. If this throws, the session's exchange and
                    // instruments are left as they were, and the user sees a toast.
                    var bob = await _subWay.GetBob(selectedExchange, ExchangeSite.Taker, true);
                    selectedEdit.ExchangeName = selectedExchange;
                    // Keeps tradeable instruments only, with stored favourites first (true sorts
                    // after false, hence descending), then by formatted name. This order is fixed
                    // at load time and is not re-sorted as the user toggles.
                    selectedEdit.Instruments = [.. bob.GetSWInstruments().Where(x => x.SWInstrumentTradeable)
                        .OrderByDescending(_favourites.IsFavourite)
                        .ThenBy(TelegramInstrumentFormatter.Format, StringComparer.OrdinalIgnoreCase)];
                    selectedEdit.InstrumentTokens.Clear(); selectedEdit.Search = string.Empty; selectedEdit.Page = 0;
                    await ShowInstrumentSelectorAsync(chatId, selectedEdit);
                }
                catch (Exception exception)
                {
                    await _logger.Warn($"Unable to load Telegram Watchlist instruments for {selectedExchange}: {exception.Message}");
                    SWTelegramBot.SetCallbackToast(update.Id, "Instruments are unavailable for this exchange.");
                }
                return;
            }
            // The token must be one issued by the latest render. An unknown token matches no
            // branch, so the tap is ignored.
            if (data.Data.StartsWith("edit:i:", StringComparison.OrdinalIgnoreCase) && _edits.TryGetValue(chatId, out var instrumentEdit)
                && instrumentEdit.InstrumentTokens.TryGetValue(data.Data[7..], out var selectedInstrument))
            {
                // Flips the effective state, which is the staged value if present and the stored
                // value otherwise. Example: for a stored favourite with nothing staged,
                // newFavourite is false, which differs from stored, so false is staged. A second
                // tap gives true, equal to stored, so the entry is removed.
                var newFavourite = !IsFavourite(instrumentEdit, selectedInstrument);
                if (newFavourite == _favourites.IsFavourite(selectedInstrument))
                {
                    instrumentEdit.FavouriteChanges.Remove(selectedInstrument.HashCode);
                    instrumentEdit.ChangedInstruments.Remove(selectedInstrument.HashCode);
                }
                else
                {
                    instrumentEdit.FavouriteChanges[selectedInstrument.HashCode] = newFavourite;
                    instrumentEdit.ChangedInstruments[selectedInstrument.HashCode] = selectedInstrument;
                }
                await ShowInstrumentSelectorAsync(chatId, instrumentEdit); return;
            }
            // Done commits staged changes, sending additions and removals as separate batches. It
            // then rebuilds the list with the original sort and direction so the new set is shown.
            if (data.Data == "edit:done" && _edits.TryRemove(chatId, out var completedEdit))
            {
                var added = completedEdit.FavouriteChanges.Where(change => change.Value).Select(change => completedEdit.ChangedInstruments.GetValueOrDefault(change.Key))
                    .Where(instrument => instrument != default).ToList();
                var removed = completedEdit.FavouriteChanges.Where(change => !change.Value).Select(change => completedEdit.ChangedInstruments.GetValueOrDefault(change.Key))
                    .Where(instrument => instrument != default).ToList();
                // Empty batches are skipped, so Done with no changes only rebuilds the list.
                if (added.Count > 0) await _favourites.AddFavourites(added);
                if (removed.Count > 0) await _favourites.RemoveFavourites(removed);
                var rebuiltSnapshot = await CreateSnapshotAsync(completedEdit.OriginatingSnapshot.Sort, completedEdit.OriginatingSnapshot.Descending);
                await ShowListAsync(chatId, rebuiltSnapshot);
                return;
            }
            // A kind change resets to the first page. Tapping the kind that is already selected
            // fails the inequality check and does nothing.
            if (data.Data.StartsWith("edit:k:", StringComparison.OrdinalIgnoreCase) && Enum.TryParse<InstrumentFilter>(data.Data[7..], true, out var kind)
                && _edits.TryGetValue(chatId, out var kindEdit) && kindEdit.Kind != kind)
            {
                kindEdit.Kind = kind; kindEdit.Page = 0;
                await ShowInstrumentSelectorAsync(chatId, kindEdit); return;
            }
            if (data.Data.StartsWith("edit:f:", StringComparison.OrdinalIgnoreCase) && _edits.TryGetValue(chatId, out var filterEdit))
            {
                // Each currency chip toggles on its own. An unknown value returns without
                // redrawing.
                switch (data.Data[7..])
                {
                    case "usdt": filterEdit.USDT = !filterEdit.USDT; break;
                    case "usdc": filterEdit.USDC = !filterEdit.USDC; break;
                    case "other": filterEdit.Other = !filterEdit.Other; break;
                    default: return;
                }
                filterEdit.Page = 0;
                await ShowInstrumentSelectorAsync(chatId, filterEdit); return;
            }
            if (data.Data.StartsWith("edit:p:", StringComparison.OrdinalIgnoreCase) && _edits.TryGetValue(chatId, out var pagedEdit))
            {
                // Only the "n" and "p" suffixes move the page. Any other suffix, such as the page
                // label's "x", yields the current page and is ignored, as are moves past either
                // end.
                var lastPage = EditPageCount(GetFilteredInstruments(pagedEdit).Count) - 1;
                var page = pagedEdit.Page + (data.Data[7..] == "n" ? 1 : data.Data[7..] == "p" ? -1 : 0);
                if (page >= 0 && page <= lastPage && page != pagedEdit.Page)
                {
                    pagedEdit.Page = page;
                    await ShowInstrumentSelectorAsync(chatId, pagedEdit);
                }
                return;
            }
            // Start replaces the editor with a prompt and waits for HandleMessage. Cancel keeps
            // the previous search term and redraws the selector.
            if (data.Data.StartsWith("edit:search", StringComparison.OrdinalIgnoreCase) && _edits.TryGetValue(chatId, out var searchEdit))
            {
                if (data.Data == "edit:search:cancel") { searchEdit.WaitingForSearch = false; await ShowInstrumentSelectorAsync(chatId, searchEdit); }
                else if (data.Data == "edit:search:start")
                {
                    searchEdit.WaitingForSearch = true;
                    await BaseSendOrUpdate(_messageIds, chatId, "⭐ *Edit Watchlist*\n\nSend an instrument search term. Use `*` at the start or end for suffix/prefix matching.",
                        [[new("Cancel") { CallbackData = new CallbackQueryCallbackData("watchlist", "edit:search:cancel").ToString() }]]);
                }
                return;
            }

            // Removing the details session here means a later trade return for this item no longer
            // reopens details.
            if (data.Data == "back" && _details.TryRemove(chatId, out var session))
            {
                // A returning back button must resume exactly where the watchlist message left off, even if the
                // user connected an unrelated exchange/account while viewing details. Only favourite edits
                // require a rebuild, because the item set itself has changed.
                var snapshot = session.FavouriteChanged
                    ? await CreateSnapshotAsync(session.OriginatingSnapshot.Sort, session.OriginatingSnapshot.Descending)
                    : session.OriginatingSnapshot;
                await ShowListAsync(chatId, snapshot); return;
            }
            // Toggles the favourite immediately rather than staging it. Adding needs the full
            // instrument, so it is looked up by SymbolSW on the item's exchange and site. If it is
            // not found, the toggle stops with a toast and the session is left unchanged.
            if (data.Data == "fav" && _details.TryGetValue(chatId, out var favouriteSession))
            {
                try
                {
                    if (favouriteSession.IsFavourite) await _favourites.RemoveFavourite(favouriteSession.Item.UniqueId);
                    else
                    {
                        var bob = await _subWay.GetBob(favouriteSession.Item.ExchangeName, favouriteSession.Item.ExchangeSite, true);
                        var instrument = bob.GetSWInstruments().FirstOrDefault(x => x.SymbolSW == favouriteSession.Item.SymbolSW);
                        if (instrument is null) { SWTelegramBot.SetCallbackToast(update.Id, "This instrument is no longer available."); return; }
                        await _favourites.AddFavourite(instrument);
                    }
                    // The local flag flips only after the service call has succeeded, then details
                    // are redrawn so the star label updates.
                    favouriteSession.IsFavourite = !favouriteSession.IsFavourite;
                    favouriteSession.FavouriteChanged = true;
                    await BaseSendOrUpdate(_messageIds, chatId, FormatItem(favouriteSession.Item), DetailButtons(favouriteSession));
                }
                catch (Exception exception)
                {
                    await _logger.Warn("Unable to toggle Telegram Watchlist favourite " + favouriteSession.Item.SymbolSW + ": " + exception.Message);
                    SWTelegramBot.SetCallbackToast(update.Id, "Unable to update favourite status.");
                }
                return;
            }
            // Detail ids are looked up only among the items on the page currently shown, so an id
            // that is not on that page finds nothing.
            if (data.Data.StartsWith("d:") && int.TryParse(data.Data[2..], out var detailId)
                && _snapshots.TryGetValue(chatId, out var origin)
                && TelegramPagination.CurrentPage(origin, PageSize).FirstOrDefault(item => item.UniqueId == detailId) is { } detail)
            { await ShowDetailsAsync(chatId, detail, origin); return; }
            if (data.Data.StartsWith("s:") && Enum.TryParse<Sort>(data.Data[2..], true, out var sort))
            {
                // Tapping the active sort reverses its direction. A different sort, or no
                // snapshot, starts with that sort's default. Example: with the list by Volume
                // descending, tapping Vol gives ascending, and then tapping Symbol gives
                // ascending.
                var descending2 = !_snapshots.TryGetValue(chatId, out var current) || current.Sort != sort ? DefaultDescending(sort) : !current.Descending;
                var snapshot = await CreateSnapshotAsync(sort, descending2);
                await ShowListAsync(chatId, snapshot); return;
            }
            // Paging changes the stored snapshot in place and redraws only when TryMovePage
            // reports a move. The page label's "p:x" matches no branch and does nothing.
            if (data.Data is "p:p" or "p:n" && _snapshots.TryGetValue(chatId, out var paged)
                && TelegramPagination.TryMovePage(paged, PageSize, data.Data == "p:n" ? 1 : -1))
                await ShowListAsync(chatId, paged);
        }

        /// <summary>
        /// Returns false unless this chat has an edit session waiting for a search term, so other
        /// messages are not handled here.
        /// </summary>
        public override async Task<bool> HandleMessage(Message update)
        {
            if (!_edits.TryGetValue(update.Chat.Id, out var edit) || !edit.WaitingForSearch) return false;
            // Missing text clears the search. The user's message is deleted after the selector is
            // redrawn.
            edit.Search = update.Text?.Trim() ?? string.Empty; edit.Page = 0; edit.WaitingForSearch = false;
            await ShowInstrumentSelectorAsync(update.Chat.Id, edit);
            await SWTelegramBot.StaticDeleteMessageAsync(update.Chat.Id, update.MessageId, logger: _logger);
            return true;
        }

        /// <summary>
        /// Drops the message binding and the editor. With no message id recorded, guarded callbacks
        /// are ignored until "open" or a trade return binds one again.
        /// </summary>
        public override Task CleanUp(long chatId)
        {
            _messageIds.TryRemove(chatId, out _);
            _edits.TryRemove(chatId, out _);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Fetches the watchlist items and orders them into a new snapshot. ShowListAsync then
        /// registers it as current.
        /// </summary>
        private async Task<Snapshot> CreateSnapshotAsync(Sort sort, bool descending)
        {
            var items = await _watchlist.GetItemsAsync();
            IOrderedEnumerable<TelegramWatchlistItem> ordered = sort switch
            {
                Sort.Symbol => items.OrderBy(item => item.SymbolDisplay, StringComparer.OrdinalIgnoreCase),
                Sort.Volume => OrderNullable(items, item => item.Volume24HrInUserCurrency, descending),
                _ => OrderNullable(items, item => item.Change24Hr, descending)
            };
            // The Symbol arm of the switch always sorts ascending, so a descending Symbol sort is
            // rebuilt here with OrderByDescending.
            if (sort == Sort.Symbol && descending) ordered = items.OrderByDescending(item => item.SymbolDisplay, StringComparer.OrdinalIgnoreCase);
            return new Snapshot { Items = ordered.ToList(), Sort = sort, Descending = descending };
        }

        /// <summary>
        /// Puts items without a value last in both directions, because false sorts before true on
        /// the missing flag, then orders the rest. Example: values 5, null and 2 give 5, 2, null
        /// descending and 2, 5, null ascending.
        /// </summary>
        private static IOrderedEnumerable<TelegramWatchlistItem> OrderNullable(IEnumerable<TelegramWatchlistItem> items, Func<TelegramWatchlistItem, decimal?> selector, bool descending)
            => descending ? items.OrderBy(item => !selector(item).HasValue).ThenByDescending(selector) : items.OrderBy(item => !selector(item).HasValue).ThenBy(selector);

        /// <summary>
        /// Clamps the page, stores the snapshot as current and closes any details session before
        /// drawing. Numbering continues across pages: with 4 per page, the first item on page 2
        /// shows as 5.
        /// </summary>
        private async Task ShowListAsync(long chatId, Snapshot snapshot)
        {
            TelegramPagination.ClampPage(snapshot, PageSize);
            _snapshots.AddOrUpdate(chatId, snapshot, (_, _) => snapshot);
            _details.TryRemove(chatId, out _);
            var page = TelegramPagination.CurrentPage(snapshot, PageSize).ToList();
            var text = page.Count == 0 ? "No favourites."
                : string.Join(Environment.NewLine + Environment.NewLine, page.Select((item, index) => FormatItem(item, snapshot.Page * PageSize + index + 1)));
            await BaseSendOrUpdate(_messageIds, chatId, "⭐ *Watchlist*" + Environment.NewLine + Environment.NewLine + text, ListButtons(snapshot));
        }

        /// <summary>
        /// Opens a details session tied to the snapshot it came from, with the favourite state read
        /// from the service.
        /// </summary>
        private Task ShowDetailsAsync(long chatId, TelegramWatchlistItem item, Snapshot origin)
        {
            var session = new DetailsSession { Item = item, OriginatingSnapshot = origin, IsFavourite = _favourites.IsFavourite(item.UniqueId) };
            _details.AddOrUpdate(chatId, session, (_, _) => session); return ShowDetailsAsync(chatId, session);
        }

        private Task ShowDetailsAsync(long chatId, DetailsSession session)
            => BaseSendOrUpdate(_messageIds, chatId, FormatItem(session.Item), DetailButtons(session));

        /// <summary>
        /// Rows are the sort header, one numbered button per visible item (left out when the page
        /// is empty), edit, paging and home. The "Sort By:" and page labels send "p:x", which no
        /// branch handles.
        /// </summary>
        private List<List<InlineKeyboardButton>> ListButtons(Snapshot snapshot)
        {
            var pageCount = TelegramPagination.PageCount(snapshot, PageSize);
            var buttons = new List<List<InlineKeyboardButton>>
            {
                new() {
                    new("Sort By:") { CallbackData = new CallbackQueryCallbackData("watchlist", "p:x").ToString() },
                    SortButton("Symbol", Sort.Symbol, snapshot),
                    SortButton("24H", Sort.Change24Hr, snapshot),
                    SortButton("Vol", Sort.Volume, snapshot)
                }
            };
            var indicators = TelegramPagination.CurrentPage(snapshot, PageSize).Select((item, index) => new InlineKeyboardButton(TelegramUi.KeycapNumber(snapshot.Page * PageSize + index + 1))
            { CallbackData = new CallbackQueryCallbackData("watchlist", $"d:{item.UniqueId}").ToString() }).ToList();
            if (indicators.Count > 0) buttons.Add(indicators);
            buttons.Add([new("Edit Items") { CallbackData = new CallbackQueryCallbackData("watchlist", "edit").ToString() }]);
            buttons.Add([new("‹ Prev") { CallbackData = new CallbackQueryCallbackData("watchlist", "p:p").ToString() }, new($"Page {snapshot.Page + 1} of {pageCount}") { CallbackData = new CallbackQueryCallbackData("watchlist", "p:x").ToString() }, new("Next ›") { CallbackData = new CallbackQueryCallbackData("watchlist", "p:n").ToString() }]);
            buttons.Add(HomeButtonRow);
            return buttons;
        }

        /// <summary>
        /// The trade button's data comes from the trade entry store, which receives a
        /// "watchlist/return" callback with "d:{id}" so the trade flow can reopen these details.
        /// </summary>
        private List<List<InlineKeyboardButton>> DetailButtons(DetailsSession session) => [
            [ new("👨‍🚀 Trade") { CallbackData = new CallbackQueryCallbackData("trade/direct", _tradeEntries.CreateInstrumentEntry(session.Item.ExchangeName, session.Item.ExchangeSite, session.Item.SymbolSW, new CallbackQueryCallbackData("watchlist/return", $"d:{session.Item.UniqueId}").ToString())).ToString() },
              new(session.IsFavourite ? "⭐ Favourite" : "☆ Favourite") { CallbackData = new CallbackQueryCallbackData("watchlist", "fav").ToString() } ],
            [TelegramUi.BackButton("Watchlist", new CallbackQueryCallbackData("watchlist", "back").ToString())],
            HomeButtonRow
        ];

        /// <summary>
        /// Lists eligible exchanges two per row. With none, only the Back and Home rows remain,
        /// along with a notice.
        /// </summary>
        private Task ShowExchangeSelectorAsync(long chatId, EditSession edit)
        {
            var exchanges = GetEligibleExchangeNames();
            var buttons = exchanges.Select(exchange => new InlineKeyboardButton(exchange.ToString()) { CallbackData = new CallbackQueryCallbackData("watchlist", $"edit:e:{exchange}").ToString() })
                .Chunk(2).Select(row => row.ToList()).ToList();
            buttons.Add([TelegramUi.BackButton("Watchlist", new CallbackQueryCallbackData("watchlist", "edit:back").ToString())]);
            buttons.Add(HomeButtonRow);
            var message = exchanges.Count == 0 ? "No live trading exchanges are available." : "Select an exchange:";
            return BaseSendOrUpdate(_messageIds, chatId, "⭐ *Edit Watchlist*" + Environment.NewLine + Environment.NewLine + message, buttons);
        }

        /// <summary>
        /// Redraws the editor. It clamps the page to the filtered count, issues tokens only for the
        /// visible instruments, and marks each with its effective favourite state. Example: 17
        /// matches give 3 pages, and zero-based page 2 shows only the 17th instrument.
        /// </summary>
        private Task ShowInstrumentSelectorAsync(long chatId, EditSession edit)
        {
            var filtered = GetFilteredInstruments(edit);
            var pageCount = EditPageCount(filtered.Count);
            // EditPageCount is at least 1, so even with no matches the page never drops below
            // zero.
            edit.Page = Math.Min(edit.Page, pageCount - 1);
            edit.InstrumentTokens.Clear();
            List<List<InlineKeyboardButton>> buttons =
            [
                [new("Search" + (string.IsNullOrEmpty(edit.Search) ? string.Empty : ": " + edit.Search)) { CallbackData = new CallbackQueryCallbackData("watchlist", "edit:search:start").ToString() }],
                [EditKindButton("All", InstrumentFilter.All, edit), EditKindButton("Perps", InstrumentFilter.Perps, edit), EditKindButton("Spot", InstrumentFilter.Spot, edit), EditKindButton("Futures", InstrumentFilter.Futures, edit)],
                [EditFilterButton("USDT", edit.USDT, "usdt"), EditFilterButton("USDC", edit.USDC, "usdc"), EditFilterButton("Other", edit.Other, "other")]
            ];
            foreach (var instrument in filtered.Skip(edit.Page * EditPageSize).Take(EditPageSize))
            {
                // A new token on every render means buttons from earlier renders no longer
                // resolve.
                var token = Guid.NewGuid().ToString("N");
                edit.InstrumentTokens[token] = instrument;
                var marker = IsFavourite(edit, instrument) ? "⭐" : "☆";
                buttons.Add([new(marker + " " + TelegramInstrumentFormatter.Format(instrument)) { CallbackData = new CallbackQueryCallbackData("watchlist", "edit:i:" + token).ToString() }]);
            }
            buttons.Add([new("‹ Prev") { CallbackData = new CallbackQueryCallbackData("watchlist", "edit:p:p").ToString() },
                new($"Page {edit.Page + 1} of {pageCount}") { CallbackData = new CallbackQueryCallbackData("watchlist", "edit:p:x").ToString() },
                new("Next ›") { CallbackData = new CallbackQueryCallbackData("watchlist", "edit:p:n").ToString() }]);
            buttons.Add([TelegramUi.BackButton("Exchanges", new CallbackQueryCallbackData("watchlist", "edit:exchanges").ToString()), new("✅ Done") { CallbackData = new CallbackQueryCallbackData("watchlist", "edit:done").ToString() }]);
            buttons.Add(HomeButtonRow);
            // The exchange name is escaped before it goes into the markdown message.
            var exchange = TelegramHelper.EscapeDynamicText(edit.ExchangeName?.ToString());
            var message = filtered.Count == 0 ? "No instruments match these filters." : "Select items to show on your watchlist:";
            return BaseSendOrUpdate(_messageIds, chatId, $"⭐ *Edit Watchlist*{Environment.NewLine}{exchange}{Environment.NewLine}{Environment.NewLine}{message}", buttons);
        }

        /// <summary>
        /// Exchanges that the credentials manager permits for full trading, without Simulator, with
        /// duplicates removed and sorted by name case-insensitively.
        /// </summary>
        private List<ExchangeName> GetEligibleExchangeNames()
            => [.. _credentialsManager.GetPermissionedFullTradeExchanges().Where(exchange => exchange != ExchangeName.Simulator)
                .Distinct().OrderBy(exchange => exchange.ToString(), StringComparer.OrdinalIgnoreCase)];

        /// <summary>
        /// The kind, currency and search filters are combined with AND.
        /// </summary>
        private List<SWInstrumentDTO> GetFilteredInstruments(EditSession edit)
            => [.. edit.Instruments.Where(instrument => MatchesKind(instrument, edit.Kind)).Where(instrument => MatchesCurrency(instrument, edit))
                .Where(instrument => MatchesSearch(instrument, edit.Search))];

        /// <summary>
        /// Spot covers both index kinds. All, and any other filter value, accept every instrument.
        /// </summary>
        private static bool MatchesKind(SWInstrumentDTO instrument, InstrumentFilter filter) => filter switch
        { InstrumentFilter.Perps => instrument.InstrumentKind == InstrumentKind.Perpetual,
          InstrumentFilter.Spot => instrument.InstrumentKind is InstrumentKind.PremiumIndex or InstrumentKind.SpotIndex,
          InstrumentFilter.Futures => instrument.InstrumentKind == InstrumentKind.Future, _ => true };

        /// <summary>
        /// Index kinds are judged by quote currency and all others by settlement currency. Other
        /// means neither USDT nor USDC.
        /// </summary>
        private static bool MatchesCurrency(SWInstrumentDTO instrument, EditSession edit)
        {
            if (!edit.USDT && !edit.USDC && !edit.Other) return true;
            var currency = instrument.InstrumentKind is InstrumentKind.PremiumIndex or InstrumentKind.SpotIndex
                ? instrument.QuoteCurrency : instrument.SettlementCurrency;
            return (edit.USDT && currency == "USDT") || (edit.USDC && currency == "USDC") || (edit.Other && currency is not ("USDT" or "USDC"));
        }

        /// <summary>
        /// A blank search matches everything. Otherwise a match on the formatted name, the exchange
        /// symbol or SymbolSW is enough.
        /// </summary>
        private static bool MatchesSearch(SWInstrumentDTO instrument, string search)
            => string.IsNullOrWhiteSpace(search) || Matches(TelegramInstrumentFormatter.Format(instrument), search)
            || Matches(instrument.SymbolExchange, search) || Matches(instrument.SymbolSW, search);

        /// <summary>
        /// Matching ignores case. A leading * matches a suffix, otherwise a trailing * matches a
        /// prefix, otherwise any substring matches. Example: "abc*" matches "abcdef", while a lone
        /// "*" leaves an empty suffix and so matches everything.
        /// </summary>
        private static bool Matches(string text, string search)
        {
            search = search.ToLowerInvariant(); text = text.ToLowerInvariant();
            return search.StartsWith('*') ? text.EndsWith(search[1..]) : search.EndsWith('*') ? text.StartsWith(search[..^1]) : text.Contains(search);
        }
        /// <summary>
        /// Effective favourite state in the editor: a staged change takes precedence over the
        /// stored state.
        /// </summary>
        private bool IsFavourite(EditSession edit, SWInstrumentDTO instrument) => edit.FavouriteChanges.TryGetValue(instrument.HashCode, out var value) ? value : _favourites.IsFavourite(instrument);
        /// <summary>
        /// The ceiling of count divided by 8, with a minimum of 1. Example: 0 gives 1, 8 gives 1
        /// and 9 gives 2.
        /// </summary>
        private static int EditPageCount(int count) => Math.Max(1, (int)Math.Ceiling((decimal)count / EditPageSize));
        private static InlineKeyboardButton EditKindButton(string label, InstrumentFilter kind, EditSession edit) => new((edit.Kind == kind ? "✓ " : string.Empty) + label) { CallbackData = new CallbackQueryCallbackData("watchlist", $"edit:k:{kind}").ToString() };
        private static InlineKeyboardButton EditFilterButton(string label, bool selected, string value) => new((selected ? "✓ " : string.Empty) + label) { CallbackData = new CallbackQueryCallbackData("watchlist", $"edit:f:{value}").ToString() };

        /// <summary>
        /// With no number the title gets a star, as in the details view; with a number it gets a
        /// keycap, as in the list. The figures sit in a code span so their padded labels line up.
        /// </summary>
        private string FormatItem(TelegramWatchlistItem item, int? number = null)
        {
            var displayCurrency = EngineUtils.ConvertToSymbolWherePossible(_engineSettingsService.GetUserBaseCurrency());
            var marker = number is null ? "*⭐ " : $"*{TelegramUi.KeycapNumber(number.Value)} ";
            return $$"""{{marker}}{{TelegramInstrumentFormatter.FormatTitleMarkdown(item.SymbolDisplay, item.ExchangeName)}}*{{Environment.NewLine
                }}{{Environment.NewLine}}`Last Px : {{Number(item.LastPrice)}}{{Environment.NewLine
                }}24H     : {{Percent(item.Change24Hr, 2)}}{{Environment.NewLine
                }}Vol     : {{TelegramUtils.FormatCurrency(item.Volume24HrInUserCurrency, displayCurrency, TelegramFormatting.Abbreviated)}}{{Environment.NewLine
                }}OI      : {{TelegramUtils.FormatCurrency(item.OpenInterestInUserCurrency, displayCurrency, TelegramFormatting.Abbreviated)}}{{Environment.NewLine
                }}Fnd     : {{Percent(item.FundingRate, 4)}}{{Environment.NewLine
                }}APR     : {{Percent(item.FundingApr, 2)}}`""";
        }
        /// <summary>
        /// Symbol starts ascending, while volume and 24H change start descending.
        /// </summary>
        private static bool DefaultDescending(Sort sort) => sort != Sort.Symbol;
        /// <summary>
        /// An arrow shows the direction, and only on the active sort's button.
        /// </summary>
        private static InlineKeyboardButton SortButton(string label, Sort sort, Snapshot snapshot) => new((snapshot.Sort == sort ? snapshot.Descending ? "↓ " : "↑ " : string.Empty) + label)
        { CallbackData = new CallbackQueryCallbackData("watchlist", $"s:{sort}").ToString() };
        /// <summary>
        /// A missing value, or a formatter result of null, renders as a dash.
        /// </summary>
        private static string Number(decimal? value) => value.HasValue ? TelegramUtils.FormatValue(value.Value, TelegramFormatting.Magnitude)?.ToString() ?? "—" : "—";
        /// <summary>
        /// Multiplies a fraction by 100: 0.0123 with 2 decimals gives "1.23%". A missing value
        /// renders as a dash.
        /// </summary>
        private static string Percent(decimal? value, int decimals) => value.HasValue ? (value.Value * 100).ToString($"N{decimals}") + "%" : "—";
    }
}
