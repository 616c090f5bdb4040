namespace TEMImage.Features.MeanResistivityMaps.Domain.Entities;

/// <summary>Identifies a "Generate Mean Resistivity Maps" run whose per-grid progress is persisted in <c>MeanResistivityMapsGenerateProgress</c>, and — once finished — names the resulting <c>MeanResistivityGridSet</c>.</summary>
public sealed record MeanResistivityMapsProgressDialogInfo(long InversionRunId, long? GridSetId = null);
