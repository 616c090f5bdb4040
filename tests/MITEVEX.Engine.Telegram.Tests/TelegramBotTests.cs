using System.Collections.Concurrent;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Telegram.Tests;

/// <summary>
/// The Telegram bot as the engine starts it, driven by a person's messages and button presses
/// through the Bot API stand-in, on accounts of the simulated exchange's test site.
/// </summary>
public class TelegramBotTests
{
    [Fact]
    public async Task A_stranger_is_offered_to_the_authorisation_dialog_and_answered_only_once_authorised()
    {
        await using var context = await TelegramContext.StartAsync();
        var hellos = new ConcurrentQueue<HelloMessageBufferArgs>();
        context.Bot.SubscribeToHelloMessageRecived(SWSubscribeType.Subscribe, hello => { hellos.Enqueue(hello); return Task.CompletedTask; });

        Assert.Null(await context.Send("/home"));
        await TelegramContext.Eventually(() => !hellos.IsEmpty, "The authorisation dialog heard nothing.");
        Assert.True(hellos.TryPeek(out var hello));
        Assert.Equal((TelegramContext.ChatId, TelegramContext.PersonId, "Ada"), (hello.ChatId, hello.User.UserId, hello.User.FirstName));

        await context.Authorize();
        await context.Bot.DeleteMessageAsync(hello.ChatId, hello.InitialMessageId, false);
        await context.Bot.SendMessageAsync(hello.ChatId, "Successfully authorized.", true);
        var home = await context.Send("/home");

        Assert.StartsWith("🏡 Home", home!.Text);
        Assert.Contains("You have 0 accounts loaded", home.Text);
        Assert.Equal(["💰 Balances", "📍 ‍Positions (0)", "🛒 Orders (0)", "💎 Algos (0)", "👝 Accounts", "⚙ Settings", "⭐ Watchlist", "👨‍🚀 Trade"],
            home.Buttons.SelectMany(x => x).Select(x => x.Text));
        Assert.DoesNotContain(context.Telegram.Chat(TelegramContext.ChatId), x => x.Text == "/home" && x.MessageId == hello.InitialMessageId);
    }
}
