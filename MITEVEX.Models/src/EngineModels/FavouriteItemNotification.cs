/*
 * A notification carrying a FavouriteItemDTO, adding nothing to SWNotification.
 */
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.EngineModels;
public class FavouriteItemNotification : SWNotification<FavouriteItemDTO>
{
}
