using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.EngineModels;

public class SWFillNotification : SWNotification<SWFillDTO>
{
    public string ApiKeyUniqueId { get; set; }
}
