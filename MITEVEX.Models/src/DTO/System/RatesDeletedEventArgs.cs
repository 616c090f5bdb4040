/*
 * Event arguments carrying the string IDs of deleted rates; the list passed in is stored by
 * reference in a public field.
 */
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.System
{
    public class RatesDeletedEventArgs : EventArgs
    {
        public List<String> IDsDeleted;

        public RatesDeletedEventArgs(List<String> ids)
        {
            IDsDeleted = ids;
        }
    }
}
