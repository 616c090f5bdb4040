using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Bots;

public static class BotNameExtensions
{
    /// <summary>
    /// The order creation source that marks an order as placed by the bot of this name.
    /// </summary>
    public static OrderCreationSource ToOrderCreationSource(this BotName botName) => botName switch
    {
        BotName.Spreader => OrderCreationSource.ApiSpreaderBot,
        _ => OrderCreationSource.BotFather
    };

    public static void AddOrderCreationSource(this SWPlaceOrder order, BotName botName) => order.AddOrderCreationSource(botName.ToOrderCreationSource());
}
