/*
 * Pairs a ConstraintMode value with a display name. ToString returns the name, so anything
 * rendering the item through ToString shows the name.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;

namespace TEMImage.Features.LupusInversion.Presentation.ViewModels;

public class ConstraintDisplayItem
{
  public ConstraintMode Value { get; }
  public string DisplayName { get; }

  public ConstraintDisplayItem(ConstraintMode value, string displayName)
  {
    Value = value;
    DisplayName = displayName;
  }

  public override string ToString() => DisplayName;
}
