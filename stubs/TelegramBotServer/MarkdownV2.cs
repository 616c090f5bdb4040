// Stand-in for Telegram's Bot API server (see TelegramBotServerApp.cs): MarkdownV2 read as Telegram
// reads it. Entities (*bold*, _italic_, __underline__, ~strike~, ||spoiler||, `code`, ```pre```,
// [text](url), > quotes) give their text; a reserved character outside code that isn't escaped with
// '\' (any character up to code 126 may be escaped, in code too), or an entity left open, is
// refused as Telegram refuses it.
using System.Text;

namespace TelegramBotServer;

public static class MarkdownV2
{
    private const string Reserved = "_*[]()~`>#+-=|{}.!";

    public static string ToPlainText(string text)
    {
        var plain = new StringBuilder();
        var open = new Stack<string>();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\\')
            {
                if (i + 1 == text.Length || text[i + 1] > 126)
                {
                    throw Refused("Character '\\' is reserved and must be escaped with the preceding '\\'");
                }
                plain.Append(text[++i]);
            }
            else if (c == '`')
            {
                bool pre = string.CompareOrdinal(text, i, "```", 0, 3) == 0;
                string fence = pre ? "```" : "`";
                int start = i + fence.Length;
                if (pre)
                {
                    int newline = text.IndexOf('\n', start);
                    int close = text.IndexOf("```", start, StringComparison.Ordinal);
                    if (newline >= 0 && (close < 0 || newline < close) && !text[start..newline].Contains(' '))
                    {
                        start = newline + 1;
                    }
                }
                i = ReadCode(text, start, fence, plain);
            }
            else if (c == '>' && (i == 0 || text[i - 1] == '\n'))
            {
                continue;
            }
            else if (c is '*' or '~' || (c == '_' && !Next(text, i, '_')))
            {
                Toggle(open, c.ToString());
            }
            else if ((c == '_' || c == '|') && Next(text, i, c))
            {
                Toggle(open, new string(c, 2));
                i++;
            }
            else if (c == '[')
            {
                open.Push("[");
            }
            else if (c == ']' && open.TryPeek(out var top) && top == "[")
            {
                open.Pop();
                int close = text.IndexOf(')', i);
                if (!Next(text, i, '(') || close < 0)
                {
                    throw Refused("Character ']' is reserved and must be escaped with the preceding '\\'");
                }
                // The URL runs to the first ')' after the ']' and its escapes are not read, so a
                // '\)' in it ends the link here, while Telegram keeps it in the URL.
                i = close;
            }
            else if (Reserved.Contains(c))
            {
                throw Refused($"Character '{c}' is reserved and must be escaped with the preceding '\\'");
            }
            else
            {
                plain.Append(c);
            }
        }
        if (open.Count > 0)
        {
            throw Refused($"Can't find end of the entity starting at '{open.Peek()}'");
        }
        return plain.ToString();
    }

    /// <summary>
    /// Inside code '`' and '\' must be escaped and any other character may be; returns the index of
    /// the closing fence's last character.
    /// </summary>
    private static int ReadCode(string text, int start, string fence, StringBuilder plain)
    {
        for (int i = start; i < text.Length; i++)
        {
            if (text[i] == '\\')
            {
                if (i + 1 == text.Length || text[i + 1] > 126)
                {
                    throw Refused("Character '\\' is reserved and must be escaped with the preceding '\\'");
                }
                plain.Append(text[++i]);
            }
            else if (string.CompareOrdinal(text, i, fence, 0, fence.Length) == 0)
            {
                return i + fence.Length - 1;
            }
            else
            {
                plain.Append(text[i]);
            }
        }
        throw Refused(fence.Length == 1 ? "Can't find end of Code entity" : "Can't find end of Pre entity");
    }

    private static bool Next(string text, int i, char c) => i + 1 < text.Length && text[i + 1] == c;

    private static void Toggle(Stack<string> open, string marker)
    {
        if (open.TryPeek(out var top) && top == marker)
        {
            open.Pop();
        }
        else
        {
            open.Push(marker);
        }
    }

    private static BotApiException Refused(string reason) => new(400, $"Bad Request: can't parse entities: {reason}");
}
