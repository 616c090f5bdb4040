using MITEVEX.Models.DTO.Private;

namespace MITEVEX.ViewModels.Models
{
    /// <summary>
    /// UI-friendly wrapper for a fill with bot leg context.
    /// </summary>
    public class UIBotFill
    {
        /// <summary>
        /// Stays empty when built with the parameterless constructor, and so does LegGuid.
        /// </summary>
        public string LegName { get; private set; } = string.Empty;

        public UIBotFill()
        {
            // A default DTO, so RowKey can read Fill without a null check.
            Fill = new SWFillDTO();
        }

        public UIBotFill(Guid legGuid, string legName, SWFillDTO fill)
        {
            LegGuid = legGuid;
            LegName = legName;
            Fill = fill;
        }

        /// <summary>
        /// Unique key for UI row - the fill id.
        /// </summary>
        public string RowKey => Fill.Id ?? string.Empty;

        /// <summary>
        /// GUID of the bot leg this fill belongs to.
        /// </summary>
        public Guid LegGuid { get; private set; }

        /// <summary>
        /// The fill DTO (reused from core).
        /// </summary>
        public SWFillDTO Fill { get; private set; }

        /// <summary>
        /// Aggiorna il wrapper con un nuovo fill (per update).
        /// </summary>
        public void Update(SWFillDTO fill)
        {
            // Only the DTO is replaced. LegGuid and LegName stay, and RowKey follows the new
            // fill's Id.
            Fill = fill;
        }
    }
}
