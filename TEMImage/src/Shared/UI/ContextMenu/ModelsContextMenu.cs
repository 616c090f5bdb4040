/*
 * Registers three context-menu layouts with ContextMenuContainer under string keys: the canvas
 * "Models" menu, the profile-header "ProfileModels" menu, and the "ColorBar" menu. The first two
 * both come from BuildModelsMenu with different flag sets, so they share entries and ordering. The
 * colour-bar menu is built inline. Every entry names its command and, for toggles, its
 * checked-state path only as strings, so nothing at compile time ties these names to a type.
 * Registration happens only when the static constructor runs, and EnsureRegistered exists to
 * trigger it.
 */
using Avalonia.Controls;
using TEMImage.Lang;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Docking;

namespace TEMImage.Shared.UI.ContextMenu;

public static class ModelsContextMenu
{
    /// <summary>
    /// These are const, so the compiler copies their values into callers, and reading Key,
    /// ColorBarKey or ProfileModelsKey does not run the static constructor. Call EnsureRegistered
    /// before looking any of these keys up in ContextMenuContainer.
    /// </summary>
    public const string Key = "Models";
    public const string ColorBarKey = "ColorBar";
    public const string ProfileModelsKey = "ProfileModels";

    /// <summary>
    /// Runs once, before the first access to a non-const static member such as EnsureRegistered.
    /// Each registration hands ContextMenuContainer a lambda that fills the builder it receives and
    /// returns the built menu.
    /// </summary>
    static ModelsContextMenu()
    {
        // Uses every default of BuildModelsMenu: dock section first, X-axis mode submenu, location
        // and inversion-properties entries, and batch export. There is no flip-X toggle.
        ContextMenuContainer.Register(Key, b => BuildModelsMenu(b, CustomBarWidthItemEntry));

        // Sets every flag against its default. The result has no dock section, adds the
        // flip-X-axis checkbox, and drops the X-axis mode submenu and the location/properties
        // group. It saves the single plot instead of the model section.
        ContextMenuContainer.Register(ProfileModelsKey, b => BuildModelsMenu(
            b,
            CustomBarWidthItemEntry,
            includeDockSection: false,
            includeFlipXAxis: true,
            includeXAxisMode: false,
            includeCopyGpsLocation: false,
            includeBatchExport: false));

        // Order is dock section, separator, Set Min/Max, colour-map submenu, then flip-colour-map
        // checkbox. The six palette entries repeat the ones in BuildModelsMenu, so adding or
        // renaming a palette means editing both lists.
        ContextMenuContainer.Register(ColorBarKey, b =>
            b.Section(s => DockMenuSection.Compose(s))
             .Separator()
             .Section(s => s
                 .ItemWithAutoCommandHost(
                     Resources.ContextMenu_SetMinMax,
                     commands: new[] { "SetMinMaxCommand" },
                     hasCheckableVersion: false,
                     icon: "add_subtract_circle_regular_ext"))
             .Submenu(Resources.ContextMenu_ColorMap, s => s
                 .PaletteCheckWithAutoCommandHost(
                     Resources.ColorPalette_Jet,
                     isCheckedPath: "IsJetPaletteSelected",
                     commands: new[] { "SetJetPaletteCommand" },
                     swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.Jet))
                 .PaletteCheckWithAutoCommandHost(
                     Resources.ColorPalette_Turbo,
                     isCheckedPath: "IsTurboPaletteSelected",
                     commands: new[] { "SetTurboPaletteCommand" },
                     swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.Turbo))
                 .PaletteCheckWithAutoCommandHost(
                     Resources.ColorPalette_GistNcar,
                     isCheckedPath: "IsGistNcarPaletteSelected",
                     commands: new[] { "SetGistNcarPaletteCommand" },
                     swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.GistNcar))
                 .PaletteCheckWithAutoCommandHost(
                     Resources.ColorPalette_Rainbow,
                     isCheckedPath: "IsRainbowPaletteSelected",
                     commands: new[] { "SetRainbowPaletteCommand" },
                     swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.Rainbow))
                 .PaletteCheckWithAutoCommandHost(
                     Resources.ColorPalette_CertR1,
                     isCheckedPath: "IsCertR1PaletteSelected",
                     commands: new[] { "SetCertR1PaletteCommand" },
                     swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.CertR1))
                 .PaletteCheckWithAutoCommandHost(
                     Resources.ColorPalette_Viridis,
                     isCheckedPath: "IsViridisPaletteSelected",
                     commands: new[] { "SetViridisPaletteCommand" },
                     swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.Viridis))
             , icon: "color_palette_ext")
             .Section(s => s
                 .CheckWithAutoCommandHost(
                     Resources.ContextMenu_FlipColorMap,
                     isCheckedPath: "IsColorMapFlipped",
                     commands: new[] { "FlipColorMapCommand" },
                     icon: "flip_horizontal_ext",
                     menuItemToggleType: MenuItemToggleType.CheckBox,
                     hasCheckableVersion: false))
             .Build());
    }

    /// <summary>
    /// One source of truth for the two model-bearing menu shapes — the canvas
    /// right-click <see cref="Key"/> ("Models") and the profile-header
    /// <see cref="ProfileModelsKey"/> menu. Pass <paramref name="includeDockSection"/>
    /// to lead with the dock-layout section; <paramref name="includeFlipXAxis"/>
    /// to inject the flip-X-axis toggle; <paramref name="includeXAxisMode"/> to inject the
    /// Distance/Time X-axis submenu; <paramref name="includeCopyGpsLocation"/> to append the
    /// location and inversion-properties entries; <paramref name="includeBatchExport"/> to
    /// offer the model-section batch export instead of the single-plot save.
    /// </summary>
    private static Avalonia.Controls.ContextMenu BuildModelsMenu(
        ContextMenuContainer.Builder b,
        System.Action<ContextMenuContainer.Builder> barWidthEntry,
        bool includeDockSection = true,
        bool includeFlipXAxis = false,
        bool includeXAxisMode = true,
        bool includeCopyGpsLocation = true,
        bool includeBatchExport = true)
    {
        // When included, the dock-layout section comes before everything else, including Reset
        // View.
        if (includeDockSection)
        {
            b.Section(s => DockMenuSection.Compose(s));
        }
        // Reset View is the first item the two model menus always share.
        b.ItemWithAutoCommandHost(
            Resources.ContextMenu_ResetView,
            commands: new[] { "ResetViewCommand" },
            hasCheckableVersion: false,
            icon: "reset_axis_ext");

        // With batch export the header reads "Save Model Section..." and saves all line plots;
        // otherwise the entry saves the single plot.
        if (includeBatchExport)
        {
            // Unlike the other headers, this one is looked up by resource name at runtime using
            // Resources.Culture. If the lookup returns null, the literal English text is used
            // instead, so the menu never gets a null header.
            b.ItemWithAutoCommandHost(
                Resources.ResourceManager.GetString("ContextMenu_SaveModelSection", Resources.Culture) ?? "Save Model Section...",
                commands: new[] { "SaveAllLinePlotsCommand" },
                hasCheckableVersion: false,
                icon: "save_regular");
        }
        else
        {
            // Profile-header shape: saves only the plot the menu belongs to.
            b.ItemWithAutoCommandHost(
                Resources.ContextMenu_SavePlot,
                commands: new[] { "SavePlotCommand" },
                hasCheckableVersion: false,
                icon: "save_regular");
        }

        // The bar-width slot is filled by the caller's delegate. Both registrations pass
        // CustomBarWidthItemEntry, so in practice this is always the Set Bar Width item, placed
        // right after the save entry.
        barWidthEntry(b);

        // Closes the reset/save/bar-width group. This separator is unconditional, so it appears in
        // both shapes even when the flip and X-axis items below are left out.
        b.Separator();

        // Only the profile-header menu sets this flag, so the flip-X-axis checkbox appears there
        // alone, directly after the separator.
        if (includeFlipXAxis)
        {
            b.CheckWithAutoCommandHost(
                Resources.ContextMenu_FlipXAxis,
                isCheckedPath: "IsXAxisFlipped",
                commands: new[] { "FlipXAxisCommand" },
                icon: "flip_horizontal_ext",
                menuItemToggleType: MenuItemToggleType.CheckBox,
                hasCheckableVersion: false);
        }

        // Distance and Time are two independent check items, each with its own checked path and
        // command. Any one-of-two behaviour comes from the values those paths report, not from the
        // menu.
        if (includeXAxisMode)
        {
            b.Submenu(Resources.ContextMenu_XAxisMode, s => s
                .CheckWithAutoCommandHost(
                    Resources.LineSelector_XAxisDistance,
                    isCheckedPath: "IsXAxisDistanceModeSelected",
                    commands: new[] { "SetXAxisDistanceModeCommand" })
                .CheckWithAutoCommandHost(
                    Resources.LineSelector_XAxisTime,
                    isCheckedPath: "IsXAxisTimeModeSelected",
                    commands: new[] { "SetXAxisTimeModeCommand" }),
                icon: "axis_ext");
        }

        // From here, a single fluent chain runs down to the DOI opacity submenu. It covers Y-axis
        // mode, Y limits, the sounding and 1D-model entries, colour map, model view, data-fit and
        // DOI toggles, and DOI opacity. This whole block is the same in both model menus. The two
        // VisibleWhen entries name a visibility path instead of being always shown.
        b.Submenu(Resources.ContextMenu_YAxisMode, s => s
            .CheckWithAutoCommandHost(
                Resources.ContextMenu_Elevation,
                isCheckedPath: "IsElevationModeSelected",
                commands: new[] { "SetElevationModeCommand" })
            .CheckWithAutoCommandHost(
                Resources.ContextMenu_Depth,
                isCheckedPath: "IsDepthModeSelected",
                commands: new[] { "SetDepthModeCommand" }),
            icon: "axis_ext")
        .ItemWithAutoCommandHost(
            Resources.ContextMenu_SetYAxisLimits,
            commands: new[] { "SetYAxisLimitsCommand" },
            hasCheckableVersion: false,
            icon: "axis_ext")

        .Separator()
        .ItemWithAutoCommandHostVisibleWhen(
            Resources.ContextMenu_SingleSoundingView,
            visibleWhen: "CanOpenSingleSoundingForStation",
            commands: new[] { "OpenSingleSoundingForStationCommand" },
            icon: "single_sounding")
        .ItemWithAutoCommandHost(
            Resources.ContextMenu_Open1DModelWindow,
            commands: new[] { "OpenModel1dWindowCommand" },
            hasCheckableVersion: false,
            icon: "1D_model")
        .ItemWithAutoCommandHostVisibleWhen(
            Resources.ContextMenu_ShowModelFitInSoundingPlot,
            visibleWhen: "CanShowModelFitInSoundingPlot",
            commands: new[] { "OpenSoundingPlotForModelFitCommand" },
            icon: "model_fit")

        .Separator()
        .Submenu(Resources.ContextMenu_ColorMap, s => s
            .PaletteCheckWithAutoCommandHost(
                Resources.ColorPalette_Jet,
                isCheckedPath: "IsJetPaletteSelected",
                commands: new[] { "SetJetPaletteCommand" },
                swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.Jet))
            .PaletteCheckWithAutoCommandHost(
                Resources.ColorPalette_Turbo,
                isCheckedPath: "IsTurboPaletteSelected",
                commands: new[] { "SetTurboPaletteCommand" },
                swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.Turbo))
            .PaletteCheckWithAutoCommandHost(
                Resources.ColorPalette_GistNcar,
                isCheckedPath: "IsGistNcarPaletteSelected",
                commands: new[] { "SetGistNcarPaletteCommand" },
                swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.GistNcar))
            .PaletteCheckWithAutoCommandHost(
                Resources.ColorPalette_Rainbow,
                isCheckedPath: "IsRainbowPaletteSelected",
                commands: new[] { "SetRainbowPaletteCommand" },
                swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.Rainbow))
            .PaletteCheckWithAutoCommandHost(
                Resources.ColorPalette_CertR1,
                isCheckedPath: "IsCertR1PaletteSelected",
                commands: new[] { "SetCertR1PaletteCommand" },
                swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.CertR1))
            .PaletteCheckWithAutoCommandHost(
                Resources.ColorPalette_Viridis,
                isCheckedPath: "IsViridisPaletteSelected",
                commands: new[] { "SetViridisPaletteCommand" },
                swatchHexColors: PaletteFactory.GetSwatchHexColors(ColorMapKind.Viridis)),
            icon: "color_palette_ext")
        .Submenu(Resources.ContextMenu_ModelView, s => s
            .CheckWithAutoCommandHost(
                Resources.ContextMenu_ModelView1D,
                isCheckedPath: "IsBar1DViewSelected",
                commands: new[] { "SetBar1DViewCommand" },
                icon: "eye_show_regular")
            .CheckWithAutoCommandHost(
                Resources.ContextMenu_ModelViewInterpolated,
                isCheckedPath: "IsInterpolatedOnlyViewSelected",
                commands: new[] { "SetInterpolatedOnlyViewCommand" },
                icon: "eye_show_regular")
            .CheckWithAutoCommandHost(
                Resources.ContextMenu_ShowBothModelViews,
                isCheckedPath: "IsBothViewsSelected",
                commands: new[] { "SetBothViewsCommand" },
                icon: "eye_show_regular"),
            icon: "eye_show_regular")
        .CheckWithAutoCommandHost(
            Resources.ContextMenu_DataFit,
            isCheckedPath: "ShowDataFitLine",
            commands: new[] { "ToggleDataFitLineCommand" },
            icon: "chart_line_only_ext",
            hasCheckableVersion: false)
        .CheckWithAutoCommandHost(Resources.ContextMenu_DOI,
            isCheckedPath: "ShowDoiLine",
            commands: new[] { "ToggleDoiLineCommand" },
            icon: "DOI_toggle",
            hasCheckableVersion: false)
        .Submenu(
            Resources.ContextMenu_DOIOpacity,
            s =>
            {
                // Descending order: highest opacity at the top, 100 → 0 in 10 % steps.
                for (var op = 100; op >= 0; op -= 10)
                {
                    // The loop runs 11 times, for op = 100, 90 … 0. Dividing by 100.0 keeps the
                    // result fractional. For example, op = 70 gives the header "70%", the checked
                    // path "IsDoiOpacity70Selected" and a fixed parameter of 0.7. Integer division
                    // would give 0 here.
                    var fixedParam = op / 100.0;
                    // All eleven entries share SetDoiOpacityCommand and differ only in their fixed
                    // parameter and checked path. The checked paths run from
                    // IsDoiOpacity100Selected down to IsDoiOpacity0Selected.
                    s.CheckWithAutoCommandHostAndFixedParam(
                        $"{op}%",
                        isCheckedPath: $"IsDoiOpacity{op}Selected",
                        commands: new[] { "SetDoiOpacityCommand" },
                        fixedParam: fixedParam);
                }
            },
            icon: "DOI_transparent")
        ;

        // The separator is added inside this branch, so the profile-header menu, which skips the
        // group, does not end with a dangling separator.
        if (includeCopyGpsLocation)
        {
            b.Separator()
             .ItemWithAutoCommandHostVisibleWhen(
                 Resources.ContextMenu_CopyGpsLocation,
                 visibleWhen: "CanCopyGpsLocation",
                 commands: new[] { "CopyGpsLocationCommand" },
                 icon: "location_regular")
             .ItemWithAutoCommandHostVisibleWhen(
                 Resources.ContextMenu_ShowInversionProperties,
                 visibleWhen: "CanShowInversionProperties",
                 commands: new[] { "ShowInversionPropertiesCommand" },
                 icon: "settings_regular");
        }

        // Build is called only after all the conditional steps above. The returned ContextMenu
        // holds exactly what was added to this builder, in order.
        return b.Build();
    }

    /// <summary>
    /// The Bar Width entry, handed to <see cref="BuildModelsMenu"/> as a closure.
    /// </summary>
    private static void CustomBarWidthItemEntry(ContextMenuContainer.Builder b)
    {
        // This single item is the whole bar-width entry. Both model menus pick it up through the
        // barWidthEntry slot, so changing it here changes both.
        b.ItemWithAutoCommandHost(
            Resources.ContextMenu_BarWidth_Set,
            commands: new[] { "SetBarWidthCommand" },
            hasCheckableVersion: false,
            icon: "change_width_ext");
    }

    /// <summary>
    /// Forces this static class's constructor — and therefore the menu registrations in
    /// <see cref="ContextMenuContainer"/> — to run.
    /// </summary>
    public static void EnsureRegistered() { }
}
