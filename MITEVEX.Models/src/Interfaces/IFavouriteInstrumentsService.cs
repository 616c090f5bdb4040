/*
 * Tracks favourite instruments, which can be addressed either by SWInstrumentDTO or by an int
 * instrument hash code, with single and bulk add and remove, plus a whole-set replacement through
 * UpdateTo. GetFavourites and IsFavourite are synchronous, while every change and the subscription
 * return a Task. Subscribers receive FavouriteItemNotification callbacks.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Interfaces
{
    public interface IFavouriteInstrumentsService
    {
        Task AddFavourite(SWInstrumentDTO instrument);

        Task AddFavourites(IEnumerable<SWInstrumentDTO> instruments);

        List<FavouriteItemDTO> GetFavourites();

        /// <summary>
        /// Both IsFavourite overloads answer the same question, keyed by hash code or by
        /// instrument.
        /// </summary>
        bool IsFavourite(int instrumentHashCode);

        bool IsFavourite(SWInstrumentDTO instrument);

        Task RemoveFavourite(int instrumentHashCode);

        Task RemoveFavourite(SWInstrumentDTO instrument);

        Task RemoveFavourites(IEnumerable<int> instrumentHashCodes);

        Task RemoveFavourites(IEnumerable<SWInstrumentDTO> instruments);

        Task UpdateTo(IEnumerable<SWInstrumentDTO> instruments);

        Task SubscribeToFavouriteInstrumentsService(SWSubscribeType subscribeType, Func<FavouriteItemNotification, Task> callback);
    }
}
