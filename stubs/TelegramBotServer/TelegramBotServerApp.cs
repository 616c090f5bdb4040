// Stand-in for Telegram's Bot API server, which MITEVEX.Engine's Telegram bot reaches at the engine
// setting TelegramBotApiBaseAddress. Telegram's servers can't be reached here, so this one keeps its
// own chats (TelegramBotState.cs): the bot's methods are answered at /bot<token>/<method> as the Bot
// API answers them (getUpdates with long polling, sendMessage, editMessageText, deleteMessage,
// answerCallbackQuery, getMe), and a person's side of a chat is played through /chats/<id>/…:
// send a message, press a button under a bot message, read the chat. It listens on 127.0.0.1 only;
// its port comes from --port or TELEGRAM_BOT_SERVER_PORT, and 0 (the default) takes a free one.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelegramBotServer;

public static class TelegramBotServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration["port"] ?? builder.Configuration["TELEGRAM_BOT_SERVER_PORT"] ?? "0";
        builder.WebHost.UseUrls($"http://127.0.0.1:{int.Parse(port)}");
        builder.Services.AddSingleton<TelegramBotState>();

        var app = builder.Build();
        var state = app.Services.GetRequiredService<TelegramBotState>();

        app.MapPost("/bot{token}/{method}", async (string token, string method, HttpRequest request, CancellationToken cancellation) =>
        {
            var body = await ReadArguments(request);
            try
            {
                object? result = method.ToLowerInvariant() switch
                {
                    "getme" => state.Bot(token),
                    "getupdates" => await state.GetUpdates(token, (int?)body["offset"], (int?)body["timeout"] ?? 0, cancellation),
                    "sendmessage" => state.SendMessage(token, (long)body["chat_id"]!, (string)body["text"]!, (string?)body["parse_mode"], body["reply_markup"]),
                    "editmessagetext" => state.EditMessageText(token, (long)body["chat_id"]!, (int)body["message_id"]!, (string)body["text"]!, (string?)body["parse_mode"], body["reply_markup"]),
                    "deletemessage" => state.DeleteMessage((long)body["chat_id"]!, (int)body["message_id"]!),
                    "answercallbackquery" => state.AnswerCallbackQuery((string)body["callback_query_id"]!, (string?)body["text"]),
                    _ => throw new BotApiException(404, "Not Found: method not found")
                };
                return Results.Json(new { ok = true, result });
            }
            catch (BotApiException e)
            {
                return Results.Json(new { ok = false, error_code = e.ErrorCode, description = e.Message }, statusCode: e.ErrorCode);
            }
        });

        app.MapPost("/chats/{chatId:long}/messages", (long chatId, PersonMessage body) =>
            Results.Json(state.PersonSends(chatId, body.UserId, body.FirstName, body.Text)));
        app.MapPost("/chats/{chatId:long}/presses", (long chatId, PersonPress body) =>
        {
            try
            {
                return Results.Json(new { callback_query_id = state.PersonPresses(chatId, body.UserId, body.FirstName, body.MessageId, body.Data) });
            }
            catch (BotApiException e)
            {
                return Results.Json(new { description = e.Message }, statusCode: e.ErrorCode);
            }
        });
        app.MapGet("/chats/{chatId:long}/messages", (long chatId) => Results.Json(state.Chat(chatId).Select(message => new
        {
            message.MessageId, message.FromBot, message.Text,
            Buttons = message.Buttons.Select(row => row.Select(button => new { button.Text, button.Data }))
        })));
        return app;
    }

    /// <summary>
    /// The Bot API takes its arguments as JSON, a form or the query string.
    /// </summary>
    private static async Task<JsonObject> ReadArguments(HttpRequest request)
    {
        if (request.HasJsonContentType())
        {
            return (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();
        }
        var arguments = new JsonObject();
        var fields = request.HasFormContentType ? (await request.ReadFormAsync()).Select(x => (x.Key, x.Value.ToString())) : request.Query.Select(x => (x.Key, x.Value.ToString()));
        foreach (var (key, value) in fields)
        {
            arguments[key] = value.StartsWith('{') || value.StartsWith('[') ? JsonNode.Parse(value) : long.TryParse(value, out var number) ? number : value;
        }
        return arguments;
    }

    public sealed record PersonMessage(long UserId, string FirstName, string Text);

    public sealed record PersonPress(long UserId, string FirstName, int MessageId, string Data);
}

/// <summary>
/// A refusal as the Bot API words it, with its HTTP status.
/// </summary>
public sealed class BotApiException(int errorCode, string message) : Exception(message)
{
    public int ErrorCode { get; } = errorCode;
}
