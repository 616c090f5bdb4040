/*
 * Bundles the per-endpoint health list with one connectivity decision snapshot so both travel as a
 * single immutable update.
 */
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.System
{
    public sealed record InternetConnectivityUpdate(
        List<EndPointHealth> EndPointHealth,
        ConnectivityDecisionSnapshot Decision
    );
}
