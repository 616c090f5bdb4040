using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces.Algos.Bots;

public interface IBotHelper
{
    bool OrderCreationSourceWasAnyOfTheBots(OrderCreationSource source);

    /// <summary>
    /// What is wrong with the parameters for that kind of bot; empty when nothing is.
    /// </summary>
    Task<List<ValidationFeedback>> GetValdidationFeedBack(BotName botName, BotParametersDTO prms, string userBaseCurrency);
}
