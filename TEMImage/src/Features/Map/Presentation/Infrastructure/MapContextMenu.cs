/*
 * Registers two context menu layouts with the shared ContextMenuContainer: one for the map view
 * and one for its color bar, each under a string key. The registration runs in the static
 * constructor, so it happens once, when the class is first initialized. Callers invoke the empty
 * EnsureRegistered method to force that before a menu is looked up by key. Both layouts begin with
 * the shared docking section and then list entries bound to host members by name.
 */
using TEMImage.Lang;
using TEMImage.Shared.UI.ContextMenu;
using TEMImage.Shared.UI.Docking;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.Localization;
using TEMImage.Shared.UI.Components;
using TEMImage.Shared.UI.Settings;
using TEMImage.Features.Map.Presentation.ViewModels;

namespace TEMImage.Features.Map.Presentation.Infrastructure;

/// <summary>
/// Reading Key or ColorBarKey alone does not run the static constructor, because const values are
/// copied into the calling code at compile time. Only calling EnsureRegistered, the one non-const
/// member, guarantees the menus exist.
/// </summary>
public static class MapContextMenu
{
	/// <summary>
	/// Lookup key for the map view menu; it must match the key that view uses to request its menu.
	/// </summary>
	public const string Key             = "Map";
	/// <summary>
	/// Lookup key for the color bar menu, registered separately so the color bar can show palette
	/// options instead of map tools.
	/// </summary>
	public const string ColorBarKey     = "ColorBar";

	/// <summary>
	/// If either Register call throws here, the type fails to initialize, and every later call to
	/// EnsureRegistered throws TypeInitializationException instead of retrying.
	/// </summary>
	static MapContextMenu()
	{
		// Entries named with nameof stay in step with MapShellViewModel renames, but the quoted
		// command names are plain strings that the compiler never checks. The depth-slice header
		// is passed as a delegate, so its unit-dependent text is computed when the builder calls
		// it rather than fixed while the chain is built.
		ContextMenuContainer.Register(
			Key,
			b => b
				 .Section(s => DockMenuSection.Compose(s))
				 .Separator()
				 .Item(Resources.ContextMenu_ZoomIn, "ZoomInCommand",
				       hotkey: "Ctrl++",
				       icon: "zoom_in_regular")
				 .Item(Resources.ContextMenu_ZoomOut, "ZoomOutCommand",
				       hotkey: "Ctrl+-",
				       icon: "zoom_out_regular")
				 .Dynamic(Resources.ContextMenu_ZoomToProject, nameof(MapShellViewModel.ZoomToProjects),
				          icon: "zoom_to_project")
				 .ItemWithAutoCommandHost(Resources.Map_Pan, new[] { "PanToolCommand" },
				                          icon: "arrow_move_regular")
				 .ItemWithAutoCommandHost(Resources.Map_Ruler, new[] { "RulerEnabled" },
				                          icon: "ruler_regular")
				 .ItemWithAutoCommandHost(Resources.ContextMenu_CreateProfileLine, new[] { "ToggleProfileCreationFlowCommand" },
				                          icon: "circle_add_ext")
				 .ItemWithAutoCommandHost(
				      () => ModelUnitLabels.CreateMapsMenuHeader(
				           Shared.UI.Settings.ModelUnitSettingsExtensions
				             .CurrentModelUnitFromServiceLocator()),
				      new[] { "CreateResistivityDepthSliceCommand" },
				      icon: "depth_slice")
				 .IconCheckWithAutoHost(Resources.ContextMenu_AutoCenterMap, nameof(MapShellViewModel.IsAutoCenterEnabled),
				                        icon: "check_small_ext", iconSize: 12)
				 .Separator()
				 .ItemWithAutoCommandHost(MenuText.WithEllipsis(Resources.ContextMenu_GpsCursorAppearance),
				                         new[] { "OpenLiveGpsCursorAppearanceCommand" },
				                         icon: "settings_regular")
				 .ItemWithAutoCommandHost(MenuText.WithEllipsis(Resources.ProjectExplorer_ProviderSettings),
				                         new[] { "OpenBasemapManagerCommand" },
				                         icon: "settings_regular")
				 .Separator()
				 .ItemWithAutoCommandHost(Resources.ContextMenu_SaveMap, new[] { "SaveMapCommand" },
				                          hotkey: "Ctrl+S",
				                          icon: "frame_select_regular")
				 .ItemWithAutoCommandHost(Resources.ContextMenu_CopyCoordinates, new[] { "CopyCoordinatesCommand" },
				                          icon: "location_regular")
				 .Build());

		// Each palette entry binds its checked state to a boolean on IColorScaleMenuHost and shows
		// eight swatch colors taken from PaletteFactory. The flip entry is a plain checkbox toggle
		// bound to IsColorMapFlipped.
		ContextMenuContainer.Register(
			ColorBarKey,
			b => b
				 .Section(s => DockMenuSection.Compose(s))
				 .Separator()
				 .Section(s => s
					 .ItemWithAutoCommandHost(Resources.ContextMenu_SetMinMax, new[] { "SetMinMaxCommand" },
						 icon: "add_subtract_circle_regular_ext"))
				 .Submenu(Resources.ContextMenu_ColorMap, s => s
				     .PaletteCheckWithAutoCommandHost(Resources.ColorPalette_Jet, nameof(IColorScaleMenuHost.IsJetPaletteSelected),
				          new[] { "SetJetPaletteCommand" },
				          PaletteFactory.GetSwatchHexColors(Shared.Types.ColorMapKind.Jet, 8))
				     .PaletteCheckWithAutoCommandHost(Resources.ColorPalette_Turbo, nameof(IColorScaleMenuHost.IsTurboPaletteSelected),
				          new[] { "SetTurboPaletteCommand" },
				          PaletteFactory.GetSwatchHexColors(Shared.Types.ColorMapKind.Turbo, 8))
				     .PaletteCheckWithAutoCommandHost(Resources.ColorPalette_GistNcar, nameof(IColorScaleMenuHost.IsGistNcarPaletteSelected),
				          new[] { "SetGistNcarPaletteCommand" },
				          PaletteFactory.GetSwatchHexColors(Shared.Types.ColorMapKind.GistNcar, 8))
				     .PaletteCheckWithAutoCommandHost(Resources.ColorPalette_Rainbow, nameof(IColorScaleMenuHost.IsRainbowPaletteSelected),
				          new[] { "SetRainbowPaletteCommand" },
				          PaletteFactory.GetSwatchHexColors(Shared.Types.ColorMapKind.Rainbow, 8))
				     .PaletteCheckWithAutoCommandHost(Resources.ColorPalette_CertR1, nameof(IColorScaleMenuHost.IsCertR1PaletteSelected),
				          new[] { "SetCertR1PaletteCommand" },
				          PaletteFactory.GetSwatchHexColors(Shared.Types.ColorMapKind.CertR1, 8))
				     .PaletteCheckWithAutoCommandHost(Resources.ColorPalette_Viridis, nameof(IColorScaleMenuHost.IsViridisPaletteSelected),
				          new[] { "SetViridisPaletteCommand" },
				          PaletteFactory.GetSwatchHexColors(Shared.Types.ColorMapKind.Viridis, 8)),
				     null, "color_palette_ext", null)
				 .Section(s => s
						.CheckWithAutoCommandHost(Resources.ContextMenu_FlipColorMap, nameof(IColorScaleMenuHost.IsColorMapFlipped),
						     new[] { "FlipColorMapCommand" }, null, "flip_horizontal_ext", null,
						     Avalonia.Controls.MenuItemToggleType.CheckBox, false))
				 .Build());
	}

	/// <summary>Ensures the static container registry has been initialized.</summary>
	public static void EnsureRegistered()
	{
	}
}
