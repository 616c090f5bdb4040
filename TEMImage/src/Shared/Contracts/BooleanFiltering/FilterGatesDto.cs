/*
 * Immutable set of gate indices for one data id, marked with station and high-moment flags; all
 * four members must be set at creation.
 */
using System.Collections.Generic;

namespace TEMImage.Shared.Contracts.BooleanFiltering
{
  public record FilterGatesDto
  {
    public required long DataId { get; init { field = value; } }

    public required bool IsStation { get; init { field = value; } }

    public required bool IsHighMoment { get; init { field = value; } }

    public required IReadOnlyList<int> Gates { get; init { field = value; } }
  }

}
