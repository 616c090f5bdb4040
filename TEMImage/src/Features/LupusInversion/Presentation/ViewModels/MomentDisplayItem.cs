/*
 * Pairs a MomentSelection value with a display name. ToString returns the name, so anything
 * rendering the item through ToString shows the name instead of the value.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;

namespace TEMImage.Features.LupusInversion.Presentation.ViewModels;

public class MomentDisplayItem
{
    public MomentSelection Value { get; }
    public string DisplayName { get; }

    public MomentDisplayItem(MomentSelection value, string displayName)
    {
        Value = value;
        DisplayName = displayName;
    }

    public override string ToString() => DisplayName;
}
