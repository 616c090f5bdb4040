/*
 * Holds a single optional inversion id, which stays null until set.
 */
namespace TEMImage.Features.Export.Domain.Entities
{
    public class ExportModelDialogInfo
    {
        public long? InversionId { get; set; }
    }
}
