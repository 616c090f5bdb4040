/*
 * Pages a sorted snapshot of items and builds the inline keyboard buttons that browse it. A
 * snapshot holds the items, the sort key and direction, and a zero-based Page, which is the only
 * settable member. The pagination methods read and move Page, while the UI builders read it to
 * number detail buttons and label the pager. Button callback data is built as controller|data
 * through CallbackQueryCallbackData, except for BackButton, which takes its data as given.
 */
using Telegram.BotAPI.AvailableTypes;

namespace MITEVEX.Engine.TelegramBot.UI;

public abstract class TelegramPagedSnapshot<TItem, TSort>
{
    public required List<TItem> Items { get; init; }
    public TSort Sort { get; init; } = default!;
    public bool Descending { get; init; }
    public int Page { get; set; }
}

public static class TelegramPagination
{
    public static int PageCount<TItem, TSort>(TelegramPagedSnapshot<TItem, TSort> snapshot, int pageSize)
    {
        return PageCount(snapshot.Items.Count, pageSize);
    }

    public static int PageCount(int count, int pageSize)
    {
        // Decimal division avoids integer truncation, and the result is never below 1. For
        // example, 0 items gives 1 page and 11 items at size 5 gives ceil(2.2) = 3. A pageSize of
        // zero throws DivideByZeroException.
        return Math.Max(1, (int)Math.Ceiling(count / (decimal)pageSize));
    }

    public static IReadOnlyList<TItem> CurrentPage<TItem, TSort>(
        TelegramPagedSnapshot<TItem, TSort> snapshot,
        int pageSize)
    {
        // Page 2 at size 5 skips 10 items and takes up to 5. A page past the end yields an empty
        // list.
        return snapshot.Items.Skip(snapshot.Page * pageSize).Take(pageSize).ToList();
    }

    public static void ClampPage<TItem, TSort>(
        TelegramPagedSnapshot<TItem, TSort> snapshot,
        int pageSize)
    {
        // Pulls Page back into 0..PageCount-1. For example, page 4 with 3 pages becomes 2, and -1
        // becomes 0.
        snapshot.Page = Math.Clamp(snapshot.Page, 0, PageCount(snapshot, pageSize) - 1);
    }

    public static bool TryMovePage<TItem, TSort>(
        TelegramPagedSnapshot<TItem, TSort> snapshot,
        int pageSize,
        int delta)
    {
        // When the move would leave the valid range, Page stays unchanged and false is returned,
        // so callers can tell a move from a no-op.
        int nextPage = snapshot.Page + delta;
        if (nextPage < 0 || nextPage >= PageCount(snapshot, pageSize))
        {
            return false;
        }

        snapshot.Page = nextPage;
        return true;
    }
}

public static class TelegramUi
{
    public static InlineKeyboardButton SortButton<TSort>(
        string label,
        TSort sort,
        TSort selected,
        bool descending,
        string controller,
        string data)
        where TSort : struct, Enum
    {
        // Only the selected sort gets an arrow: ↓ when descending and ↑ otherwise.
        bool isSelected = EqualityComparer<TSort>.Default.Equals(sort, selected);
        return new InlineKeyboardButton((isSelected ? descending ? "↓ " : "↑ " : string.Empty) + label)
        {
            CallbackData = new CallbackQueryCallbackData(controller, data).ToString()
        };
    }

    public static InlineKeyboardButton SelectionButton(string label, bool selected, string controller, string data)
    {
        return new InlineKeyboardButton((selected ? "✓ " : string.Empty) + label)
        {
            CallbackData = new CallbackQueryCallbackData(controller, data).ToString()
        };
    }

    public static InlineKeyboardButton BackButton(string destination, string callbackData)
    {
        // A blank or whitespace destination gives just "‹ Back".
        return new InlineKeyboardButton("‹ Back" + (string.IsNullOrWhiteSpace(destination) ? string.Empty : $" to {destination}"))
        {
            CallbackData = callbackData
        };
    }

    public static List<InlineKeyboardButton> DetailButtons<TItem, TSort>(
        TelegramPagedSnapshot<TItem, TSort> snapshot,
        int pageSize,
        string controller,
        Func<TItem, int, string> callbackData)
    {
        // Numbers are 1-based and continue across pages. With Page 1 (the second page) and size 5,
        // the third item shows 8, and callbackData receives that same 8.
        return TelegramPagination.CurrentPage(snapshot, pageSize).Select((item, index) =>
            new InlineKeyboardButton(KeycapNumber(snapshot.Page * pageSize + index + 1))
            {
                CallbackData = new CallbackQueryCallbackData(
                    controller,
                    callbackData(item, snapshot.Page * pageSize + index + 1)).ToString()
            }).ToList();
    }

    public static List<InlineKeyboardButton> Pager<TItem, TSort>(
        TelegramPagedSnapshot<TItem, TSort> snapshot,
        int pageSize,
        string controller,
        string previousData,
        string nextData,
        string noOpData)
    {
        // Prev and Next appear on every page, including the first and last. The middle label is
        // 1-based and carries noOpData.
        return new List<InlineKeyboardButton>
        {
            new("‹ Prev") { CallbackData = new CallbackQueryCallbackData(controller, previousData).ToString() },
            new($"Page {snapshot.Page + 1} of {TelegramPagination.PageCount(snapshot, pageSize)}")
            {
                CallbackData = new CallbackQueryCallbackData(controller, noOpData).ToString()
            },
            new("Next ›") { CallbackData = new CallbackQueryCallbackData(controller, nextData).ToString() }
        };
    }

    public static string KeycapNumber(int number)
    {
        // Each digit is followed by U+FE0F and the combining keycap U+20E3, so 12 becomes a keycap
        // 1 followed by a keycap 2.
        return string.Concat(number.ToString().Select(digit => $"{digit}\uFE0F⃣"));
    }
}
