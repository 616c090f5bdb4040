/*
 * Shows a chat's balances in Telegram as a paged, grouped table. Each view is built from current
 * balance data into a snapshot that is stored per chat, then rendered as a fixed-width text block
 * with inline buttons. Button taps come back as callback data: "g:" picks a grouping, "s:" picks a
 * sort, "dust" toggles the persisted dust setting, and "p:n"/"p:p" page through the stored
 * snapshot without fetching the data again. Any other data resets the view to coin grouping sorted
 * by value, largest first.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using MITEVEX.Engine.TelegramBot.UI;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.Interfaces;
using MITEVEX.Engine.Utilities;
using MITEVEX.Utilities;
using Telegram.BotAPI.AvailableTypes;

namespace MITEVEX.Engine.TelegramBot.Controllers
{
    public class BalancesTelegramController : BaseTelegramController
    {
        private const int PageSize = 10;
        /// <summary>
        /// Per-chat message id, passed to both the callback check and BaseSendOrUpdate.
        /// </summary>
        private readonly SWConcDictionary<long, int> _chatIdToMessageId = new();
        /// <summary>
        /// Last snapshot shown in each chat. Paging and the sort-direction toggle read it, and
        /// CleanUp removes it.
        /// </summary>
        private readonly SWConcDictionary<long, BalanceSnapshot> _snapshots = new();

        private enum BalanceGroup { Exchange, Account, Coin }

        private enum BalanceSort { Value, Group }

        private sealed class BalanceGroupItem
        {
            public required string Name { get; init; }
            public decimal Nav { get; init; }
        }

        private sealed class BalanceSnapshot : MITEVEX.Engine.TelegramBot.UI.TelegramPagedSnapshot<BalanceGroupItem, BalanceSort>
        {
            public BalanceGroup Group { get; init; }
            public decimal TotalNav { get; init; }
            public bool HideDust { get; init; }
        }

        public BalancesTelegramController(ILogger logger, ISubWay subWay, ISWFunnel sWFunnel, IEngineSettingsService engineSettingsService, ITelegramSettingsService telegramSettingsService)
            : base(logger, subWay, sWFunnel, engineSettingsService, telegramSettingsService, null) {
        }

        /// <summary>
        /// Branches are tried in order. "p:x" (label buttons) and other unknown "p:" values are
        /// ignored, and anything else unmatched falls through to the default view.
        /// </summary>
        public override async Task HandleCallbackQuery(CallbackQuery update, string path, CallbackQueryCallbackData data) {
            if (update.Message?.Chat is null) return;
            await EnsureExpectedMessageIdMatchesCallbackMessageId(_chatIdToMessageId, update, _logger);
            var chatId = update.Message.Chat.Id;

            if (data.Data.StartsWith("g:") && Enum.TryParse(data.Data[2..], true, out BalanceGroup group)) {
                // Tapping the group that is already active does nothing. Switching groups restarts
                // at value descending.
                if (_snapshots.TryGetValue(chatId, out var existingSnapshot) && existingSnapshot.Group == group) return;
                await ShowAsync(chatId, CreateSnapshot(group, BalanceSort.Value, true));
                return;
            }

            if (data.Data.StartsWith("s:") && Enum.TryParse(data.Data[2..], true, out BalanceSort sort)) {
                // Tapping the active sort flips its direction. Tapping a different sort, or any
                // sort when no snapshot exists, uses that sort's default. For example, from Value
                // descending, "s:Value" gives ascending and "s:Group" gives A–Z.
                var sortDescending = !_snapshots.TryGetValue(chatId, out var currentSnapshot) || currentSnapshot.Sort != sort
                    ? DefaultDescending(sort)
                    : !currentSnapshot.Descending;
                // With no stored snapshot, the group falls back to Coin.
                await ShowAsync(chatId, CreateSnapshot(currentSnapshot?.Group ?? BalanceGroup.Coin, sort, sortDescending));
                return;
            }

            // The dust toggle is saved to the engine settings, so it applies beyond this chat. The
            // view is rebuilt with the chat's current group, sort and direction.
            if (data.Data == "dust") {
                var settings = _engineSettingsService.GetEngineSettingsClone();
                settings.HideDust = !settings.HideDust;
                _engineSettingsService.UpdateTo(settings);
                var currentGroup = _snapshots.TryGetValue(chatId, out var existing) ? existing.Group : BalanceGroup.Coin;
                // When TryGetValue fails, existing is null, so these fall back to Value with its
                // default direction.
                var currentSort = existing?.Sort ?? BalanceSort.Value;
                var currentDescending = existing?.Descending ?? DefaultDescending(currentSort);
                await ShowAsync(chatId, CreateSnapshot(currentGroup, currentSort, currentDescending));
                return;
            }

            if (data.Data is "p:n" or "p:p") {
                // Paging reuses the stored snapshot, so the figures stay as they were when it was
                // built. The view is only re-sent when TryMovePage reports a move.
                if (_snapshots.TryGetValue(chatId, out var snapshot)) {
                    var delta = data.Data == "p:n" ? 1 : -1;
                    if (TelegramPagination.TryMovePage(snapshot, PageSize, delta))
                        await ShowAsync(chatId, snapshot);
                }
                return;
            }

            // Catches the non-navigating "p:" buttons so they never reset the view.
            if (data.Data.StartsWith("p:")) return;
            await ShowAsync(chatId, CreateSnapshot(BalanceGroup.Coin, BalanceSort.Value, true));
        }

        /// <summary>
        /// This controller reacts only to callbacks and init, never to typed messages.
        /// </summary>
        public override Task<bool> HandleMessage(Message update) => Task.FromResult(false);

        public override Task RunInitCommand(long chatId) => ShowAsync(chatId, CreateSnapshot(BalanceGroup.Coin, BalanceSort.Value, true));

        public override Task CleanUp(long chatId) {
            _snapshots.TryRemove(chatId, out _);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a fresh snapshot from the current balances and settings, always starting at page
        /// 0.
        /// </summary>
        private BalanceSnapshot CreateSnapshot(BalanceGroup group, BalanceSort sort, bool descending) {
            var settings = _engineSettingsService.GetEngineSettingsClone();
            var balances = TelegramDataProvider.GetBalances(_sWFunnel)
                .Where(x => x.UserCurrency_NAV.GetValueOrDefault() != 0);
            if (settings.HideDust) {
                // With dust hidden, a balance stays only if its absolute NAV is strictly above
                // DustLimit, so negative balances are judged by size.
                balances = balances.Where(x => Math.Abs(x.UserCurrency_NAV.GetValueOrDefault()) > settings.DustLimit);
            }
            var groups = balances
                .GroupBy(x => GroupName(x, group))
                .Select(x => new BalanceGroupItem {
                    Name = x.Key,
                    Nav = x.Sum(balance => balance.UserCurrency_NAV.GetValueOrDefault())
                })
                .Where(x => x.Nav != 0)
                .ToList();
            // Group sort compares names case-insensitively by ordinal. Value sort compares the
            // signed NAV, so negative groups sit at the far end.
            var items = sort == BalanceSort.Group
                ? descending ? groups.OrderByDescending(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList()
                    : groups.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList()
                : descending ? groups.OrderByDescending(x => x.Nav).ToList()
                    : groups.OrderBy(x => x.Nav).ToList();
            return new BalanceSnapshot {
                Items = items,
                Group = group,
                Sort = sort,
                Descending = descending,
                TotalNav = groups.Sum(x => x.Nav),
                HideDust = settings.HideDust,
                Page = 0
            };
        }

        private async Task ShowAsync(long chatId, BalanceSnapshot snapshot) {
            // The snapshot is stored before rendering, so the next callback for this chat works
            // from it.
            _snapshots.AddOrUpdate(chatId, snapshot, (_, __) => snapshot);
            // The page count is taken before the page is clamped.
            var pageCount = TelegramPagination.PageCount(snapshot, PageSize);
            TelegramPagination.ClampPage(snapshot, PageSize);
            var userCurrencySymbol = EngineUtils.ConvertToSymbolWherePossible(_engineSettingsService.GetUserBaseCurrency());
            var balancePage = BuildBalancePage(TelegramPagination.CurrentPage(snapshot, PageSize), snapshot.TotalNav, userCurrencySymbol);
            var text = @$"{GetHeaderText("💰 Balances", "")}{Environment.NewLine}{Environment.NewLine}{balancePage}{Environment.NewLine}{Environment.NewLine}Group and sort by one of the options below";
            await BaseSendOrUpdate(_chatIdToMessageId, chatId, text, BuildButtons(snapshot, pageCount));
        }

        /// <summary>
        /// Builds the table as one backtick-delimited monospace block. The total comes first, then
        /// one padded row per group on the current page.
        /// </summary>
        private static string BuildBalancePage(IEnumerable<BalanceGroupItem> balances, decimal totalNav, string userCurrencySymbol) {
            var rows = balances.ToList();
            // The name column is at least as wide as "Total" (5 characters), even on an empty
            // page.
            var nameWidth = Math.Max("Total".Length, rows.Count == 0 ? 0 : rows.Max(x => x.Name.Length));
            var balanceRows = rows
                .Select(balance => (Balance: balance, Nav: FormatNav(balance.Nav, userCurrencySymbol), Percentage: FormatPercentageOfTotal(balance.Nav, totalNav)))
                .ToList();
            // The value column is wide enough for both the total and every row, so all values
            // right-align together.
            var navWidth = Math.Max(FormatNav(totalNav, userCurrencySymbol).Length, balanceRows.Count == 0 ? 0 : balanceRows.Max(x => x.Nav.Length));
            var percentageWidth = balanceRows.Count == 0 ? 0 : balanceRows.Max(x => x.Percentage.Length);
            var totalLine = "Total".TruncateAndStuff(nameWidth) + " : " + FormatNav(totalNav, userCurrencySymbol).RightAlign(navWidth);
            // Group names are escaped for the code block. The total label is fixed text and is not
            // escaped.
            var lines = string.Join(Environment.NewLine, balanceRows
                .Select(x => $"{TelegramHelper.EscapeCodeText(x.Balance.Name.TruncateAndStuff(nameWidth))} : {x.Nav.RightAlign(navWidth)} ({x.Percentage.RightAlign(percentageWidth)})"));
            // On an empty page, only the total line is in monospace, and "No balances." follows as
            // plain text.
            return string.IsNullOrEmpty(lines) ? "`" + totalLine + "`" + Environment.NewLine + Environment.NewLine + "No balances." : "`" + totalLine + Environment.NewLine + Environment.NewLine + lines + "`";
        }

        private List<List<InlineKeyboardButton>> BuildButtons(BalanceSnapshot snapshot, int pageCount) => new() {
            new() {
                // Label buttons carry "p:x", which the callback handler deliberately ignores.
                new InlineKeyboardButton("Group By:") { CallbackData = new CallbackQueryCallbackData("balances", "p:x").ToString() },
                GroupButton("Exchange", BalanceGroup.Exchange, snapshot),
                GroupButton("Account", BalanceGroup.Account, snapshot),
                GroupButton("Coin", BalanceGroup.Coin, snapshot)
            },
            new() {
                new InlineKeyboardButton("Sort By:") { CallbackData = new CallbackQueryCallbackData("balances", "p:x").ToString() },
                SortButton("Value", BalanceSort.Value, snapshot),
                SortButton(snapshot.Group.ToString(), BalanceSort.Group, snapshot)
            },
            new() { new InlineKeyboardButton((snapshot.HideDust ? "✓ " : string.Empty) + "Hide Dust") { CallbackData = new CallbackQueryCallbackData("balances", "dust").ToString() } },
            new() {
                new InlineKeyboardButton("‹ Prev") { CallbackData = new CallbackQueryCallbackData("balances", "p:p").ToString() },
                new InlineKeyboardButton($"Page {snapshot.Page + 1} of {pageCount}") { CallbackData = new CallbackQueryCallbackData("balances", "p:x").ToString() },
                new InlineKeyboardButton("Next ›") { CallbackData = new CallbackQueryCallbackData("balances", "p:n").ToString() }
            },
            HomeButtonRow
        };

        /// <summary>
        /// The grouping key is the friendly exchange name, the account name or the displayed base
        /// currency. Coin is the fallback for any other value.
        /// </summary>
        private static string GroupName(TelegramBalance balance, BalanceGroup group) => group switch {
            BalanceGroup.Exchange => balance.ExchangeName.ToFriendlyName(),
            BalanceGroup.Account => balance.AccountName,
            _ => balance.BaseCurrencyToDisplay
        };

        /// <summary>
        /// Value defaults to largest first, and Group defaults to A–Z.
        /// </summary>
        private static bool DefaultDescending(BalanceSort sort) => sort == BalanceSort.Value;

        private static InlineKeyboardButton GroupButton(string label, BalanceGroup group, BalanceSnapshot snapshot) => new((snapshot.Group == group ? "✓ " : string.Empty) + label) { CallbackData = new CallbackQueryCallbackData("balances", $"g:{group}").ToString() };

        /// <summary>
        /// Only the active sort shows an arrow, giving its direction.
        /// </summary>
        private static InlineKeyboardButton SortButton(string label, BalanceSort sort, BalanceSnapshot snapshot) => new((snapshot.Sort == sort ? (snapshot.Descending ? "↓ " : "↑ ") : string.Empty) + label) { CallbackData = new CallbackQueryCallbackData("balances", $"s:{sort}").ToString() };

        private static string FormatNav(decimal value, string userCurrencySymbol) => TelegramUtils.FormatCurrency(value, userCurrencySymbol, TelegramFormatting.Magnitude);

        /// <summary>
        /// Returns "—" when the total is zero, which avoids a division by zero.
        /// </summary>
        private static string FormatPercentageOfTotal(decimal nav, decimal totalNav) {
            if (totalNav == 0) return "—";
            var percentage = nav / totalNav * 100m;
            var absPercentage = Math.Abs(percentage);
            // The number of decimals depends on size: 0 at 100% or more, 1 at 10% (PageSize) or
            // more, otherwise 2. For example, 25 of 200 gives "12.5%", and 3 of 7 gives "42.9%".
            var decimals = absPercentage >= 100m ? 0 : absPercentage >= PageSize ? 1 : 2;
            // Rounding goes away from zero, so −0.125 with 2 decimals becomes "−0.13%".
            return $"{Math.Round(percentage, decimals, MidpointRounding.AwayFromZero).ToString($"F{decimals}")}%";
        }
    }
}
