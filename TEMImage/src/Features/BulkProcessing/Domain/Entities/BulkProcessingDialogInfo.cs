using TEMImage.Shared.Types;

namespace TEMImage.Features.BulkProcessing.Domain.Entities;

/// <summary>
/// Everything the bulk-processing window needs to render itself.
/// </summary>
public sealed class BulkProcessingDialogInfo
{
}

/// <summary>
/// A project offered in the bulk-processing project selector.
/// </summary>
/// <param name="Id">The project id.</param>
/// <param name="Name">The project name.</param>
public sealed record ProjectChoice(
    int Id,
    string Name)
{
    /// <summary>
    /// The project name is what the combo box shows.
    /// </summary>
    public override string ToString() => Name;
}
