/*
 * Wraps a per-exchange map of the latest BobInfoDTO; the dictionary is stored by reference, so
 * later caller changes show through the getter.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.WebService.Models;
using Newtonsoft.Json; 

namespace MITEVEX.Models.DTO.System
{
    public class StabilitySnapshots
    {
        public Dictionary<ExchangeName, BobInfoDTO> LatestInfoPerExchange { get; }

        public StabilitySnapshots(Dictionary<ExchangeName, BobInfoDTO> latestInfoPerExchange)
        {
            LatestInfoPerExchange = latestInfoPerExchange;
        }
    }
}
