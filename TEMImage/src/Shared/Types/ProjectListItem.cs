namespace TEMImage.Shared.Types;

/// <summary>
/// Represents a project in the project list (id, name)
/// </summary>
/// <param name="Id">The project identifier.</param>
/// <param name="Name">The project name.</param>
public sealed record ProjectListItem(int Id, string Name);
