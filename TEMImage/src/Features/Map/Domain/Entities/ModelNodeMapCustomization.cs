using TEMImage.Shared.Events.Events.Projects;

namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>
/// Map-layer state for a model node (inversion run), keyed by <paramref name="InversionRunId"/>.
/// Unlike <see cref="PostProcessedCoordinate"/> (one coordinate), this covers
/// every coordinate belonging to the run.
/// </summary>
public sealed record ModelNodeMapCustomization(long InversionRunId, bool IsChecked, int PrimaryColorArgb, ModelNodeCustomizationChangedEvent.SymbolType Symbol, double Size);
