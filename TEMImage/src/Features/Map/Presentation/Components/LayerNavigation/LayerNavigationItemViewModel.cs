/*
 * Defines the immutable record describing one entry in the layer navigation list.
 */
namespace TEMImage.Features.Map.Presentation.Components.LayerNavigation;

public sealed record LayerNavigationItemViewModel(int LayerIndex, double CenterDepthMeters, string Label);
