/*
 * Adds the database data id and a station flag to a filter point.
 */
namespace TEMImage.Shared.Contracts.BooleanFiltering
{
  public record DatabaseFilterPointDto : FilterPointDto
  {
    public required long DataId { get; set; }

    public required bool IsStation { get; set; }
  }
}
