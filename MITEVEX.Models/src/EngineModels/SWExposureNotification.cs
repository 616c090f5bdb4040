/*
 * Account notification whose added, updated and deleted items are exposures.
 */
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.EngineModels;

public class SWExposureNotification : SWAccountNotification<SWExposureDTO>
{
}
