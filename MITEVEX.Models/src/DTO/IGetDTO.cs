namespace MITEVEX.Models.DTO;

/// <summary>
/// Entities that hand out a detached copy of their state.
/// </summary>
public interface IGetDTO<out T>
{
    T GetDTO();
}
