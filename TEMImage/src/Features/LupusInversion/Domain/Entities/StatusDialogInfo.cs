/*
 * Carries only an inversion identifier, which must be set at construction.
 */
namespace TEMImage.Features.LupusInversion.Domain.Entities
{
    public class StatusDialogInfo()
    {
        public required long InversionId;
    }
}
