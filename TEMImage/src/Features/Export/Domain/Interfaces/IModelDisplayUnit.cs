using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.Interfaces;

/// <summary>
/// Port for exposing the coordinate unit the exported model is rendered in.
///
/// Used by exporters (e.g. the PDF report exporter) so their X axis matches the project.
/// </summary>
public interface IModelDisplayUnit
{
    /// <summary>
    /// The unit the model X axis is drawn in.
    /// </summary>
    ModelUnit DisplayUnit { get; }
}
