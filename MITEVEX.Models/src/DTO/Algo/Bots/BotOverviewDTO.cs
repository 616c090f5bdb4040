namespace MITEVEX.Models.DTO.Algo.Bots;

public class BotOverviewDTO
{
    public BotInfoDTO BotInfo { get; set; }
    public BotParametersDTO BotParameters { get; set; }
}

/// <summary>
/// Changes to the bots shown and to the archived ones. Removed archived bots are given by guid.
/// </summary>
public class BotsChangedDTO
{
    public List<BotOverviewDTO>? DisplayAdded { get; set; }
    public List<BotOverviewDTO>? DisplayChanged { get; set; }
    public List<BotOverviewDTO>? DisplayRemoved { get; set; }
    public List<BotOverviewDTO>? ArchiveAdded { get; set; }
    public List<BotOverviewDTO>? ArchivedChanged { get; set; }
    public List<Guid>? ArchivedRemovedAndDeleted { get; set; }
}
