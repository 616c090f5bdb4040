using System.Diagnostics.CodeAnalysis;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;

namespace MITEVEX.Models.Interfaces.Algos.Bots;

/// <summary>
/// Creates the bots, keeps this session's and the archived ones, and reports changes to them.
/// </summary>
public interface IBotFather
{
    /// <summary>
    /// A new, not yet created bot of the kind, for the account given; null with a message when it
    /// cannot be made.
    /// </summary>
    Task<(IBot? Bot, string? ErrorMessage)> InstantiateBot(BotName botName, string? apiKeyUniqueId);

    bool TryGetSessionBot(Guid botGuid, [MaybeNullWhen(false)] out IBot bot);

    Task StopAllBots();

    Task ArchiveBot(BotInfoDTO botInfo);

    Task DeleteArchivedBot(Guid botGuid);

    bool SubscribeToBotsChanged(SWSubscribeType subscribe, Func<BotsChangedDTO, Task> callback);
}
