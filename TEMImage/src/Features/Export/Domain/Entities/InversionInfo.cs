/*
 * Inversion summary for export; Id, Name and CreatedAt are required fields that every object
 * initializer must set.
 */
using System;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.Entities;

public record InversionInfo
{
    public required long Id;
    public required string Name;
    public int ModelCount { get; set; }
    public required DateTime CreatedAt;
    public InstrumentType InstrumentType { get; set; }
}
