/*
 * Opens the properties dialog for one inversion, identified by its id.
 */
namespace TEMImage.Shared.Contracts.LupusInversion;

public interface IInversionPropertiesDialogContract
{
    Task ShowAsync(long inversionId);
}
