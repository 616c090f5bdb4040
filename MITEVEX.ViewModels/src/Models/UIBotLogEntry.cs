/*
 * Holds one bot log line for display, copying its time stamps, entry type and text from a
 * `BotLogEntryDTO`. Each instance gets a new `Guid` `Id` when created, so two entries built from
 * one DTO still differ.
 */
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.EngineModels.Algos.Bots;

namespace MITEVEX.ViewModels.Models
{
    public class UIBotLogEntry
    {
        public Guid Id { get; } = Guid.NewGuid();

        public string Entry { get; private set; } = string.Empty;

        public UIBotLogEntry()
        {
        }

        public UIBotLogEntry(BotLogEntryDTO dto)
        {
            DateTimeUTC = dto.DateTimeUTC;
            DateTime = dto.DateTime;
            BotLogEntryType = dto.BotLogEntryType;
            Entry = dto.Entry;
        }

        public DateTime DateTimeUTC { get; private set; }

        public DateTime DateTime { get; private set; }

        public BotLogEntryType BotLogEntryType { get; private set; }
    }
}
