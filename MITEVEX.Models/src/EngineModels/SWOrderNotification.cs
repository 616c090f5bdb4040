/*
 * Account notification whose added, updated and deleted items are orders.
 */
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.EngineModels;

public class SWOrderNotification : SWAccountNotification<SWOrderDTO>
{
}
