/*
 * Account notification whose added, updated and deleted items are balances.
 */
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.EngineModels;

public class SWBalanceNotification : SWAccountNotification<SWBalanceDTO>
{
}
