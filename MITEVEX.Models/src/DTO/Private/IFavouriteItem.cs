namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// Marker of a favourite instrument.
/// </summary>
public interface IFavouriteItem
{
}
