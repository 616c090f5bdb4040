/*
 * Builds and registers the context menus for the project explorer tree, one per node kind, each
 * under a string key that the tree uses to look its menu up. All registration happens in the
 * static constructor, which chains sections, items, separators and a submenu through a fluent
 * builder and finishes each menu with Build. Every item names its command by string, so the
 * compiler does not check these names against the commands that handle them. The constructor has
 * to run before any menu is requested, and EnsureRegistered exists to force that.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using TEMImage.Lang;
using TEMImage.Shared.UI.ContextMenu;
using TEMImage.Shared.UI.Docking;
using ModelUnitLabels = TEMImage.Shared.Localization.ModelUnitLabels;
using ModelUnitSettingsExtensions = TEMImage.Shared.UI.Settings.ModelUnitSettingsExtensions;
using MenuText = TEMImage.Shared.UI.ContextMenu.MenuText;


namespace TEMImage.Features.Projects.Presentation.Views;

/// <summary>
/// ProjectExplorer 트리 계층별 컨텍스트 메뉴 등록.
/// 프로젝트 루트, 개별 프로젝트, Models, Maps, GridSets, Profiles 각각의 메뉴 구성.
/// 핸들러는 ProjectExplorerControl 의 [RelayCommand] 가 담당 (command-bar-host 사용 아이템).
/// </summary>
public static class ProjectExplorerContextMenu
{
    /// <summary>
    /// The keys are const, so other code compiles them in as literals and reading them does not run
    /// the static constructor or register anything; call EnsureRegistered first.
    /// </summary>
    public const string RootKey         = "ProjectExplorer.Root";
    public const string ProjectKey      = "ProjectExplorer.Project";
    public const string ModelsKey       = "ProjectExplorer.Models";
    public const string MapsTabKey      = "ProjectExplorer.MapsTab";
    public const string GridSetsKey     = "ProjectExplorer.GridSets";
    public const string ProfilesRootKey = "ProjectExplorer.Profiles.Root";
    public const string ProfileNodeKey  = "ProjectExplorer.Profiles.Node";

    /// <summary>
    /// Runs once per app domain, the first time a static method such as EnsureRegistered is called.
    /// Registering a key here and again somewhere else would depend on what
    /// ContextMenuContainer.Register does with a duplicate.
    /// </summary>
    static ProjectExplorerContextMenu()
    {
        // The root menu has one item of its own, AddProjectCommand. It then appends whatever
        // section DockMenuSection.Compose builds.
        ContextMenuContainer.Register(RootKey, b => b
            .Section(s => s
                .Item(Resources.ContextMenu_AddProject, "AddProjectCommand", icon: "file_import_solid_ext"))
            .Section(s => DockMenuSection.Compose(s))
            .Build());

        // This is the largest menu. Its Line Tools submenu is only visible when the
        // HasAnyLineTools condition holds. Inside it, auto-divide is always shown but is disabled
        // with a reason when CanAutoDivideLines is false. The draw and configure items are hidden
        // together under the same CanDrawLineManually condition. The remove item lists two command
        // names, RemoveCommand and RemoveProjectCommand, rather than one.
        ContextMenuContainer.Register(ProjectKey, b => b
            .Section(s => s
                .ItemWithAutoCommandHost(Resources.ContextMenu_ZoomToProject,
                    new[] { "ZoomToProjectCommand" }, icon: "zoom_to_project")
                .Separator()
                .ItemWithAutoCommandHost(Resources.ContextMenu_ImportFilesToProject,
                    new[] { "ImportToProjectCommand" }, icon: "import_to")
                .ItemWithAutoCommandHost(Resources.ContextMenu_ReprocessData,
                    new[] { "ReprocessProjectCommand" }, icon: "refresh_ext_rotated")
                .ItemWithAutoCommandHost(Resources.ContextMenu_ApplyDEM,
                    new[] { "ApplyDigitalElevationModelCommand" }, icon: "DEM_icon")
                .ItemWithAutoCommandHost(Resources.ContextMenu_RunInversion,
                    new[] { "RunInversionCommand" }, icon: "inversion_icon")
                .Submenu(Resources.ContextMenu_LineTools, sub => sub
                        .ItemWithAutoCommandHostEnabledWhen(Resources.ContextMenu_AutoDivideLines, "CanAutoDivideLines",
                            new[] { "AutoDivideLinesCommand" }, icon: "chart_line_only_ext", disabledReason: Resources.ContextMenu_AutoDivideLinesUnavailable)
                        .ItemWithAutoCommandHostVisibleWhen(Resources.ContextMenu_DrawLineOnMap, "CanDrawLineManually",
                            new[] { "DrawLineOnMapCommand" }, icon: "chart_line_only_ext")
                        .ItemWithAutoCommandHostVisibleWhen(Resources.ContextMenu_ConfigureLines, "CanDrawLineManually",
                            new[] { "SwitchLineConfigCommand" }, icon: "chart_line_only_ext"),
                    visibleWhen: "HasAnyLineTools", icon: "chart_line_only_ext")
                .Separator()
                .ItemWithAutoCommandHost(Resources.ContextMenu_ToggleGpsMode,
                    new[] { "ToggleGpsDisplayModeCommand" }, icon: "raw_station")
                .ItemWithAutoCommandHost(MenuText.WithEllipsis(Resources.Rename),
                    new[] { "RenameProjectCommand" }, icon: "rename_file")
                .ItemWithAutoCommandHost(MenuText.WithEllipsis(Resources.ContextMenu_EditMapPoints),
                    new[] { "EditMapPointsCommand" }, icon: "image_edit_regular")
                .ItemWithAutoCommandHost(Resources.ContextMenu_SingleSoundingView,
                    new[] { "ManualPositionEditingCommand" }, icon: "single_sounding")
                .Separator()
                .ItemWithAutoCommandHost(Resources.ContextMenu_RemoveProject,
                    new[] { "RemoveCommand", "RemoveProjectCommand" }, icon: "delete_cross_ext"))
            .Build());

        // The maps tab menu has a single item that opens the basemap provider settings. Its
        // ellipsis marks that a dialog follows.
        ContextMenuContainer.Register(MapsTabKey, b => b
            .Section(s => s
                .ItemWithAutoCommandHost(MenuText.WithEllipsis(Resources.ProjectExplorer_ProviderSettings),
                    new[] { "OpenBasemapManagerCommand" }, icon: "settings_regular"))
            .Build());

        // Unlike every other item, the depth-slice item gets its header as a lambda instead of a
        // fixed string. This lets the label follow the model unit read from the service locator,
        // rather than being frozen when the static constructor runs. The remove item here pairs
        // RemoveCommand with RemoveAsync instead of a project-specific name.
        ContextMenuContainer.Register(ModelsKey, b => b
            .Section(s => s
                .ItemWithAutoCommandHost(Resources.ContextMenu_ZoomToModelNode,
                    new[] { "ZoomToModelNodeCommand" }, icon: "zoom_to_project")
                .ItemWithAutoCommandHost(Resources.ContextMenu_ShowStatus,
                    new[] { "ShowStatusDialogCommand" }, icon: "info_regular")
                .ItemWithAutoCommandHost(Resources.ContextMenu_ShowInversionProperties,
                    new[] { "ShowInversionPropertiesCommand" }, icon: "settings_regular")
                .ItemWithAutoCommandHost(Resources.ContextMenu_ToggleShowOnMap,
                    new[] { "ToggleShowOnMapCommand" }, icon: "maps_plain_ext")
                .Separator()
                .ItemWithAutoCommandHost(() => ModelUnitLabels.CreateMapsMenuHeader(ModelUnitSettingsExtensions.CurrentModelUnitFromServiceLocator()), new[] { "CreateResistivityDepthSliceCommand" }, icon: "depth_slice")
                .ItemWithAutoCommandHost(MenuText.WithEllipsis(Resources.ContextMenu_ExportModel),
                    new[] { "ExportModelCommand" }, icon: "export_simple_ext")
                .Separator()
                .ItemWithAutoCommandHost(MenuText.WithEllipsis(Resources.Rename),
                    new[] { "RenameModelNodeCommand" }, icon: "rename_file")
                .ItemWithAutoCommandHost(MenuText.WithEllipsis(Resources.ContextMenu_EditMapPoints),
                    new[] { "EditMapPointsCommand" }, icon: "image_edit_regular")
                .ItemWithAutoCommandHost(Resources.ContextMenu_SingleSoundingView,
                    new[] { "ManualPositionEditingCommand" }, icon: "single_sounding")
                .Separator()
                .ItemWithAutoCommandHost(Resources.ContextMenu_Remove,
                    new[] { "RemoveCommand", "RemoveAsync" }, icon: "delete_cross_ext"))
            .Build());

        // The grid sets menu offers only deletion.
        ContextMenuContainer.Register(GridSetsKey, b => b
            .Section(s => s
                .ItemWithAutoCommandHost(Resources.ContextMenu_DeleteGridSet,
                    new[] { "DeleteGridSetCommand" }, icon: "grid_delete_ext"))
            .Build());

        // The profiles root menu puts a separator between creating a profile and deleting
        // profiles, keeping the destructive item apart.
        ContextMenuContainer.Register(ProfilesRootKey, b => b
            .Section(s => s
                .ItemWithAutoCommandHost(Resources.ContextMenu_NewProfile,
                    new[] { "NewProfileCommand" }, icon: "circle_add_ext")
                .Separator()
                .ItemWithAutoCommandHost(Resources.ContextMenu_DeleteProfiles,
                    new[] { "DeleteProfilesCommand" }, icon: "delete_cross_ext"))
            .Build());

        // A single profile node gets zoom, plot, rename, colour and delete. Delete sits last,
        // after a separator, which matches the layout of the project and model menus.
        ContextMenuContainer.Register(ProfileNodeKey, b => b
            .Section(s => s
                .ItemWithAutoCommandHost(Resources.ContextMenu_ZoomToProfile,
                    new[] { "ZoomToProfileCommand" }, icon: "zoom_to_project")
                .ItemWithAutoCommandHost(Resources.ContextMenu_ShowProfilePlot,
                    new[] { "ShowProfileModelPlotCommand" }, icon: "chart_line_only_ext")
                .Separator()
                .ItemWithAutoCommandHost(MenuText.WithEllipsis(Resources.Rename),
                    new[] { "RenameProfileCommand" }, icon: "rename_file")
                .ItemWithAutoCommandHost(Resources.ContextMenu_ChooseLineColor,
                    new[] { "ChooseProfileLineColorCommand" }, icon: "color_palette_ext")
                .Separator()
                .ItemWithAutoCommandHost(Resources.ContextMenu_DeleteProfile,
                    new[] { "DeleteProfileCommand" }, icon: "delete_cross_ext"))
            .Build());
    }

    /// <summary>
    /// The method is intentionally empty. Calling any static method triggers the static
    /// constructor, so calling this ensures every menu is registered before a key is used.
    /// </summary>
    public static void EnsureRegistered()
    {
        // no-op — static 생성자로 최초 접근 시 자동 실행됨
    }
}
