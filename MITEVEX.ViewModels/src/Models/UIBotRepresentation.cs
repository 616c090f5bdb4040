/*
 * Holds a display snapshot of one bot, built from its overview DTO and kept current from the bot's
 * info and feedback notifications. Info updates replace the name, state, display state and start
 * time, and feedback updates replace the online status. Each update then passes this object to the
 * source's Update. Leg count, exchanges and symbols come only from the parameters given to the
 * constructor. Dispose unsubscribes the same handlers once and should run to stop further updates.
 */
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.ViewModels.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.Models;

public class UIBotRepresentation : IDisposable
{
    public bool IsDisposed { get; private set; }

    private readonly UIBotRepresentationSource _source;
    private readonly IBot _bot;

    public string Exchanges { get; private set; } = string.Empty;

    public string Symbols { get; private set; } = string.Empty;

    /// <summary>
    /// The parameterless constructor leaves the source, the bot and the DTO-backed properties
    /// unset.
    /// </summary>
    public UIBotRepresentation() { }

    public UIBotRepresentation(BotOverviewDTO overview, IBot bot, UIBotRepresentationSource source)
    {
        _source = source;
        _bot = bot;

        BotGuid = overview.BotInfo.BotGuid;
        
        SetInfoProperties(overview.BotInfo);
        SetParameterProperties(overview.BotParameters);

        // With a null bot the object stays a fixed snapshot with no subscriptions.
        if (bot != null)
        {
            bot.SubscribeToBotInfoNotifications(SWSubscribeType.Subscribe, OnBotInfo);
            bot.SubscribeToBotFeedbackNotifications(SWSubscribeType.Subscribe, OnBotFeedback);
        }
    }

    public Guid BotGuid { get; private set; }
    public BotName BotName { get; private set; }
    public BotState State { get; private set; }
    public OnlineStatus OnlineStatus { get; private set; }
    public int Legs { get; private set; }
    public DateTime? StartedUTC { get; private set; }
    public BotDisplayState DisplayState { get; private set; }

    public bool IsArchived => DisplayState == BotDisplayState.Archived;

    public BotInfoDTO BotInfo { get; private set; }

    public void SetInfoProperties(BotInfoDTO info)
    {
        BotInfo = info;

        BotName = info.BotName;
        State = info.State;
        DisplayState = info.DisplayState;
        StartedUTC = info.StartedUTC;
    }

    private void SetParameterProperties(BotParametersDTO parameters)
    {
        // Missing parameters or legs give zero legs and empty strings. Exchange names and
        // non-empty symbols are de-duplicated and joined with commas, so two legs on the same
        // exchange show that exchange once.
        var legs = parameters?.BotLegParameters?.Values.ToList() ?? new List<BotLegParameterDTO>();
        Legs = legs.Count;
        Exchanges = string.Join(", ", legs.Select(x => x.ExchangeName.ToString()).Distinct());
        Symbols = string.Join(", ", legs.Select(x => x.SymbolSW).Where(x => !string.IsNullOrEmpty(x)).Distinct());
    }

    private Task OnBotInfo(BotInfoDTO info)
    {
        SetInfoProperties(info);
        _source?.Update(this);

        return Task.CompletedTask;
    }

    private Task OnBotFeedback(BotFeedbackDTO feedback)
    {
        OnlineStatus = feedback.OnlineStatus;

        _source?.Update(this);
        
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }
        // The flag is set before unsubscribing, so any repeat call returns early.
        IsDisposed = true;

        if (_bot != null)
        {
            _bot.SubscribeToBotInfoNotifications(SWSubscribeType.Unsubscribe, OnBotInfo);
            _bot.SubscribeToBotFeedbackNotifications(SWSubscribeType.Unsubscribe, OnBotFeedback);
        }
    }
}
