using MITEVEX.Models.DTO.Private;

namespace MITEVEX.ViewModels.Models
{
    /// <summary>
    /// UI-friendly wrapper for an order with bot leg context.
    /// </summary>
    public class UIBotOrder
    {
        public string LegName { get; private set; } = string.Empty;

        public UIBotOrder()
        {
            // A default DTO, so RowKey and the time properties can read Order without a null
            // check.
            Order = new SWOrderDTO();
        }

        public UIBotOrder(Guid legGuid, string legName, SWOrderDTO order)
        {
            LegGuid = legGuid;
            LegName = legName;
            Order = order;
        }

        /// <summary>
        /// Unique key for UI row - combina leg+order id per assicurare unicità.
        /// </summary>
        public string RowKey => $"{LegGuid}|{Order.UniqueId}";

        /// <summary>
        /// GUID of the bot leg this order belongs to.
        /// </summary>
        public Guid LegGuid { get; private set; }

        /// <summary>
        /// The order DTO (reused from core).
        /// </summary>
        public SWOrderDTO Order { get; private set; }

        /// <summary>
        /// DateTimeUTC from the order (ExchangeOrPOCOCreationTimeUTC).
        /// </summary>
        public DateTime DateTimeUTC => Order.ExchangeOrPOCOCreationTimeUTC;

        /// <summary>
        /// DateTime from the order (ExchangeOrPOCOCreationTimeUTC converted to local).
        /// </summary>
        public DateTime DateTime => Order.ExchangeOrPOCOCreationTimeUTC.ToLocalTime();

        /// <summary>
        /// Aggiorna il wrapper con un nuovo order (per update).
        /// </summary>
        public void Update(SWOrderDTO order)
        {
            // Only the DTO is replaced. RowKey and both times are recomputed from the new order.
            Order = order;
        }
    }
}
