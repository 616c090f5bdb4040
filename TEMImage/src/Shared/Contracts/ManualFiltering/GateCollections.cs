/*
 * Names a set of gate indices for one database id and source.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.ManualFiltering;

public sealed record GateCollections(
    long DatabaseId,
    SourceType Source,
    IReadOnlyList<int> GateIndex);
