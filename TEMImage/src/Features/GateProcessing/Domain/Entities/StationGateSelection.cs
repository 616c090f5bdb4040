namespace TEMImage.Features.GateProcessing.Domain.Entities;

using TEMImage.Shared.Types;

/// <summary>
/// A caller-supplied override of a station's gate selection for one moment.
/// </summary>
/// <param name="StationId">The station's primary key.</param>
/// <param name="Moment">The moment the override is scoped to.</param>
/// <param name="GateIndices">The exact gate indices to use.</param>
public sealed record StationGateSelection(long StationId, MomentType Moment, IReadOnlyList<int> GateIndices);
