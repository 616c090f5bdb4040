namespace TEMImage.Lang {
    public partial class Resources {

        public static string Profile_NameLabel {
            get {
                return ResourceManager.GetString("Profile_NameLabel", resourceCulture);
            }
        }
        
        public static string Profile_NameRequired {
            get {
                return ResourceManager.GetString("Profile_NameRequired", resourceCulture);
            }
        }
        
        public static string Profile_NoInversionsAvailable {
            get {
                return ResourceManager.GetString("Profile_NoInversionsAvailable", resourceCulture);
            }
        }
        
        public static string Profile_PlotAs {
            get {
                return ResourceManager.GetString("Profile_PlotAs", resourceCulture);
            }
        }
        
        public static string Profile_SearchRadius {
            get {
                return ResourceManager.GetString("Profile_SearchRadius", resourceCulture);
            }
        }

        public static string Profile_SelectAll {
            get {
                return ResourceManager.GetString("Profile_SelectAll", resourceCulture);
            }
        }

        public static string Profile_SelectNone {
            get {
                return ResourceManager.GetString("Profile_SelectNone", resourceCulture);
            }
        }

        public static string Profile_SelectToDelete {
            get {
                return ResourceManager.GetString("Profile_SelectToDelete", resourceCulture);
            }
        }
        
        public static string Profile_Step1Click {
            get {
                return ResourceManager.GetString("Profile_Step1Click", resourceCulture);
            }
        }
        
        public static string Profile_Step1End {
            get {
                return ResourceManager.GetString("Profile_Step1End", resourceCulture);
            }
        }
        
        public static string Profile_Step2 {
            get {
                return ResourceManager.GetString("Profile_Step2", resourceCulture);
            }
        }
        
        public static string Profile_Step3DoubleClick {
            get {
                return ResourceManager.GetString("Profile_Step3DoubleClick", resourceCulture);
            }
        }
        
        public static string Profile_Step3End {
            get {
                return ResourceManager.GetString("Profile_Step3End", resourceCulture);
            }
        }
        
        public static string Profile_Step3Number {
            get {
                return ResourceManager.GetString("Profile_Step3Number", resourceCulture);
            }
        }
        
        public static string Profile_Step4End {
            get {
                return ResourceManager.GetString("Profile_Step4End", resourceCulture);
            }
        }
        
        public static string Profile_Step4Escape {
            get {
                return ResourceManager.GetString("Profile_Step4Escape", resourceCulture);
            }
        }
        
        public static string Profile_Step4Number {
            get {
                return ResourceManager.GetString("Profile_Step4Number", resourceCulture);
            }
        }
        
        public static string Profile_WindowTitle {
            get {
                return ResourceManager.GetString("Profile_WindowTitle", resourceCulture);
            }
        }
        
        public static string Project_FailedToDeleteInversionFormat {
            get {
                return ResourceManager.GetString("Project_FailedToDeleteInversionFormat", resourceCulture);
            }
        }
        
        public static string Project_FailedToDeleteModelFormat {
            get {
                return ResourceManager.GetString("Project_FailedToDeleteModelFormat", resourceCulture);
            }
        }
        
        public static string Project_InversionFailed {
            get {
                return ResourceManager.GetString("Project_InversionFailed", resourceCulture);
            }
        }
        
        public static string Project_LoadingProjects {
            get {
                return ResourceManager.GetString("Project_LoadingProjects", resourceCulture);
            }
        }
        
        public static string Project_LoadingProjectsDefault {
            get {
                return ResourceManager.GetString("Project_LoadingProjectsDefault", resourceCulture);
            }
        }
        
        public static string Project_OpeningInversionSetup {
            get {
                return ResourceManager.GetString("Project_OpeningInversionSetup", resourceCulture);
            }
        }

        public static string ProjectExplorer_AddApiKey {
            get {
                return ResourceManager.GetString("ProjectExplorer_AddApiKey", resourceCulture);
            }
        }

        public static string ProjectExplorer_AddBasemapToProject {
            get {
                return ResourceManager.GetString("ProjectExplorer_AddBasemapToProject", resourceCulture);
            }
        }

        public static string ProjectExplorer_AddNew {
            get {
                return ResourceManager.GetString("ProjectExplorer_AddNew", resourceCulture);
            }
        }

        public static string ProjectExplorer_ApiKeyPromptAccept {
            get {
                return ResourceManager.GetString("ProjectExplorer_ApiKeyPromptAccept", resourceCulture);
            }
        }

        public static string ProjectExplorer_ApiKeyPromptCancel {
            get {
                return ResourceManager.GetString("ProjectExplorer_ApiKeyPromptCancel", resourceCulture);
            }
        }

        public static string ProjectExplorer_ApiKeyPromptMessage {
            get {
                return ResourceManager.GetString("ProjectExplorer_ApiKeyPromptMessage", resourceCulture);
            }
        }

        public static string ProjectExplorer_ApiKeyPromptTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_ApiKeyPromptTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_BulkDeleteConfirmation {
            get {
                return ResourceManager.GetString("ProjectExplorer_BulkDeleteConfirmation", resourceCulture);
            }
        }

        public static string ProjectExplorer_BulkDeleteTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_BulkDeleteTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_CancelInversion {
            get {
                return ResourceManager.GetString("ProjectExplorer_CancelInversion", resourceCulture);
            }
        }

        public static string ProjectExplorer_CancelInversionTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_CancelInversionTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_ChooseLineColorTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_ChooseLineColorTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_ClickToViewDetails {
            get {
                return ResourceManager.GetString("ProjectExplorer_ClickToViewDetails", resourceCulture);
            }
        }

        public static string ProjectExplorer_CollapseProjectExplorerTooltip {
            get {
                return ResourceManager.GetString("ProjectExplorer_CollapseProjectExplorerTooltip", resourceCulture);
            }
        }

        public static string ProjectExplorer_ConfirmCancelInversion {
            get {
                return ResourceManager.GetString("ProjectExplorer_ConfirmCancelInversion", resourceCulture);
            }
        }

        public static string ProjectExplorer_ConfirmDeleteAllProfiles {
            get {
                return ResourceManager.GetString("ProjectExplorer_ConfirmDeleteAllProfiles", resourceCulture);
            }
        }

        public static string ProjectExplorer_ConfirmDeleteProfile {
            get {
                return ResourceManager.GetString("ProjectExplorer_ConfirmDeleteProfile", resourceCulture);
            }
        }

        public static string ProjectExplorer_ConfirmDeleteProject {
            get {
                return ResourceManager.GetString("ProjectExplorer_ConfirmDeleteProject", resourceCulture);
            }
        }

        public static string ProjectExplorer_ConfirmDeleteSelectedProfiles {
            get {
                return ResourceManager.GetString("ProjectExplorer_ConfirmDeleteSelectedProfiles", resourceCulture);
            }
        }

        public static string ProjectExplorer_CreateDatabaseForImport {
            get {
                return ResourceManager.GetString("ProjectExplorer_CreateDatabaseForImport", resourceCulture);
            }
        }

        public static string ProjectExplorer_DatabaseLabel {
            get {
                return ResourceManager.GetString("ProjectExplorer_DatabaseLabel", resourceCulture);
            }
        }

        public static string ProjectExplorer_DeleteGridSet {
            get {
                return ResourceManager.GetString("ProjectExplorer_DeleteGridSet", resourceCulture);
            }
        }

        public static string ProjectExplorer_DeleteProfilesTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_DeleteProfilesTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_DeleteProfileTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_DeleteProfileTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_DeleteProjectError {
            get {
                return ResourceManager.GetString("ProjectExplorer_DeleteProjectError", resourceCulture);
            }
        }

        public static string ProjectExplorer_DeleteProjectFailed {
            get {
                return ResourceManager.GetString("ProjectExplorer_DeleteProjectFailed", resourceCulture);
            }
        }

        public static string ProjectExplorer_DeleteProjectTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_DeleteProjectTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_Dismiss {
            get {
                return ResourceManager.GetString("ProjectExplorer_Dismiss", resourceCulture);
            }
        }

        public static string ProjectExplorer_DismissBasemapKeep {
            get {
                return ResourceManager.GetString("ProjectExplorer_DismissBasemapKeep", resourceCulture);
            }
        }

        public static string ProjectExplorer_DismissBasemapMessage {
            get {
                return ResourceManager.GetString("ProjectExplorer_DismissBasemapMessage", resourceCulture);
            }
        }

        public static string ProjectExplorer_DismissBasemapRemove {
            get {
                return ResourceManager.GetString("ProjectExplorer_DismissBasemapRemove", resourceCulture);
            }
        }

        public static string ProjectExplorer_DismissBasemapTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_DismissBasemapTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_DismissHint {
            get {
                return ResourceManager.GetString("ProjectExplorer_DismissHint", resourceCulture);
            }
        }

        public static string ProjectExplorer_EnterNewApiKey {
            get {
                return ResourceManager.GetString("ProjectExplorer_EnterNewApiKey", resourceCulture);
            }
        }

        public static string ProjectExplorer_ExportConductivityMapsGeoTiffTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportConductivityMapsGeoTiffTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_ExportConductivityMapsGisTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportConductivityMapsGisTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_ExportedConductivityGeoTiffFormat {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportedConductivityGeoTiffFormat", resourceCulture);
            }
        }

        public static string ProjectExplorer_ExportedConductivityGisFormat {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportedConductivityGisFormat", resourceCulture);
            }
        }

        public static string ProjectExplorer_ExportedResistivityGeoTiffFormat {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportedResistivityGeoTiffFormat", resourceCulture);
            }
        }

        public static string ProjectExplorer_ExportedResistivityGisFormat {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportedResistivityGisFormat", resourceCulture);
            }
        }

        public static string ProjectExplorer_ExportGeoTiff {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportGeoTiff", resourceCulture);
            }
        }

        public static string ProjectExplorer_ExportGisLayers {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportGisLayers", resourceCulture);
            }
        }

        public static string ProjectExplorer_ExportGisLayersFailed {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportGisLayersFailed", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_ExportingGeoTiffLayers {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportingGeoTiffLayers", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_ExportingGisLayers {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportingGisLayers", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_ExportPngWorldFile {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportPngWorldFile", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_ExportResistivityMapsGeoTiffTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportResistivityMapsGeoTiffTitle", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_ExportResistivityMapsGisTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_ExportResistivityMapsGisTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_InversionFailed {
            get {
                return ResourceManager.GetString("ProjectExplorer_InversionFailed", resourceCulture);
            }
        }

        public static string ProjectExplorer_InversionJobs {
            get {
                return ResourceManager.GetString("ProjectExplorer_InversionJobs", resourceCulture);
            }
        }

        public static string ProjectExplorer_IterationPrefix {
            get {
                return ResourceManager.GetString("ProjectExplorer_IterationPrefix", resourceCulture);
            }
        }

        public static string ProjectExplorer_MapsTab {
            get {
                return ResourceManager.GetString("ProjectExplorer_MapsTab", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_ModelsCount {
            get {
                return ResourceManager.GetString("ProjectExplorer_ModelsCount", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_ModelsTab {
            get {
                return ResourceManager.GetString("ProjectExplorer_ModelsTab", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_NoDatabaseLoaded {
            get {
                return ResourceManager.GetString("ProjectExplorer_NoDatabaseLoaded", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_NoInversionDataMessage {
            get {
                return ResourceManager.GetString("ProjectExplorer_NoInversionDataMessage", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_NoInversionDataTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_NoInversionDataTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_NoMapProviders {
            get {
                return ResourceManager.GetString("ProjectExplorer_NoMapProviders", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_NoProfiles {
            get {
                return ResourceManager.GetString("ProjectExplorer_NoProfiles", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_NoProfilesMessage {
            get {
                return ResourceManager.GetString("ProjectExplorer_NoProfilesMessage", resourceCulture);
            }
        }

        public static string ProjectExplorer_NoProfilesTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_NoProfilesTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_Opacity {
            get {
                return ResourceManager.GetString("ProjectExplorer_Opacity", resourceCulture);
            }
        }

        public static string ProjectExplorer_OpenCloseProfilePlot {
            get {
                return ResourceManager.GetString("ProjectExplorer_OpenCloseProfilePlot", resourceCulture);
            }
        }

        public static string ProjectExplorer_OpeningDatabase {
            get {
                return ResourceManager.GetString("ProjectExplorer_OpeningDatabase", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_PathTruncationFormat {
            get {
                return ResourceManager.GetString("ProjectExplorer_PathTruncationFormat", resourceCulture);
            }
        }

        public static string ProjectExplorer_ProfilesTab {
            get {
                return ResourceManager.GetString("ProjectExplorer_ProfilesTab", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_ProjectsTab {
            get {
                return ResourceManager.GetString("ProjectExplorer_ProjectsTab", resourceCulture);
            }
        }
        
        public static string ProjectExplorer_ProviderNotAvailable {
            get {
                return ResourceManager.GetString("ProjectExplorer_ProviderNotAvailable", resourceCulture);
            }
        }

        public static string ProjectExplorer_ProviderSettings {
            get {
                return ResourceManager.GetString("ProjectExplorer_ProviderSettings", resourceCulture);
            }
        }

        public static string ProjectExplorer_RemoveFromProject {
            get {
                return ResourceManager.GetString("ProjectExplorer_RemoveFromProject", resourceCulture);
            }
        }

        public static string ProjectExplorer_RenameFailedMessage {
            get {
                return ResourceManager.GetString("ProjectExplorer_RenameFailedMessage", resourceCulture);
            }
        }

        public static string ProjectExplorer_RenameProjectError {
            get {
                return ResourceManager.GetString("ProjectExplorer_RenameProjectError", resourceCulture);
            }
        }

        public static string ProjectExplorer_RenameProjectMessage {
            get {
                return ResourceManager.GetString("ProjectExplorer_RenameProjectMessage", resourceCulture);
            }
        }

        public static string ProjectExplorer_RenameProjectNotFound {
            get {
                return ResourceManager.GetString("ProjectExplorer_RenameProjectNotFound", resourceCulture);
            }
        }

        public static string ProjectExplorer_RenameProjectTitle {
            get {
                return ResourceManager.GetString("ProjectExplorer_RenameProjectTitle", resourceCulture);
            }
        }

        public static string ProjectExplorer_ShowConductivityGrid {
            get {
                return ResourceManager.GetString("ProjectExplorer_ShowConductivityGrid", resourceCulture);
            }
        }

        public static string ProjectExplorer_ShowGpsPositions {
            get {
                return ResourceManager.GetString("ProjectExplorer_ShowGpsPositions", resourceCulture);
            }
        }

        public static string ProjectExplorer_ShowProjectExplorerTooltip {
            get {
                return ResourceManager.GetString("ProjectExplorer_ShowProjectExplorerTooltip", resourceCulture);
            }
        }

        public static string ProjectExplorer_ShowResistivityGrid {
            get {
                return ResourceManager.GetString("ProjectExplorer_ShowResistivityGrid", resourceCulture);
            }
        }

        public static string ProjectExplorer_UseExisting {
            get {
                return ResourceManager.GetString("ProjectExplorer_UseExisting", resourceCulture);
            }
        }

        public static string ProjectExplorer_UseExistingProvider {
            get {
                return ResourceManager.GetString("ProjectExplorer_UseExistingProvider", resourceCulture);
            }
        }
        
        public static string Rename {
            get {
                return ResourceManager.GetString("Rename", resourceCulture);
            }
        }
        
        public static string Reprocess_Button {
            get {
                return ResourceManager.GetString("Reprocess_Button", resourceCulture);
            }
        }
        
        public static string Reprocess_Cancelled {
            get {
                return ResourceManager.GetString("Reprocess_Cancelled", resourceCulture);
            }
        }
        
        public static string Reprocess_CancelTitle {
            get {
                return ResourceManager.GetString("Reprocess_CancelTitle", resourceCulture);
            }
        }
        
        public static string Reprocess_Completed {
            get {
                return ResourceManager.GetString("Reprocess_Completed", resourceCulture);
            }
        }
        
        public static string Reprocess_Description {
            get {
                return ResourceManager.GetString("Reprocess_Description", resourceCulture);
            }
        }
        
        public static string Reprocess_DialogTitle {
            get {
                return ResourceManager.GetString("Reprocess_DialogTitle", resourceCulture);
            }
        }
        
        public static string Reprocess_Failed {
            get {
                return ResourceManager.GetString("Reprocess_Failed", resourceCulture);
            }
        }
        
        public static string Reprocess_FailedWithError {
            get {
                return ResourceManager.GetString("Reprocess_FailedWithError", resourceCulture);
            }
        }
        
        public static string Reprocess_FilteringHeader {
            get {
                return ResourceManager.GetString("Reprocess_FilteringHeader", resourceCulture);
            }
        }
        
        public static string Reprocess_HeaderFormat {
            get {
                return ResourceManager.GetString("Reprocess_HeaderFormat", resourceCulture);
            }
        }
        
        public static string Reprocess_NoChangesHint {
            get {
                return ResourceManager.GetString("Reprocess_NoChangesHint", resourceCulture);
            }
        }
        
        public static string Reprocess_Progress_FilteringRaw {
            get {
                return ResourceManager.GetString("Reprocess_Progress_FilteringRaw", resourceCulture);
            }
        }
        
        public static string Reprocess_Progress_FilteringStations {
            get {
                return ResourceManager.GetString("Reprocess_Progress_FilteringStations", resourceCulture);
            }
        }
        
        public static string Reprocess_Progress_LoadingFiles {
            get {
                return ResourceManager.GetString("Reprocess_Progress_LoadingFiles", resourceCulture);
            }
        }
        
        public static string Reprocess_Progress_SavingSettings {
            get {
                return ResourceManager.GetString("Reprocess_Progress_SavingSettings", resourceCulture);
            }
        }
        
        public static string Reprocess_Progress_StackingRaw {
            get {
                return ResourceManager.GetString("Reprocess_Progress_StackingRaw", resourceCulture);
            }
        }
        
        public static string Reprocess_SettingsUnreadableMessage {
            get {
                return ResourceManager.GetString("Reprocess_SettingsUnreadableMessage", resourceCulture);
            }
        }
        
        public static string Reprocess_StackingHeader {
            get {
                return ResourceManager.GetString("Reprocess_StackingHeader", resourceCulture);
            }
        }
        
        public static string Reprocess_Starting {
            get {
                return ResourceManager.GetString("Reprocess_Starting", resourceCulture);
            }
        }
        
        public static string SavePlot_DefaultFileName {
            get {
                return ResourceManager.GetString("SavePlot_DefaultFileName", resourceCulture);
            }
        }
        
        public static string SavePlot_Export {
            get {
                return ResourceManager.GetString("SavePlot_Export", resourceCulture);
            }
        }
        
        public static string SavePlot_ExportedTo {
            get {
                return ResourceManager.GetString("SavePlot_ExportedTo", resourceCulture);
            }
        }
        
        public static string SavePlot_ExportFailed {
            get {
                return ResourceManager.GetString("SavePlot_ExportFailed", resourceCulture);
            }
        }
        
        public static string SavePlot_FileType_Png {
            get {
                return ResourceManager.GetString("SavePlot_FileType_Png", resourceCulture);
            }
        }
        
        public static string SavePlot_FileType_Svg {
            get {
                return ResourceManager.GetString("SavePlot_FileType_Svg", resourceCulture);
            }
        }

        public static string SavePlot_FileType_Tiff {
            get {
                return ResourceManager.GetString("SavePlot_FileType_Tiff", resourceCulture);
            }
        }

        public static string SavePlot_FormatLabel {
            get {
                return ResourceManager.GetString("SavePlot_FormatLabel", resourceCulture);
            }
        }
        
        public static string SavePlot_FormatPng {
            get {
                return ResourceManager.GetString("SavePlot_FormatPng", resourceCulture);
            }
        }
        
        public static string SavePlot_FormatSvg {
            get {
                return ResourceManager.GetString("SavePlot_FormatSvg", resourceCulture);
            }
        }

        public static string SavePlot_FormatTiff {
            get {
                return ResourceManager.GetString("SavePlot_FormatTiff", resourceCulture);
            }
        }

        public static string SavePlot_ResolutionHigh {
            get {
                return ResourceManager.GetString("SavePlot_ResolutionHigh", resourceCulture);
            }
        }
        
        public static string SavePlot_ResolutionLabel {
            get {
                return ResourceManager.GetString("SavePlot_ResolutionLabel", resourceCulture);
            }
        }
        
        public static string SavePlot_ResolutionPrint {
            get {
                return ResourceManager.GetString("SavePlot_ResolutionPrint", resourceCulture);
            }
        }
        
        public static string SavePlot_ResolutionScreen {
            get {
                return ResourceManager.GetString("SavePlot_ResolutionScreen", resourceCulture);
            }
        }
        
        public static string SavePlot_SettingsTitle {
            get {
                return ResourceManager.GetString("SavePlot_SettingsTitle", resourceCulture);
            }
        }

        public static string SavePlot_LineLabelFormat {
            get {
                return ResourceManager.GetString("SavePlot_LineLabelFormat", resourceCulture);
            }
        }

        public static string SavePlot_WarningTitle {
            get {
                return ResourceManager.GetString("SavePlot_WarningTitle", resourceCulture);
            }
        }

        public static string SavePlot_NoLinesAvailable {
            get {
                return ResourceManager.GetString("SavePlot_NoLinesAvailable", resourceCulture);
            }
        }

        public static string SavePlot_NoModelsForInversion {
            get {
                return ResourceManager.GetString("SavePlot_NoModelsForInversion", resourceCulture);
            }
        }

        public static string SavePlot_PreparingLineFormat {
            get {
                return ResourceManager.GetString("SavePlot_PreparingLineFormat", resourceCulture);
            }
        }

        public static string SavePlot_FindingLineModelsFormat {
            get {
                return ResourceManager.GetString("SavePlot_FindingLineModelsFormat", resourceCulture);
            }
        }

        public static string SavePlot_ExportingLineFormat {
            get {
                return ResourceManager.GetString("SavePlot_ExportingLineFormat", resourceCulture);
            }
        }

        public static string Settings_AppearanceSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_AppearanceSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_AppearanceSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_AppearanceSettings_FeatureName", resourceCulture);
            }
        }

        public static string Settings_AppearanceSettings_Theme_Description {
            get {
                return ResourceManager.GetString("Settings_AppearanceSettings_Theme_Description", resourceCulture);
            }
        }
        
        public static string Settings_AppearanceSettings_Theme_DisplayName {
            get {
                return ResourceManager.GetString("Settings_AppearanceSettings_Theme_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_AppLanguage_Chinese {
            get {
                return ResourceManager.GetString("Settings_AppLanguage_Chinese", resourceCulture);
            }
        }
        
        public static string Settings_AppLanguage_Danish {
            get {
                return ResourceManager.GetString("Settings_AppLanguage_Danish", resourceCulture);
            }
        }
        
        public static string Settings_AppLanguage_English {
            get {
                return ResourceManager.GetString("Settings_AppLanguage_English", resourceCulture);
            }
        }

        public static string Settings_ApplicationSubtitle {
            get {
                return ResourceManager.GetString("Settings_ApplicationSubtitle", resourceCulture);
            }
        }
        
        public static string Settings_ApplyFailedMessage {
            get {
                return ResourceManager.GetString("Settings_ApplyFailedMessage", resourceCulture);
            }
        }
        
        public static string Settings_ApplyFailedTitle {
            get {
                return ResourceManager.GetString("Settings_ApplyFailedTitle", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_ApiKey_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_ApiKey_Description", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_ApiKey_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_ApiKey_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_Attribution_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Attribution_Description", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_Attribution_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Attribution_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_Enabled_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Enabled_Description", resourceCulture);
            }
        }

        public static string Settings_BaseMapProviderSettings_Enabled_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Enabled_DisplayName", resourceCulture);
            }
        }

        public static string Settings_BaseMapProviderSettings_Id_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Id_Description", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_Id_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Id_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_MaxZoom_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_MaxZoom_Description", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_MaxZoom_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_MaxZoom_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_MinZoom_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_MinZoom_Description", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_MinZoom_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_MinZoom_DisplayName", resourceCulture);
            }
        }

        public static string Settings_BaseMapProviderSettings_Name_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Name_Description", resourceCulture);
            }
        }

        public static string Settings_BaseMapProviderSettings_Name_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Name_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_Opacity_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Opacity_Description", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_Opacity_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Opacity_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_Subdomains_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Subdomains_Description", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_Subdomains_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_Subdomains_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_UrlTemplate_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_UrlTemplate_Description", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapProviderSettings_UrlTemplate_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapProviderSettings_UrlTemplate_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapSettings_AutoCenterOnNavigation_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapSettings_AutoCenterOnNavigation_Description", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapSettings_AutoCenterOnNavigation_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapSettings_AutoCenterOnNavigation_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapSettings_AutoZoomToNewGpsPositions_Description {
            get {
                return ResourceManager.GetString("Settings_BaseMapSettings_AutoZoomToNewGpsPositions_Description", resourceCulture);
            }
        }
        
        public static string Settings_BaseMapSettings_AutoZoomToNewGpsPositions_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapSettings_AutoZoomToNewGpsPositions_DisplayName", resourceCulture);
            }
        }
    }
}
