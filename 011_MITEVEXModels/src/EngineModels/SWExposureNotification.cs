using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.EngineModels;

public class SWExposureNotification : SWNotification<SWExposureDTO>
{
    public string ApiKeyUniqueId { get; set; }
}
