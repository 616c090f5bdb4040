/*
 * Project entry with an id, a name and a checked flag; object initializers must set Id and Name.
 */
namespace TEMImage.Shared.Contracts.Projects;

public sealed class ProjectDto
{
    public required int Id { get; init; }

    public required string Name { get; init; } = string.Empty;

    public bool IsChecked { get; init; }
}
