/*
 * Carries account instruments in a notification and names the key they belong to.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.DTO.Private;

public class AccountInstrumentsNotification : SWNotification<AccountInstrumentDTO>
{
    public string ApiKeyUniqueId { get; set; }
}
