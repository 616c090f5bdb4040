using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.EngineModels;

public class SWBalanceNotification : SWNotification<SWBalanceDTO>
{
    public string ApiKeyUniqueId { get; set; }
}
