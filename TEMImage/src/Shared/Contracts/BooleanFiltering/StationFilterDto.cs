/*
 * Pairs a station's filtering reasons with the indices of its used points; the constructor stores
 * both lists as given.
 */
using System;
using System.Collections.Generic;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.BooleanFiltering
{
  public class StationFilterDto
  {
    public StationFilterDto(List<FilteringReason> filterReason, List<int> usedPoints) { FilterReason = filterReason; UsedPoints = usedPoints; }

    public List<FilteringReason> FilterReason { get; init; }
    public List<Int32> UsedPoints { get; init; }
  }

}
