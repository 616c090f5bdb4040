/*
 * Opens the Lupus dialog for a project, through either an awaitable or a non-awaitable entry
 * point.
 */
namespace TEMImage.Shared.Contracts.LupusInversion;

public interface ILupusDialogContract
{
    Task ShowAsync(long projectId);
    void Show(long projectId);
}
