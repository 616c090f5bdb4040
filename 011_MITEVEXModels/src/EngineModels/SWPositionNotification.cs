using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.EngineModels;

public class SWPositionNotification : SWNotification<SWPositionDTO>
{
    public string ApiKeyUniqueId { get; set; }
}
