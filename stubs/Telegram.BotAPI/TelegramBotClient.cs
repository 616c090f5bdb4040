// Stand-in for the Telegram.BotAPI package's client: the Bot API methods MITEVEX.Engine's Telegram bot
// calls, handed on to the served Telegram.Bot package, whose client sends them to the Bot API server
// at the base address given (Telegram's own when none is).
using Telegram.Bot;
using Telegram.BotAPI.AvailableMethods;
using Telegram.BotAPI.AvailableTypes;
using Telegram.BotAPI.GettingUpdates;
using Telegram.BotAPI.UpdatingMessages;
using Bot = Telegram.Bot;
using BotTypes = Telegram.Bot.Types;
using BotMarkups = Telegram.Bot.Types.ReplyMarkups;

namespace Telegram.BotAPI;

public class TelegramBotClient
{
    private readonly Bot.TelegramBotClient _client;

    /// <summary>
    /// baseAddress is the Bot API server, such as "https://api.telegram.org"; null or empty means
    /// Telegram's own.
    /// </summary>
    public TelegramBotClient(string botToken, string? baseAddress = null)
    {
        _client = new Bot.TelegramBotClient(new Bot.TelegramBotClientOptions(botToken, string.IsNullOrEmpty(baseAddress) ? null : baseAddress));
    }

    /// <summary>
    /// Long-polls for updates after offset, waiting up to timeout seconds when there are none.
    /// </summary>
    public async Task<Update[]> GetUpdatesAsync(int? offset = null, int? timeout = null, CancellationToken cancellationToken = default)
    {
        var updates = await _client.GetUpdates(offset, timeout: timeout, cancellationToken: cancellationToken);
        return updates.Select(update => new Update
        {
            Id = update.Id,
            Message = Map(update.Message),
            CallbackQuery = update.CallbackQuery is { } query ? new CallbackQuery
            {
                Id = query.Id,
                From = Map(query.From)!,
                Message = Map(query.Message),
                Data = query.Data
            } : null
        }).ToArray();
    }

    public async Task<Message> SendMessageAsync(SendMessageArgs args, CancellationToken cancellationToken = default)
    {
        var sent = await _client.SendMessage(args.ChatId, args.Text, ParseMode(args.ParseMode), replyMarkup: Map(args.ReplyMarkup), cancellationToken: cancellationToken);
        return Map(sent)!;
    }

    public async Task<Message> EditMessageTextAsync(EditMessageTextArgs args, CancellationToken cancellationToken = default)
    {
        var edited = await _client.EditMessageText(args.ChatId, args.MessageId, args.Text, ParseMode(args.ParseMode), Map(args.ReplyMarkup), cancellationToken: cancellationToken);
        return Map(edited)!;
    }

    public async Task<bool> DeleteMessageAsync(long chatId, int messageId, CancellationToken cancellationToken = default)
    {
        await _client.DeleteMessage(chatId, messageId, cancellationToken);
        return true;
    }

    /// <summary>
    /// Ends the button's loading state; text, when given, shows as a short notice to the user.
    /// </summary>
    public async Task<bool> AnswerCallbackQueryAsync(string callbackQueryId, string? text = null, CancellationToken cancellationToken = default)
    {
        await _client.AnswerCallbackQuery(callbackQueryId, text, cancellationToken: cancellationToken);
        return true;
    }

    private static BotTypes.Enums.ParseMode ParseMode(string? parseMode) =>
        string.IsNullOrEmpty(parseMode) ? BotTypes.Enums.ParseMode.None : Enum.Parse<BotTypes.Enums.ParseMode>(parseMode, true);

    private static BotMarkups.InlineKeyboardMarkup? Map(InlineKeyboardMarkup? markup) =>
        markup == null ? null : new BotMarkups.InlineKeyboardMarkup(markup.InlineKeyboard.Select(row =>
            row.Select(button => new BotMarkups.InlineKeyboardButton(button.Text) { CallbackData = button.CallbackData })));

    private static Message? Map(BotTypes.Message? message) =>
        message == null ? null : new Message { MessageId = message.MessageId, Chat = new Chat { Id = message.Chat.Id }, From = Map(message.From), Text = message.Text };

    private static User? Map(BotTypes.User? user) =>
        user == null ? null : new User { Id = user.Id, FirstName = user.FirstName, LastName = user.LastName };
}
