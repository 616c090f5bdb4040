namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// A configured API key and whether its exchange is loaded and ready.
/// </summary>
public record SWExchangeDTO : ApiKeyDTO
{
    public SWExchangeDTO()
    {
    }

    private SWExchangeDTO(ApiKeyDTO key, bool initialised) : base(key)
    {
        Initialised = initialised;
    }

    public bool Initialised { get; set; }

    public static SWExchangeDTO Create(ApiKeyDTO key, bool initialised) => new(key, initialised);
}
