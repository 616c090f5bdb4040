using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Bots;

/// <summary>
/// A bot's orders per leg: all of them in a snapshot, only the changed ones in a delta.
/// </summary>
public class BotOrdersDTO
{
    public Guid BotGuid { get; set; }
    public List<BotLegOrdersDTO> BotLegOrders { get; set; } = new();
}

public class BotLegOrdersDTO
{
    public Guid LegGuid { get; set; }
    public string LegName { get; set; } = "";
    public List<SWOrderDTO> Orders { get; set; } = new();
}

/// <summary>
/// A bot's fills per leg: all of them in a snapshot, only the new ones in a delta.
/// </summary>
public class BotFillsDTO
{
    public Guid BotGuid { get; set; }
    public List<BotLegFillsDTO> BotLegFills { get; set; } = new();
}

public class BotLegFillsDTO
{
    public Guid LegGuid { get; set; }
    public string LegName { get; set; } = "";
    public List<SWFillDTO> Fills { get; set; } = new();
}
