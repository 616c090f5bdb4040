/*
 * Record carrying one ReloadAllStatus, set only through its constructor.
 */
namespace MITEVEX.Models.DTO.Public;
public record ReloadAllDTO
{
    #region Public properties
    public ReloadAllStatus Status { get; private set; }
    #endregion

    #region Public constructors
    public ReloadAllDTO(ReloadAllStatus status)
    {
        Status = status;
    }
    #endregion
}
