// Stand-in for Telegram's Bot API server (see TelegramBotServerApp.cs): the chats it keeps. People's
// messages and button presses wait as updates until the bot confirms them with a later getUpdates
// offset; the bot's messages are kept as people see them, their MarkdownV2 read as Telegram reads it
// and refused where Telegram refuses it.
using System.Text;
using System.Text.Json.Nodes;

namespace TelegramBotServer;

public sealed class TelegramBotState
{
    private const int MaxTextLength = 4096;
    private const int MaxCallbackDataBytes = 64;
    private readonly object _lock = new();
    private readonly List<JsonObject> _updates = [];
    private readonly Dictionary<long, List<ChatMessage>> _chats = [];
    private readonly Dictionary<string, string?> _callbackAnswers = [];
    private TaskCompletionSource _updateArrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _nextUpdateId = 1;
    private int _nextMessageId = 1;

    /// <summary>
    /// A message of a chat as its people see it: the text without its markup, and the buttons under
    /// it as rows of (label, callback data).
    /// </summary>
    public sealed record ChatMessage(int MessageId, bool FromBot, string Text, IReadOnlyList<IReadOnlyList<(string Text, string Data)>> Buttons)
    {
        internal JsonNode? Markup { get; init; }
        internal string? SourceText { get; init; }
        internal bool Deleted { get; set; }
    }

    /// <summary>
    /// Updates the bot has not yet confirmed, as the Bot API's getWebhookInfo counts them.
    /// </summary>
    public int PendingUpdateCount
    {
        get
        {
            lock (_lock)
            {
                return _updates.Count;
            }
        }
    }

    /// <summary>
    /// Answers getMe with the id taken from the token and the fixed names "Bot" and "bot", where
    /// Telegram gives the bot's own names.
    /// </summary>
    public object Bot(string token) => new { id = BotId(token), is_bot = true, first_name = "Bot", username = "bot" };

    /// <summary>
    /// Updates from offset on, after forgetting those before it; with none, waits up to timeout
    /// seconds for one.
    /// </summary>
    public async Task<JsonObject[]> GetUpdates(string token, int? offset, int timeout, CancellationToken cancellation)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeout);
        while (true)
        {
            Task arrived;
            lock (_lock)
            {
                if (offset != null)
                {
                    // A negative offset removes nothing here, so every pending update comes back,
                    // while Telegram reads it as a count from the end of the queue.
                    _updates.RemoveAll(x => (int)x["update_id"]! < offset);
                }
                if (_updates.Count > 0 || DateTime.UtcNow >= deadline)
                {
                    // At most 100 updates, the Bot API's default limit, since no limit argument is
                    // taken.
                    return _updates.Take(100).Select(x => x.DeepClone().AsObject()).ToArray();
                }
                arrived = _updateArrived.Task;
            }
            var left = deadline - DateTime.UtcNow;
            if (left > TimeSpan.Zero)
            {
                await Task.WhenAny(arrived, Task.Delay(left, cancellation));
            }
            cancellation.ThrowIfCancellationRequested();
        }
    }

    public JsonObject SendMessage(string token, long chatId, string text, string? parseMode, JsonNode? replyMarkup)
    {
        var (plain, buttons) = Render(text, parseMode, replyMarkup);
        lock (_lock)
        {
            var message = new ChatMessage(_nextMessageId++, true, plain, buttons) { Markup = replyMarkup?.DeepClone(), SourceText = text };
            ChatOf(chatId).Add(message);
            return ToJson(chatId, message, new { id = BotId(token), is_bot = true, first_name = "Bot" });
        }
    }

    public JsonObject EditMessageText(string token, long chatId, int messageId, string text, string? parseMode, JsonNode? replyMarkup)
    {
        var (plain, buttons) = Render(text, parseMode, replyMarkup);
        lock (_lock)
        {
            var messages = ChatOf(chatId);
            var index = messages.FindIndex(x => x.MessageId == messageId && !x.Deleted);
            if (index < 0 || !messages[index].FromBot)
            {
                throw new BotApiException(400, "Bad Request: message to edit not found");
            }
            if (messages[index].SourceText == text && JsonNode.DeepEquals(messages[index].Markup, replyMarkup))
            {
                throw new BotApiException(400, "Bad Request: message is not modified: specified new message content and reply markup are exactly the same as a current content and reply markup of the message");
            }
            messages[index] = new ChatMessage(messageId, true, plain, buttons) { Markup = replyMarkup?.DeepClone(), SourceText = text };
            return ToJson(chatId, messages[index], new { id = BotId(token), is_bot = true, first_name = "Bot" });
        }
    }

    public bool DeleteMessage(long chatId, int messageId)
    {
        lock (_lock)
        {
            var message = ChatOf(chatId).FirstOrDefault(x => x.MessageId == messageId && !x.Deleted)
                ?? throw new BotApiException(400, "Bad Request: message to delete not found");
            // No age limit applies here, where Telegram refuses to delete messages older than 48
            // hours.
            message.Deleted = true;
            return true;
        }
    }

    public bool AnswerCallbackQuery(string callbackQueryId, string? text)
    {
        lock (_lock)
        {
            if (!_callbackAnswers.ContainsKey(callbackQueryId))
            {
                throw new BotApiException(400, "Bad Request: query is too old and response timeout expired or query ID is invalid");
            }
            _callbackAnswers[callbackQueryId] = text ?? "";
            return true;
        }
    }

    /// <summary>
    /// A person writes in the chat; returns the message's id.
    /// </summary>
    public int PersonSends(long chatId, long userId, string firstName, string text)
    {
        lock (_lock)
        {
            var message = new ChatMessage(_nextMessageId++, false, text, []);
            ChatOf(chatId).Add(message);
            AddUpdate(new JsonObject { ["message"] = ToJson(chatId, message, Person(userId, firstName)) });
            return message.MessageId;
        }
    }

    /// <summary>
    /// A person presses the button carrying data under a bot message; returns the press's id.
    /// </summary>
    public string PersonPresses(long chatId, long userId, string firstName, int messageId, string data)
    {
        lock (_lock)
        {
            var message = ChatOf(chatId).FirstOrDefault(x => x.MessageId == messageId && !x.Deleted && x.FromBot)
                ?? throw new BotApiException(400, $"Message {messageId} is not in chat {chatId}.");
            if (!message.Buttons.SelectMany(x => x).Any(x => x.Data == data))
            {
                throw new BotApiException(400, $"Message {messageId} has no button with data '{data}'.");
            }
            var id = Guid.NewGuid().ToString("N");
            _callbackAnswers[id] = null;
            AddUpdate(new JsonObject
            {
                ["callback_query"] = new JsonObject
                {
                    ["id"] = id,
                    ["from"] = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(Person(userId, firstName))),
                    ["message"] = ToJson(chatId, message, new { id = 1, is_bot = true, first_name = "Bot" }),
                    ["chat_instance"] = chatId.ToString(),
                    ["data"] = data
                }
            });
            return id;
        }
    }

    /// <summary>
    /// The chat's messages that are not deleted, oldest first.
    /// </summary>
    public IReadOnlyList<ChatMessage> Chat(long chatId)
    {
        lock (_lock)
        {
            return ChatOf(chatId).Where(x => !x.Deleted).ToList();
        }
    }

    /// <summary>
    /// Null until the bot answers the press; then the notice it showed, empty for none.
    /// </summary>
    public string? CallbackAnswer(string callbackQueryId)
    {
        lock (_lock)
        {
            return _callbackAnswers.GetValueOrDefault(callbackQueryId);
        }
    }

    private List<ChatMessage> ChatOf(long chatId) => _chats.TryGetValue(chatId, out var chat) ? chat : _chats[chatId] = [];

    private void AddUpdate(JsonObject update)
    {
        update["update_id"] = _nextUpdateId++;
        _updates.Add(update);
        _updateArrived.TrySetResult();
        _updateArrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private static object Person(long userId, string firstName) => new { id = userId, is_bot = false, first_name = firstName };

    private static JsonObject ToJson(long chatId, ChatMessage message, object from)
    {
        var json = new JsonObject
        {
            ["message_id"] = message.MessageId,
            ["from"] = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(from)),
            ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["chat"] = new JsonObject { ["id"] = chatId, ["type"] = "private" },
            ["text"] = message.Text
        };
        if (message.Markup != null)
        {
            json["reply_markup"] = message.Markup.DeepClone();
        }
        return json;
    }

    /// <summary>
    /// Only the number before ':' is read and any secret after it passes, where Telegram answers
    /// 401 for a wrong token.
    /// </summary>
    private static long BotId(string token) => long.TryParse(token.Split(':')[0], out var id) ? id : throw new BotApiException(401, "Unauthorized");

    private static (string Plain, IReadOnlyList<IReadOnlyList<(string, string)>> Buttons) Render(string text, string? parseMode, JsonNode? replyMarkup)
    {
        // Only MarkdownV2 is read; with "HTML" or "Markdown" the tags stay in the text, where
        // Telegram would parse them.
        var plain = parseMode?.ToLowerInvariant() == "markdownv2" ? MarkdownV2.ToPlainText(text) : text;
        if (plain.Trim().Length == 0)
        {
            throw new BotApiException(400, "Bad Request: message text is empty");
        }
        if (plain.Length > MaxTextLength)
        {
            throw new BotApiException(400, "Bad Request: message is too long");
        }
        // A button without callback_data, such as a url button that Telegram accepts, is refused
        // here as BUTTON_DATA_INVALID.
        var rows = replyMarkup?["inline_keyboard"]?.AsArray().Select(row => (IReadOnlyList<(string, string)>)row!.AsArray()
            .Select(button => ((string)button!["text"]!, (string?)button["callback_data"] ?? "")).ToList()).ToList() ?? [];
        if (rows.SelectMany(x => x).Any(x => Encoding.UTF8.GetByteCount(x.Item2) is 0 or > MaxCallbackDataBytes))
        {
            throw new BotApiException(400, "Bad Request: BUTTON_DATA_INVALID");
        }
        return (plain, rows);
    }
}
