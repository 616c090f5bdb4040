/*
 * Collects incoming hello messages from the bot service into a bindable list of checkable entries,
 * and returns the entries the user ticked. The constructor subscribes HandleHelloMessage and
 * Dispose unsubscribes it, so entries keep arriving until Dispose is called.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.ViewModels.ViewModels.Settings;

public class AuthorizeTelegramViewModel : ViewModelBase, IDisposable
{
    private readonly ISWTelegramBot _swTelegramBot;
    public ObservableCollection<SelectableHelloMessageBufferArgs> TelegramBots { get; } = new();
    
    public AuthorizeTelegramViewModel(ISWTelegramBot swTelegramBot)
    {
        _swTelegramBot = swTelegramBot;
        // Messages arrive only from this point on; anything received before construction is not in
        // the list.
        _swTelegramBot.SubscribeToHelloMessageRecived(SWSubscribeType.Subscribe, HandleHelloMessage);
    }

    private Task HandleHelloMessage(HelloMessageBufferArgs args)
    {
        // Each message is added unchecked, and nothing is deduplicated, so a repeated sender
        // appears as a second entry.
        TelegramBots.Add(new SelectableHelloMessageBufferArgs(false, args));
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Unsubscribes with the same handler method that the constructor subscribed.
        _swTelegramBot.SubscribeToHelloMessageRecived(SWSubscribeType.Unsubscribe, HandleHelloMessage);
    }

    public List<HelloMessageBufferArgs> GetNewUsers()
    {
        // Returns the checked entries in arrival order, or an empty list if none are checked.
        var list = TelegramBots
            .Where(x => x.IsChecked)
            .Select(x => x.HelloMessageBufferArgs)
            .ToList();

        return list;
    }
}
