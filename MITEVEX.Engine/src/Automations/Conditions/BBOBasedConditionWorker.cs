/*
 * Compares the live best bid or best ask of one instrument with a target through the
 * price-over-time logic it inherits. Initialize subscribes to the instrument's best bid and offer
 * feed with CallBack_BBO. Each update is reduced to the price on the condition's chosen side and
 * handed to NumberChangeCallBack. Shutdown unsubscribes the same callback and then clears the
 * timer.
 */
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Automations.Conditions;

/// <summary>
/// Compares the best bid or the best ask, as the condition names, with the target price.
/// </summary>
internal class BBOBasedConditionWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, IBob bob, BBOBasedConditionModel bboBasedConditionModel, AutomationServicePackage automationServicePackage)
    : PriceOverTimeBasedConditionWorker(logger, bob, bboBasedConditionModel, automationServicePackage)
{
    protected override async Task Initialize()
    {
        AddLogEntry($"Subscribing to the best bid and offer for {bboBasedConditionModel.Instrument.SymbolSW}", AutomationLogLevel.Info);
        if (Bob is not null)
        {
            await Bob.SubscribeToSWBBO(SWSubscribeType.Subscribe, bboBasedConditionModel.Instrument.SymbolSW, CallBack_BBO);
        }
    }

    private Task CallBack_BBO(BBODTO bbo)
    {
        // The Bid side reads bbo.Bid, and every other side value reads bbo.Offer.
        var price = bboBasedConditionModel.BBOPriceParameters.BBOSide == BBOSide.Bid ? bbo.Bid : bbo.Offer;
        // When the chosen side has no price, the update is dropped and nothing is passed to the
        // inherited logic.
        return price is decimal p ? NumberChangeCallBack(p) : Task.CompletedTask;
    }

    protected override async Task ShutdownCondition_Internal()
    {
        AddLogEntry($"Unsubscribing from the best bid and offer for {bboBasedConditionModel.Instrument.SymbolSW}", AutomationLogLevel.Info);
        if (Bob is not null)
        {
            // This passes the same method group as the subscription did, so the feed is given the
            // same callback to remove.
            await Bob.SubscribeToSWBBO(SWSubscribeType.Unsubscribe, bboBasedConditionModel.Instrument.SymbolSW, CallBack_BBO);
        }
        ClearTimer();
    }
}
