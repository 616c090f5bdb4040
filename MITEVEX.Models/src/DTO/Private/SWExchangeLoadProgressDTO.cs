using MITEVEX.Models.Interfaces;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// A step in loading or unloading an account: the key, its exchange once there is one, whether it
/// is still loading and whether loading failed for good.
/// </summary>
public class SWExchangeLoadProgressDTO
{
    public SWExchangeLoadProgressDTO(ApiKeyDTO changedApiKey, ISWExchange? changedExchange, bool isFatalError, bool isLoading)
    {
        ChangedApiKey = changedApiKey;
        ChangedExchange = changedExchange;
        IsFatalError = isFatalError;
        IsLoading = isLoading;
    }

    public ApiKeyDTO ChangedApiKey { get; }
    public ISWExchange? ChangedExchange { get; }
    public bool IsFatalError { get; }
    public bool IsLoading { get; }
}
