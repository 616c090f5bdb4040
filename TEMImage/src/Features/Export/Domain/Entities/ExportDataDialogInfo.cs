/*
 * Carries the chosen export data type and an optional project id, which stays null until set.
 */
namespace TEMImage.Features.Export.Domain.Entities
{
    public class ExportDataDialogInfo
    {
        public ExportDataType DataType { get; set; }
        public long? ProjectId { get; set; }
    }
}
