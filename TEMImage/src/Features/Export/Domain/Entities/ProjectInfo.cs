/*
 * Project identity for export; positional values stay settable after construction.
 */
namespace TEMImage.Features.Export.Domain.Entities;

public record ProjectInfo(long Id, string Name)
{
    public long Id { get; set; } = Id;
    public string Name { get; set; } = Name;
}
