// Stand-in for the types of the Telegram.BotAPI package, which no registry here serves: only the
// members MITEVEX.Engine's Telegram bot uses, as plain data. TelegramBotClient.cs hands the calls on
// to the served Telegram.Bot package and fills these from its answers.
namespace Telegram.BotAPI.AvailableTypes
{
    public class User
    {
        public long Id { get; set; }
        public string FirstName { get; set; } = "";
        public string? LastName { get; set; }
    }

    public class Chat
    {
        /// <summary>
        /// Only the id is kept, unlike the package's Chat, which also carries the chat's type and
        /// names; TelegramBotClient fills just the id.
        /// </summary>
        public long Id { get; set; }
    }

    public class Message
    {
        /// <summary>
        /// The package's Message also has the send date and the text's entities; this stub keeps
        /// neither.
        /// </summary>
        public int MessageId { get; set; }
        public Chat Chat { get; set; } = new();
        public User? From { get; set; }
        public string? Text { get; set; }
    }

    public class CallbackQuery
    {
        public string Id { get; set; } = "";
        public User From { get; set; } = new();
        public Message? Message { get; set; }
        public string? Data { get; set; }
    }

    public class InlineKeyboardButton
    {
        public InlineKeyboardButton(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
        public string? CallbackData { get; set; }
    }

    public class InlineKeyboardMarkup
    {
        public InlineKeyboardMarkup(IEnumerable<IEnumerable<InlineKeyboardButton>> inlineKeyboard)
        {
            InlineKeyboard = inlineKeyboard;
        }

        public IEnumerable<IEnumerable<InlineKeyboardButton>> InlineKeyboard { get; set; }
    }
}

namespace Telegram.BotAPI.AvailableMethods
{
    using Telegram.BotAPI.AvailableTypes;

    public class SendMessageArgs
    {
        public SendMessageArgs(long chatId, string text)
        {
            ChatId = chatId;
            Text = text;
        }

        public long ChatId { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// "MarkdownV2", "HTML", "Markdown", or null for plain text.
        /// </summary>
        public string? ParseMode { get; set; }
        public InlineKeyboardMarkup? ReplyMarkup { get; set; }
    }
}

namespace Telegram.BotAPI.UpdatingMessages
{
    using Telegram.BotAPI.AvailableTypes;

    public class EditMessageTextArgs
    {
        public EditMessageTextArgs(string text)
        {
            Text = text;
        }

        public long ChatId { get; set; }
        public int MessageId { get; set; }
        public string Text { get; set; }
        public string? ParseMode { get; set; }
        public InlineKeyboardMarkup? ReplyMarkup { get; set; }
    }
}

namespace Telegram.BotAPI.GettingUpdates
{
    using Telegram.BotAPI.AvailableTypes;

    public class Update
    {
        public int Id { get; set; }
        public Message? Message { get; set; }
        public CallbackQuery? CallbackQuery { get; set; }
    }
}
