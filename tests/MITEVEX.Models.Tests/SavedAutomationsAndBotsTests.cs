/*
 * Round-trips automations, spreader bot parameters and bot creation feedback through SWSerializer
 * and checks that each polymorphic member comes back as the concrete class it was written as. Each
 * test builds a model in memory, serialises it and deserialises it into the declared base or model
 * type. Assert.IsType then proves the runtime type survived, together with a value that only that
 * type holds.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.DTO.Algo.Bots.Spreader.Legs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Notifications;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;

namespace MITEVEX.Models.Tests;

/// <summary>
/// Automations and bots are saved and sent as JSON and must come back with the kinds of their
/// conditions, actions, notifications and legs.
/// </summary>
public class SavedAutomationsAndBotsTests
{
    [Fact]
    public void A_saved_automation_reads_back_with_its_condition_action_and_notification_kinds()
    {
        var account = new ApiKeyDTO { UniqueId = "key-1" };
        var order = new SWPlaceLimitOrder { SymbolSW = "BTC-USDT", Quantity = 1m, Price = 60_000m };
        // The revision holds two kinds of condition, one action and one webhook notification, so
        // both the list order and each element's class are checked after reading.
        var revision = new AutomationModelRevision
        {
            Parameters = new AutomationParameters { Name = "Dip buy" },
            ConditionModels =
            {
                new BBOBasedConditionModel
                {
                    Parameters = new BBOPriceConditionParameters
                    {
                        SymbolSW = "BTC-USDT", TargetPrice = 60_000m, BBOSide = BBOSide.Ask,
                    },
                },
                new TimeBasedConditionModel
                {
                    Parameters = new TimeConditionParameters { ConditionTimeUtc = new DateTime(2030, 1, 1) },
                },
            },
            ActionsModels =
            {
                new PlaceOrderActionModel { Parameters = new PlaceOrderActionParameters { PlaceOrder = order, Account = account } },
            },
            NotificationModels =
            {
                new WebhookNotificationModel
                {
                    Parameters = new WebhookNotificationParameters { FullURL = "http://127.0.0.1/hook" },
                },
            },
        };
        // Name is set only on the revision's parameters, yet it is read back from the model
        // itself.
        var model = new AutomationModel { CurrentRevision = revision };

        var read = SWSerializer.Deserialize<AutomationModel>(SWSerializer.Serialize(model))!;

        // The Id the model had before saving must survive, so the read model is still the same
        // automation.
        Assert.Equal(model.Id, read.Id);
        Assert.Equal("Dip buy", read.Name);
        var bbo = Assert.IsType<BBOBasedConditionModel>(read.ConditionModels[0]);
        // The side comes back through the condition's BBOPriceParameters member, so the
        // parameters' class must survive as well.
        Assert.Equal(BBOSide.Ask, bbo.BBOPriceParameters.BBOSide);
        // The time condition is checked only by its Type value.
        Assert.Equal(ConditionType.TimeBased, read.ConditionModels[1].Type);
        var action = Assert.IsType<PlaceOrderActionModel>(Assert.Single(read.ActionsModels));
        // The order inside the action parameters is itself polymorphic and must come back as a
        // limit order with its price.
        Assert.Equal(60_000m, Assert.IsType<SWPlaceLimitOrder>(action.Parameters.PlaceOrder).Price);
        Assert.Equal("http://127.0.0.1/hook",
            Assert.IsType<WebhookNotificationModel>(Assert.Single(read.NotificationModels)).Parameters.FullURL);
    }

    [Fact]
    public void Saved_spreader_parameters_keep_the_anchor_leg_multiplier()
    {
        // The anchor leg is the class that carries Multiplier; the contra leg uses the plain leg
        // class.
        var anchor = new AnchorLegParameterDTO { BotLegGuid = Guid.NewGuid(), SymbolSW = "ADA-PERP", Multiplier = 2m };
        var contra = new BotLegParameterDTO { BotLegGuid = Guid.NewGuid(), SymbolSW = "ADA-SPOT" };
        var parameters = new SpreaderBotParametersDTO
        {
            BotLegParameters = { [anchor.BotLegGuid] = anchor, [contra.BotLegGuid] = contra },
            SpreadAtWhichToBuyTakerTakerInBps = -5m,
        };

        // Serialize is given the base type BotParametersDTO, so type information must be written
        // even when the static type is the base.
        var read = SWSerializer.Deserialize<BotParametersDTO>(
            SWSerializer.Serialize<BotParametersDTO>(parameters));

        var spreader = Assert.IsType<SpreaderBotParametersDTO>(read);
        Assert.Equal(-5m, spreader.SpreadAtWhichToBuyTakerTakerInBps);
        // Values in the dictionary keyed by leg Guid keep their own classes.
        Assert.Equal(2m, Assert.IsType<AnchorLegParameterDTO>(spreader.BotLegParameters[anchor.BotLegGuid]).Multiplier);
        Assert.IsType<BotLegParameterDTO>(spreader.BotLegParameters[contra.BotLegGuid]);
    }

    [Fact]
    public void A_failed_bot_creation_is_sent_with_its_error_message()
    {
        // Throwing and catching gives the exception a real stack trace, as one raised during bot
        // creation would have.
        Exception thrown;
        try { throw new InvalidOperationException("The contra leg is missing."); }
        catch (Exception ex) { thrown = ex; }

        // Feedback built from an exception is expected to read back as unsuccessful, with the same
        // message.
        var read = SWSerializer.Deserialize<BotCreationFeedback>(SWSerializer.Serialize(new BotCreationFeedback(thrown)))!;

        Assert.False(read.Success);
        Assert.Equal("The contra leg is missing.", read.Exception.Message);
    }
}
