/*
 * Shows the status window for one inversion, identified by its id.
 */
namespace TEMImage.Shared.Contracts.LupusInversion;

public interface IInversionStatusWindowContract
{
    Task ShowInversionStatus(long inversionId);
}
