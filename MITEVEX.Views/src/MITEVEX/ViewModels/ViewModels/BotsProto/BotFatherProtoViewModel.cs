/*
 * Document view model for a list of available bots, the bot grid and the insights panel. StopAll
 * walks the grid's items and, for each running bot, awaits that bot's stop command before moving
 * to the next.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.EngineModels.Algos.Bots;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public partial class BotFatherProtoViewModel : DocumentViewModel
{
    [Reactive] private BotName _selectedBotName;

    public IReadOnlyList<BotName> AvailableBots { get; }
    
    public BotProtoGridViewModel BotProtoGrid { get; }

    public BotInsightsViewModel BotInsight { get; }

    [RelayCommand]
    public async Task Go()
    {
    }

    [RelayCommand]
    public async Task StopAll()
    {
        // Stops run one after another. An exception from one stop ends the loop, so the bots after
        // it are not stopped.
        foreach(var bot in BotProtoGrid.DataGrid.Items)
        {
            // Bots that are not running are skipped, so their stop commands are never run.
            if (!bot.IsRunning)
                continue;

            await bot.UIBotRepr.StopCommand.ExecuteAsync(null);
        }
    }

    [RelayCommand]
    public async Task ArchiveAll()
    {
    }
    
    [RelayCommand]
    public async Task DeleteAll()
    {
    }
}
