namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// A change from one status (or value) to the next.
/// </summary>
public class StatusChangedDTO<T>
{
    public StatusChangedDTO(T oldStatus, T newStatus)
    {
        OldStatus = oldStatus;
        NewStatus = newStatus;
    }

    public T OldStatus { get; }
    public T NewStatus { get; }
}
