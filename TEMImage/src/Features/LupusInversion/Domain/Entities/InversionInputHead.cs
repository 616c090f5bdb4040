namespace TEMImage.Features.LupusInversion.Domain.Entities;


/// <summary>
/// Represents the head of inversion input data used when an Inversion is rerun or when an existing inversion is loaded into the editor.
/// </summary>
public sealed record InversionInputHead(
    string InversionRunName,
    string ProjectName,
    LupusSettings LupusSettings,
    ModelPosition FirstModel);
