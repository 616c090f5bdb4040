/*
 * Lists a bot's trade feedback in a grid sorted by date, newest first, with its header and toolbox
 * hidden. Rows come from a cache keyed by feedback Id, which is filled from GetTradeFeedbacks and
 * then updated one item per subscription callback. Every DTO passes through Create, which attaches
 * the leg name looked up from the bot's current parameters. Dispose releases the grid and cancels
 * the subscription with the same handler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.ViewModels.Models;
using MITEVEX.Core.ViewModels.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public class BotTradeFeedbackViewModel : ViewModelBase, IDisposable
{
    private readonly IBot _bot;
    /// <summary>
    /// Feedback that arrives again with an existing Id replaces that row.
    /// </summary>
    private readonly SourceCache<UIBotTradeFeedback, Guid> _sourceCache = new(feedback => feedback.Id);

    public BotTradeFeedbackViewModel(IBot bot)
    {
        _bot = bot;

        DataGrid = UIBotTradeFeedbackGridMetadata.CreateDataGrid()
                                                 .Configure(x =>
                                                 {
                                                     x.ShowHeader  = false;
                                                     x.ShowToolbox = false;
                                                 })
                                                 .WithSort((UIBotTradeFeedbackGridMetadata.Columns.DateTime, global::System.ComponentModel.ListSortDirection.Descending))
                                                 .Connect(_sourceCache);

        // Hydration
        _sourceCache.AddOrUpdate(_bot.GetTradeFeedbacks().Select(Create));

        // Subscription
        _bot.SubscribeToBotTradeFeedback(MITEVEX.Models.EngineModels.SWSubscribeType.AddUpdateRemove, OnBotTradeFeedback);
        DataGrid.ResumeUpdates();
    }

    public VirtualGrid.Avalonia.ViewModels.DataGridViewModel<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel> DataGrid { get; }

    private UIBotTradeFeedback Create(BotTradeFeedbackDTO dto)
    {
        return new UIBotTradeFeedback(dto, GetLegName(dto.BotLegGuid));
    }

    /// <summary>
    /// Returns an empty string for an empty Guid, missing parameters, an unknown leg or a null leg
    /// name. The name is looked up once, when the row is created, so later changes to the bot's
    /// parameters do not alter existing rows.
    /// </summary>
    private string GetLegName(Guid botLegGuid)
    {
        if (botLegGuid == Guid.Empty)
            return string.Empty;

        var legParams = _bot.GetParams()?.BotLegParameters;
        if (legParams != null && legParams.TryGetValue(botLegGuid, out var param))
            return param.LegName ?? string.Empty;

        return string.Empty;
    }

    /// <summary>
    /// Each callback adds or replaces exactly one row.
    /// </summary>
    private Task OnBotTradeFeedback(BotTradeFeedbackDTO dto)
    {
        _sourceCache.AddOrUpdate(Create(dto));
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        DataGrid.Dispose();
        _bot.SubscribeToBotTradeFeedback(MITEVEX.Models.EngineModels.SWSubscribeType.Cancel, OnBotTradeFeedback);
    }
}
