/*
 * Helpers for composing Telegram MarkdownV2 messages. It provides an emoji for booleans, three
 * escapers for different parts of a message, and a builder that escapes the message text and
 * attaches an inline keyboard.
 */
using MITEVEX.WebService.Models;
using Telegram.BotAPI;
using Telegram.BotAPI.AvailableTypes;
using Telegram.BotAPI.AvailableMethods;
using System.Text;

namespace MITEVEX.Engine.TelegramBot
{
    public static class TelegramHelper
    {
        public static string GetBoolEmoji(bool val)
        {
            if (val)
            {
                return "✅";
            }

            return "🟩";
        }

        public static string EscapeSpecialCharacters(string input)
        {
            StringBuilder escaped = new(input.Length);

            foreach (char c in input)
            {
                if ("#()-.".Contains(c))
                {
                    // A backslash is skipped when the previous output character already is one, so
                    // "a\.b" stays as it is while "a.b" becomes "a\.b". Characters outside "#()-."
                    // are left untouched.
                    if (escaped.Length == 0 || escaped[^1] != '\\')
                    {
                        escaped.Append('\\');
                    }
                }
                escaped.Append(c);
            }

            return escaped.ToString();
        }

        public static string EscapeDynamicText(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            StringBuilder escapedBuilder = new StringBuilder(input.Length);

            foreach (char c in input)
            {
                // Every listed MarkdownV2 character, backslash included, is escaped
                // unconditionally. For example, "1.5-2" becomes "1\.5\-2" and "a_b" becomes
                // "a\_b".
                if ("_*[]()~`>#+-=|{}.!\\".Contains(c))
                {
                    escapedBuilder.Append('\\');
                }

                escapedBuilder.Append(c);
            }

            return escapedBuilder.ToString();
        }

        public static string EscapeCodeText(string input)
        {
            // Inside a code span only backslash and backtick need escaping. Backslashes are
            // doubled first so that the ones added before backticks are not doubled again, and
            // null becomes an empty string.
            return (input ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("`", "\\`");
        }

        public static SendMessageArgs BuildSendMessageArgs(long chatId, string messageText,
            List<List<InlineKeyboardButton>> keyboardButtons)
        {
            var keyboard = new InlineKeyboardMarkup(keyboardButtons.ToArray());

            // The text goes through EscapeSpecialCharacters, not EscapeDynamicText, so markup such
            // as * or _ in messageText still formats. Each inner button list becomes one keyboard
            // row.
            return new SendMessageArgs(chatId, EscapeSpecialCharacters(messageText))
            {
                ParseMode = "MarkdownV2",
                ReplyMarkup= keyboard
            };
        }
    }
}
