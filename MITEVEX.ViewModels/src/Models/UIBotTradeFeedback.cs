/*
 * Holds one bot trade feedback entry for display, with a new id for each instance and the DTO's
 * UTC time converted to local time.
 */
using MITEVEX.Models.DTO.Algo.Bots;
using System;

namespace MITEVEX.ViewModels.Models;

public class UIBotTradeFeedback
{
    public Guid Id { get; } = Guid.NewGuid();
    public string LegName { get; private set; } = string.Empty;
    public string TradeFeedback { get; private set; } = string.Empty;

    public UIBotTradeFeedback() { }

    public UIBotTradeFeedback(BotTradeFeedbackDTO dto, string legName)
    {
        DateTimeUTC = dto.DateTimeUTC;
        // ToLocalTime uses the machine's time zone at the moment of construction.
        DateTime = dto.DateTimeUTC.ToLocalTime();
        LegName = legName;
        TradeFeedback = dto.TradeFeedback;
    }

    public DateTime DateTimeUTC { get; private set; }
    public DateTime DateTime { get; private set; }
}
