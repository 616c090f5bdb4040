/*
 * Checks whether an order's creation source counts as a bot, and sends a bot's parameters to that
 * bot's own validator, passing along the injected subway and currency converter.
 */
namespace MITEVEX.Engine.Algos.Bots;

using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.WebService.Models;

public class BotHelper : IBotHelper {
    private ISubWay _subWay;
    private ITheCurrencyConverter _theCurrencyConverter;
    public BotHelper(ISubWay subway, ITheCurrencyConverter theCurrencyConverter) {
        _subWay = subway;
        _theCurrencyConverter = theCurrencyConverter;
    }

    /// <summary>
    /// Creation sources treated as bots; both checks below read this one list, so an entry added
    /// here changes both.
    /// </summary>
    private static readonly List<OrderCreationSource> _botSources = [
        OrderCreationSource.ApiSpreaderBot
    ];
    public bool OrderCreationSourceWasAnyOfTheBots(OrderCreationSource source) => source.HasAny(_botSources);
    /// <summary>
    /// Static twin of the instance check, for callers that have no BotHelper instance.
    /// </summary>
    internal static bool OrderCreationSourceWasAnyOfTheBotsInternal(OrderCreationSource source) => source.HasAny(_botSources);

    public async Task<List<ValidationFeedback>> GetValdidationFeedBack(BotName botName, BotParametersDTO prms, string userBaseCurrency) {
        // Only Spreader has a validator; any other bot name returns one InvalidBot feedback rather
        // than throwing.
        return botName switch {
            BotName.Spreader => await Spreader.SpreaderBot.Validate(prms, _subWay, _theCurrencyConverter, userBaseCurrency),
            _ => [new ValidationFeedback() { ValidationFeedbackType = ValidationFeedbackType.InvalidBot, Message = "Bot validation has not yet been built" }]
        };
    }
}
