using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.EngineModels;

public class SWOrderNotification : SWNotification<SWOrderDTO>
{
    public string ApiKeyUniqueId { get; set; }
}
