namespace TEMImage.Lang {
    public partial class Resources {
        
        public static string Map_CoordinateDisplayFormat {
            get {
                return ResourceManager.GetString("Map_CoordinateDisplayFormat", resourceCulture);
            }
        }
        
        public static string Map_DeletingLayer {
            get {
                return ResourceManager.GetString("Map_DeletingLayer", resourceCulture);
            }
        }
        
        public static string Map_DepthMeters {
            get {
                return ResourceManager.GetString("Map_DepthMeters", resourceCulture);
            }
        }
        
        public static string Map_DepthNA {
            get {
                return ResourceManager.GetString("Map_DepthNA", resourceCulture);
            }
        }
        
        public static string Map_ImportingLayer {
            get {
                return ResourceManager.GetString("Map_ImportingLayer", resourceCulture);
            }
        }
        
        public static string Map_LayerLabel {
            get {
                return ResourceManager.GetString("Map_LayerLabel", resourceCulture);
            }
        }
        
        public static string Map_Loading {
            get {
                return ResourceManager.GetString("Map_Loading", resourceCulture);
            }
        }
        
        public static string Map_Next {
            get {
                return ResourceManager.GetString("Map_Next", resourceCulture);
            }
        }
        
        public static string Map_NextLayer {
            get {
                return ResourceManager.GetString("Map_NextLayer", resourceCulture);
            }
        }
        
        public static string Map_Pan {
            get {
                return ResourceManager.GetString("Map_Pan", resourceCulture);
            }
        }
        
        public static string Map_Prev {
            get {
                return ResourceManager.GetString("Map_Prev", resourceCulture);
            }
        }
        
        public static string Map_PreviousLayer {
            get {
                return ResourceManager.GetString("Map_PreviousLayer", resourceCulture);
            }
        }
        
        public static string Map_Ruler {
            get {
                return ResourceManager.GetString("Map_Ruler", resourceCulture);
            }
        }
        
        public static string Map_UpdatingView {
            get {
                return ResourceManager.GetString("Map_UpdatingView", resourceCulture);
            }
        }
        
        public static string Map_ZoomIn {
            get {
                return ResourceManager.GetString("Map_ZoomIn", resourceCulture);
            }
        }
        
        public static string Map_ZoomOut {
            get {
                return ResourceManager.GetString("Map_ZoomOut", resourceCulture);
            }
        }

        public static string MapColorSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("MapColorSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string MapColorSettings_FeatureName {
            get {
                return ResourceManager.GetString("MapColorSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string MapColorSettings_ModelPointColor_Description {
            get {
                return ResourceManager.GetString("MapColorSettings_ModelPointColor_Description", resourceCulture);
            }
        }
        
        public static string MapColorSettings_ModelPoints {
            get {
                return ResourceManager.GetString("MapColorSettings_ModelPoints", resourceCulture);
            }
        }
        
        public static string MapColorSettings_ProfileLineColor_Description {
            get {
                return ResourceManager.GetString("MapColorSettings_ProfileLineColor_Description", resourceCulture);
            }
        }
        
        public static string MapColorSettings_ProfileLines {
            get {
                return ResourceManager.GetString("MapColorSettings_ProfileLines", resourceCulture);
            }
        }
        
        public static string MapColorSettings_RawGpsPointColor_Description {
            get {
                return ResourceManager.GetString("MapColorSettings_RawGpsPointColor_Description", resourceCulture);
            }
        }
        
        public static string MapColorSettings_StationGpsPointColor_Description {
            get {
                return ResourceManager.GetString("MapColorSettings_StationGpsPointColor_Description", resourceCulture);
            }
        }
        
        public static string MapColorShortcutPalette_PreviewTitle {
            get {
                return ResourceManager.GetString("MapColorShortcutPalette_PreviewTitle", resourceCulture);
            }
        }
        
        public static string MapColorShortcutPalette_RawGpsPoints {
            get {
                return ResourceManager.GetString("MapColorShortcutPalette_RawGpsPoints", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_Description {
            get {
                return ResourceManager.GetString("MapColorShortcuts_Description", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_DisplayName {
            get {
                return ResourceManager.GetString("MapColorShortcuts_DisplayName", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_PreferencePreviewDescription {
            get {
                return ResourceManager.GetString("MapColorShortcuts_PreferencePreviewDescription", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_PreferencePreviewTitle {
            get {
                return ResourceManager.GetString("MapColorShortcuts_PreferencePreviewTitle", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_Shortcut1 {
            get {
                return ResourceManager.GetString("MapColorShortcuts_Shortcut1", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_Shortcut10 {
            get {
                return ResourceManager.GetString("MapColorShortcuts_Shortcut10", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_Shortcut2 {
            get {
                return ResourceManager.GetString("MapColorShortcuts_Shortcut2", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_Shortcut3 {
            get {
                return ResourceManager.GetString("MapColorShortcuts_Shortcut3", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_Shortcut4 {
            get {
                return ResourceManager.GetString("MapColorShortcuts_Shortcut4", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_Shortcut5 {
            get {
                return ResourceManager.GetString("MapColorShortcuts_Shortcut5", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_Shortcut6 {
            get {
                return ResourceManager.GetString("MapColorShortcuts_Shortcut6", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_Shortcut7 {
            get {
                return ResourceManager.GetString("MapColorShortcuts_Shortcut7", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_Shortcut8 {
            get {
                return ResourceManager.GetString("MapColorShortcuts_Shortcut8", resourceCulture);
            }
        }
        
        public static string MapColorShortcuts_Shortcut9 {
            get {
                return ResourceManager.GetString("MapColorShortcuts_Shortcut9", resourceCulture);
            }
        }
        
        public static string MapPointsEditor_Color {
            get {
                return ResourceManager.GetString("MapPointsEditor_Color", resourceCulture);
            }
        }
        
        public static string MapPointsEditor_Ellipse {
            get {
                return ResourceManager.GetString("MapPointsEditor_Ellipse", resourceCulture);
            }
        }
        
        public static string MapPointsEditor_HighlightedLine {
            get {
                return ResourceManager.GetString("MapPointsEditor_HighlightedLine", resourceCulture);
            }
        }
        
        public static string MapPointsEditor_RawGpsOffLine {
            get {
                return ResourceManager.GetString("MapPointsEditor_RawGpsOffLine", resourceCulture);
            }
        }
        
        public static string MapPointsEditor_RawGpsOnLine {
            get {
                return ResourceManager.GetString("MapPointsEditor_RawGpsOnLine", resourceCulture);
            }
        }
        
        public static string MapPointsEditor_Rectangle {
            get {
                return ResourceManager.GetString("MapPointsEditor_Rectangle", resourceCulture);
            }
        }
        
        public static string MapPointsEditor_Shape {
            get {
                return ResourceManager.GetString("MapPointsEditor_Shape", resourceCulture);
            }
        }
        
        public static string MapPointsEditor_Size {
            get {
                return ResourceManager.GetString("MapPointsEditor_Size", resourceCulture);
            }
        }
        
        public static string MapPointsEditor_StationGps {
            get {
                return ResourceManager.GetString("MapPointsEditor_StationGps", resourceCulture);
            }
        }
        
        public static string MapPointsEditor_Title {
            get {
                return ResourceManager.GetString("MapPointsEditor_Title", resourceCulture);
            }
        }
        
        public static string MapPointsEditor_Triangle {
            get {
                return ResourceManager.GetString("MapPointsEditor_Triangle", resourceCulture);
            }
        }

        public static string MarkerAndLineDefaultsSettings_HighlightedLineColor_Description {
            get {
                return ResourceManager.GetString("MarkerAndLineDefaultsSettings_HighlightedLineColor_Description", resourceCulture);
            }
        }
        
        public static string MarkerAndLineDefaultsSettings_RawGpsNonProductionPointColor_Description {
            get {
                return ResourceManager.GetString("MarkerAndLineDefaultsSettings_RawGpsNonProductionPointColor_Description", resourceCulture);
            }
        }

        public static string MeanRes_CancelConfirm {
            get {
                return ResourceManager.GetString("MeanRes_CancelConfirm", resourceCulture);
            }
        }
        
        public static string MeanRes_CancelOperation {
            get {
                return ResourceManager.GetString("MeanRes_CancelOperation", resourceCulture);
            }
        }
        
        public static string MeanRes_CloseNotStopOperation {
            get {
                return ResourceManager.GetString("MeanRes_CloseNotStopOperation", resourceCulture);
            }
        }
        
        public static string MeanRes_CreateMaps {
            get {
                return ResourceManager.GetString("MeanRes_CreateMaps", resourceCulture);
            }
        }
        
        public static string MeanRes_CreateSubtitle {
            get {
                return ResourceManager.GetString("MeanRes_CreateSubtitle", resourceCulture);
            }
        }
        
        public static string MeanRes_CreateSubtitleConductivity {
            get {
                return ResourceManager.GetString("MeanRes_CreateSubtitleConductivity", resourceCulture);
            }
        }
        
        public static string MeanRes_CreateTitle {
            get {
                return ResourceManager.GetString("MeanRes_CreateTitle", resourceCulture);
            }
        }
        
        public static string MeanRes_CreateTitleConductivity {
            get {
                return ResourceManager.GetString("MeanRes_CreateTitleConductivity", resourceCulture);
            }
        }
        
        public static string MeanRes_EnterName {
            get {
                return ResourceManager.GetString("MeanRes_EnterName", resourceCulture);
            }
        }
        
        public static string MeanRes_EnterNameWatermark {
            get {
                return ResourceManager.GetString("MeanRes_EnterNameWatermark", resourceCulture);
            }
        }
        
        public static string MeanRes_EnterSearchRadius {
            get {
                return ResourceManager.GetString("MeanRes_EnterSearchRadius", resourceCulture);
            }
        }
        
        public static string MeanRes_Exponential {
            get {
                return ResourceManager.GetString("MeanRes_Exponential", resourceCulture);
            }
        }
        
        public static string MeanRes_FailedToCreate {
            get {
                return ResourceManager.GetString("MeanRes_FailedToCreate", resourceCulture);
            }
        }
        
        public static string MeanRes_FailedToCreateMaps {
            get {
                return ResourceManager.GetString("MeanRes_FailedToCreateMaps", resourceCulture);
            }
        }
        
        public static string MeanRes_FailedToWarpFormat {
            get {
                return ResourceManager.GetString("MeanRes_FailedToWarpFormat", resourceCulture);
            }
        }
        
        public static string MeanRes_Gaussian {
            get {
                return ResourceManager.GetString("MeanRes_Gaussian", resourceCulture);
            }
        }
        
        public static string MeanRes_GridResolution {
            get {
                return ResourceManager.GetString("MeanRes_GridResolution", resourceCulture);
            }
        }
        
        public static string MeanRes_GridStackSaved {
            get {
                return ResourceManager.GetString("MeanRes_GridStackSaved", resourceCulture);
            }
        }
        
        public static string MeanRes_HeatmapGridEmpty {
            get {
                return ResourceManager.GetString("MeanRes_HeatmapGridEmpty", resourceCulture);
            }
        }
        
        public static string MeanRes_IDW {
            get {
                return ResourceManager.GetString("MeanRes_IDW", resourceCulture);
            }
        }
        
        public static string MeanRes_IDWParameters {
            get {
                return ResourceManager.GetString("MeanRes_IDWParameters", resourceCulture);
            }
        }
        
        public static string MeanRes_IDWToolTip {
            get {
                return ResourceManager.GetString("MeanRes_IDWToolTip", resourceCulture);
            }
        }
        
        public static string MeanRes_Interpolation {
            get {
                return ResourceManager.GetString("MeanRes_Interpolation", resourceCulture);
            }
        }
        
        public static string MeanRes_InvalidChars {
            get {
                return ResourceManager.GetString("MeanRes_InvalidChars", resourceCulture);
            }
        }
        
        public static string MeanRes_InvalidEpsg {
            get {
                return ResourceManager.GetString("MeanRes_InvalidEpsg", resourceCulture);
            }
        }
        
        public static string MeanRes_InvalidGridDimensions {
            get {
                return ResourceManager.GetString("MeanRes_InvalidGridDimensions", resourceCulture);
            }
        }
        
        public static string MeanRes_InversionRun {
            get {
                return ResourceManager.GetString("MeanRes_InversionRun", resourceCulture);
            }
        }
        
        public static string MeanRes_Kriging {
            get {
                return ResourceManager.GetString("MeanRes_Kriging", resourceCulture);
            }
        }
        
        public static string MeanRes_KrigingParameters {
            get {
                return ResourceManager.GetString("MeanRes_KrigingParameters", resourceCulture);
            }
        }
        
        public static string MeanRes_KrigingToolTip {
            get {
                return ResourceManager.GetString("MeanRes_KrigingToolTip", resourceCulture);
            }
        }
        
        public static string MeanRes_LayerProgress {
            get {
                return ResourceManager.GetString("MeanRes_LayerProgress", resourceCulture);
            }
        }
        
        public static string MeanRes_Linear {
            get {
                return ResourceManager.GetString("MeanRes_Linear", resourceCulture);
            }
        }
        
        public static string MeanRes_LoadingSavedGrid {
            get {
                return ResourceManager.GetString("MeanRes_LoadingSavedGrid", resourceCulture);
            }
        }
        
        public static string MeanRes_LogTransform {
            get {
                return ResourceManager.GetString("MeanRes_LogTransform", resourceCulture);
            }
        }
        
        public static string MeanRes_LogTransformToolTip {
            get {
                return ResourceManager.GetString("MeanRes_LogTransformToolTip", resourceCulture);
            }
        }
        
        public static string MeanRes_MaxChars {
            get {
                return ResourceManager.GetString("MeanRes_MaxChars", resourceCulture);
            }
        }
        
        public static string MeanRes_MaxNeighborsK {
            get {
                return ResourceManager.GetString("MeanRes_MaxNeighborsK", resourceCulture);
            }
        }
        
        public static string MeanRes_MaxNeighborsToolTip {
            get {
                return ResourceManager.GetString("MeanRes_MaxNeighborsToolTip", resourceCulture);
            }
        }
        
        public static string MeanRes_MinNeighbors {
            get {
                return ResourceManager.GetString("MeanRes_MinNeighbors", resourceCulture);
            }
        }
        
        public static string MeanRes_MinNeighborsToolTip {
            get {
                return ResourceManager.GetString("MeanRes_MinNeighborsToolTip", resourceCulture);
            }
        }
        
        public static string MeanRes_NameRequired {
            get {
                return ResourceManager.GetString("MeanRes_NameRequired", resourceCulture);
            }
        }
        
        public static string MeanRes_NoInversionData {
            get {
                return ResourceManager.GetString("MeanRes_NoInversionData", resourceCulture);
            }
        }
        
        public static string MeanRes_Nugget {
            get {
                return ResourceManager.GetString("MeanRes_Nugget", resourceCulture);
            }
        }
        
        public static string MeanRes_Power {
            get {
                return ResourceManager.GetString("MeanRes_Power", resourceCulture);
            }
        }
        
        public static string MeanRes_RangeM {
            get {
                return ResourceManager.GetString("MeanRes_RangeM", resourceCulture);
            }
        }
        
        public static string MeanRes_ReapplyingColorScale {
            get {
                return ResourceManager.GetString("MeanRes_ReapplyingColorScale", resourceCulture);
            }
        }
        
        public static string MeanRes_RunInversionFirst {
            get {
                return ResourceManager.GetString("MeanRes_RunInversionFirst", resourceCulture);
            }
        }
        
        public static string MeanRes_RunInversionFirstConductivity {
            get {
                return ResourceManager.GetString("MeanRes_RunInversionFirstConductivity", resourceCulture);
            }
        }
        
        public static string MeanRes_SaveAs {
            get {
                return ResourceManager.GetString("MeanRes_SaveAs", resourceCulture);
            }
        }
        
        public static string MeanRes_SavingGridStack {
            get {
                return ResourceManager.GetString("MeanRes_SavingGridStack", resourceCulture);
            }
        }
        
        public static string MeanRes_SearchRadiusM {
            get {
                return ResourceManager.GetString("MeanRes_SearchRadiusM", resourceCulture);
            }
        }
        
        public static string MeanRes_SelectInversionRun {
            get {
                return ResourceManager.GetString("MeanRes_SelectInversionRun", resourceCulture);
            }
        }
        
        public static string MeanRes_SharedOptions {
            get {
                return ResourceManager.GetString("MeanRes_SharedOptions", resourceCulture);
            }
        }
        
        public static string MeanRes_Sill {
            get {
                return ResourceManager.GetString("MeanRes_Sill", resourceCulture);
            }
        }
        
        public static string MeanRes_SourceAndMethod {
            get {
                return ResourceManager.GetString("MeanRes_SourceAndMethod", resourceCulture);
            }
        }
        
        public static string MeanRes_Spherical {
            get {
                return ResourceManager.GetString("MeanRes_Spherical", resourceCulture);
            }
        }
        
        public static string MeanRes_StartingGridBuild {
            get {
                return ResourceManager.GetString("MeanRes_StartingGridBuild", resourceCulture);
            }
        }
        
        public static string MeanRes_Variogram {
            get {
                return ResourceManager.GetString("MeanRes_Variogram", resourceCulture);
            }
        }
        
        public static string MeanRes_Working {
            get {
                return ResourceManager.GetString("MeanRes_Working", resourceCulture);
            }
        }
        
        public static string Menu_About {
            get {
                return ResourceManager.GetString("Menu_About", resourceCulture);
            }
        }
        
        public static string Menu_ApplyDEM {
            get {
                return ResourceManager.GetString("Menu_ApplyDEM", resourceCulture);
            }
        }
        
        public static string Menu_AxisLimits {
            get {
                return ResourceManager.GetString("Menu_AxisLimits", resourceCulture);
            }
        }
        
        public static string Menu_BulkProcessing {
            get {
                return ResourceManager.GetString("Menu_BulkProcessing", resourceCulture);
            }
        }
        
        public static string Menu_ChangeBasemap {
            get {
                return ResourceManager.GetString("Menu_ChangeBasemap", resourceCulture);
            }
        }
        
        public static string Menu_ChangeLayerStyle {
            get {
                return ResourceManager.GetString("Menu_ChangeLayerStyle", resourceCulture);
            }
        }
        
        public static string Menu_ChangeLayerVisibility {
            get {
                return ResourceManager.GetString("Menu_ChangeLayerVisibility", resourceCulture);
            }
        }
        
        public static string Menu_ClearModelsWithoutProjects {
            get {
                return ResourceManager.GetString("Menu_ClearModelsWithoutProjects", resourceCulture);
            }
        }
        
        public static string Menu_ClearRecentConfirmMessage {
            get {
                return ResourceManager.GetString("Menu_ClearRecentConfirmMessage", resourceCulture);
            }
        }
        
        public static string Menu_ClearRecentConfirmTitle {
            get {
                return ResourceManager.GetString("Menu_ClearRecentConfirmTitle", resourceCulture);
            }
        }
        
        public static string Menu_ClearRecentFiles {
            get {
                return ResourceManager.GetString("Menu_ClearRecentFiles", resourceCulture);
            }
        }
        
        public static string Menu_ClearUnavailableRecent {
            get {
                return ResourceManager.GetString("Menu_ClearUnavailableRecent", resourceCulture);
            }
        }
        
        public static string Menu_ContactSupport {
            get {
                return ResourceManager.GetString("Menu_ContactSupport", resourceCulture);
            }
        }
        
        public static string Menu_ContactSupportMailToUri {
            get {
                return ResourceManager.GetString("Menu_ContactSupportMailToUri", resourceCulture);
            }
        }
        
        public static string Menu_Documentation {
            get {
                return ResourceManager.GetString("Menu_Documentation", resourceCulture);
            }
        }
        
        public static string Menu_Exit {
            get {
                return ResourceManager.GetString("Menu_Exit", resourceCulture);
            }
        }
        
        public static string Menu_Export {
            get {
                return ResourceManager.GetString("Menu_Export", resourceCulture);
            }
        }
        
        public static string Menu_ExportData {
            get {
                return ResourceManager.GetString("Menu_ExportData", resourceCulture);
            }
        }
        
        public static string Menu_ExportModel {
            get {
                return ResourceManager.GetString("Menu_ExportModel", resourceCulture);
            }
        }
        
        public static string Menu_File {
            get {
                return ResourceManager.GetString("Menu_File", resourceCulture);
            }
        }
        
        public static string Menu_FullExtent {
            get {
                return ResourceManager.GetString("Menu_FullExtent", resourceCulture);
            }
        }
        
        public static string Menu_Help {
            get {
                return ResourceManager.GetString("Menu_Help", resourceCulture);
            }
        }
        
        public static string Menu_ImportFromFile {
            get {
                return ResourceManager.GetString("Menu_ImportFromFile", resourceCulture);
            }
        }
        
        public static string Menu_ImportFromFolder {
            get {
                return ResourceManager.GetString("Menu_ImportFromFolder", resourceCulture);
            }
        }
        
        public static string Menu_ImportToDatabase {
            get {
                return ResourceManager.GetString("Menu_ImportToDatabase", resourceCulture);
            }
        }
        
        public static string Menu_License {
            get {
                return ResourceManager.GetString("Menu_License", resourceCulture);
            }
        }
        
        public static string Menu_ModelsWithoutProjects {
            get {
                return ResourceManager.GetString("Menu_ModelsWithoutProjects", resourceCulture);
            }
        }
        
        public static string Menu_NewDatabase {
            get {
                return ResourceManager.GetString("Menu_NewDatabase", resourceCulture);
            }
        }
        
        public static string Menu_NewPlottingWindow {
            get {
                return ResourceManager.GetString("Menu_NewPlottingWindow", resourceCulture);
            }
        }
        
        public static string Menu_NewProject {
            get {
                return ResourceManager.GetString("Menu_NewProject", resourceCulture);
            }
        }
        
        public static string Menu_OpenDatabase {
            get {
                return ResourceManager.GetString("Menu_OpenDatabase", resourceCulture);
            }
        }
        
        public static string Menu_OpenRecent {
            get {
                return ResourceManager.GetString("Menu_OpenRecent", resourceCulture);
            }
        }
        
        public static string Menu_Pan {
            get {
                return ResourceManager.GetString("Menu_Pan", resourceCulture);
            }
        }
        
        public static string Menu_Preferences {
            get {
                return ResourceManager.GetString("Menu_Preferences", resourceCulture);
            }
        }
        
        public static string Menu_ResetLayout {
            get {
                return ResourceManager.GetString("Menu_ResetLayout", resourceCulture);
            }
        }
        
        public static string Menu_RevealInExplorer {
            get {
                return ResourceManager.GetString("Menu_RevealInExplorer", resourceCulture);
            }
        }
        
        public static string Menu_Save {
            get {
                return ResourceManager.GetString("Menu_Save", resourceCulture);
            }
        }
        
        public static string Menu_Settings {
            get {
                return ResourceManager.GetString("Menu_Settings", resourceCulture);
            }
        }
        
        public static string Menu_ThirdPartyLicenses {
            get {
                return ResourceManager.GetString("Menu_ThirdPartyLicenses", resourceCulture);
            }
        }
        
        public static string Menu_UpdateDEM {
            get {
                return ResourceManager.GetString("Menu_UpdateDEM", resourceCulture);
            }
        }
        
        public static string Menu_View {
            get {
                return ResourceManager.GetString("Menu_View", resourceCulture);
            }
        }
        
        public static string Menu_ZoomIn {
            get {
                return ResourceManager.GetString("Menu_ZoomIn", resourceCulture);
            }
        }
        
        public static string Menu_ZoomOut {
            get {
                return ResourceManager.GetString("Menu_ZoomOut", resourceCulture);
            }
        }
        
        public static string Merge {
            get {
                return ResourceManager.GetString("Merge", resourceCulture);
            }
        }
        
        public static string Model1dWindow_ClearAll {
            get {
                return ResourceManager.GetString("Model1dWindow_ClearAll", resourceCulture);
            }
        }
        
        public static string Model1dWindow_CoordinatesFormat {
            get {
                return ResourceManager.GetString("Model1dWindow_CoordinatesFormat", resourceCulture);
            }
        }
        
        public static string Model1dWindow_EmptyHint {
            get {
                return ResourceManager.GetString("Model1dWindow_EmptyHint", resourceCulture);
            }
        }
        
        public static string Model1dWindow_ProjectLineLabelFormat {
            get {
                return ResourceManager.GetString("Model1dWindow_ProjectLineLabelFormat", resourceCulture);
            }
        }
        
        public static string Model1dWindow_ProjectSectionLabelFormat {
            get {
                return ResourceManager.GetString("Model1dWindow_ProjectSectionLabelFormat", resourceCulture);
            }
        }
        
        public static string Model1dWindow_Remove {
            get {
                return ResourceManager.GetString("Model1dWindow_Remove", resourceCulture);
            }
        }
        
        public static string Model1dWindow_SourceLabelFormat {
            get {
                return ResourceManager.GetString("Model1dWindow_SourceLabelFormat", resourceCulture);
            }
        }
        
        public static string Model1dWindow_Title {
            get {
                return ResourceManager.GetString("Model1dWindow_Title", resourceCulture);
            }
        }
        
        public static string Model1dWindow_UnknownSource {
            get {
                return ResourceManager.GetString("Model1dWindow_UnknownSource", resourceCulture);
            }
        }
        
        public static string ModelPlot_BuildingPlot {
            get {
                return ResourceManager.GetString("ModelPlot_BuildingPlot", resourceCulture);
            }
        }
        
        public static string ModelPlot_CalculatingInterpolation {
            get {
                return ResourceManager.GetString("ModelPlot_CalculatingInterpolation", resourceCulture);
            }
        }
        
        public static string ModelPlot_CopyGpsLocationFormat {
            get {
                return ResourceManager.GetString("ModelPlot_CopyGpsLocationFormat", resourceCulture);
            }
        }
        
        public static string ModelPlot_DataFit {
            get {
                return ResourceManager.GetString("ModelPlot_DataFit", resourceCulture);
            }
        }
        
        public static string ModelPlot_DataFitSeries {
            get {
                return ResourceManager.GetString("ModelPlot_DataFitSeries", resourceCulture);
            }
        }
        
        public static string ModelPlot_DepthM {
            get {
                return ResourceManager.GetString("ModelPlot_DepthM", resourceCulture);
            }
        }
        
        public static string ModelPlot_DOI {
            get {
                return ResourceManager.GetString("ModelPlot_DOI", resourceCulture);
            }
        }
        
        public static string ModelPlot_DOISeries {
            get {
                return ResourceManager.GetString("ModelPlot_DOISeries", resourceCulture);
            }
        }
        
        public static string ModelPlot_ElevationM {
            get {
                return ResourceManager.GetString("ModelPlot_ElevationM", resourceCulture);
            }
        }
        
        public static string ModelPlot_GpsTime {
            get {
                return ResourceManager.GetString("ModelPlot_GpsTime", resourceCulture);
            }
        }
        
        public static string ModelPlot_GpsTimeAxis {
            get {
                return ResourceManager.GetString("ModelPlot_GpsTimeAxis", resourceCulture);
            }
        }
        
        public static string ModelPlot_InversionTooltip {
            get {
                return ResourceManager.GetString("ModelPlot_InversionTooltip", resourceCulture);
            }
        }
        
        public static string ModelPlot_NoInversion {
            get {
                return ResourceManager.GetString("ModelPlot_NoInversion", resourceCulture);
            }
        }
        
        public static string NewProject_AlertTitle {
            get {
                return ResourceManager.GetString("NewProject_AlertTitle", resourceCulture);
            }
        }
        
        public static string NewProject_ErrorMessage {
            get {
                return ResourceManager.GetString("NewProject_ErrorMessage", resourceCulture);
            }
        }
        
        public static string NewProject_ImportedProject {
            get {
                return ResourceManager.GetString("NewProject_ImportedProject", resourceCulture);
            }
        }
        
        public static string NewProject_PromptMessage {
            get {
                return ResourceManager.GetString("NewProject_PromptMessage", resourceCulture);
            }
        }
        
        public static string NewProject_ShowModelsWithoutProjects {
            get {
                return ResourceManager.GetString("NewProject_ShowModelsWithoutProjects", resourceCulture);
            }
        }
        
        public static string NewProject_SuccessMessage {
            get {
                return ResourceManager.GetString("NewProject_SuccessMessage", resourceCulture);
            }
        }
        
        public static string Options {
            get {
                return ResourceManager.GetString("Options", resourceCulture);
            }
        }
        
        public static string Overwrite {
            get {
                return ResourceManager.GetString("Overwrite", resourceCulture);
            }
        }
        
        public static string OverwriteAll {
            get {
                return ResourceManager.GetString("OverwriteAll", resourceCulture);
            }
        }
        
        public static string Plot_NoDataForLine {
            get {
                return ResourceManager.GetString("Plot_NoDataForLine", resourceCulture);
            }
        }
        
        public static string Plot_NoDataForSegment {
            get {
                return ResourceManager.GetString("Plot_NoDataForSegment", resourceCulture);
            }
        }
        
        public static string Plot_NoStationDataRawOff {
            get {
                return ResourceManager.GetString("Plot_NoStationDataRawOff", resourceCulture);
            }
        }
        
        public static string ProcessingSection_AdditionalPlottingWindowTitle {
            get {
                return ResourceManager.GetString("ProcessingSection_AdditionalPlottingWindowTitle", resourceCulture);
            }
        }
        
        public static string Profile_1DBar {
            get {
                return ResourceManager.GetString("Profile_1DBar", resourceCulture);
            }
        }
        
        public static string Profile_Both {
            get {
                return ResourceManager.GetString("Profile_Both", resourceCulture);
            }
        }
        
        public static string Profile_BuildTitle {
            get {
                return ResourceManager.GetString("Profile_BuildTitle", resourceCulture);
            }
        }
        
        public static string Profile_ClearSelection {
            get {
                return ResourceManager.GetString("Profile_ClearSelection", resourceCulture);
            }
        }
        
        public static string Profile_CoordinateAxis {
            get {
                return ResourceManager.GetString("Profile_CoordinateAxis", resourceCulture);
            }
        }
        
        public static string Profile_CreateButton {
            get {
                return ResourceManager.GetString("Profile_CreateButton", resourceCulture);
            }
        }
        
        public static string Profile_CreateTitle {
            get {
                return ResourceManager.GetString("Profile_CreateTitle", resourceCulture);
            }
        }
        
        public static string Profile_DeleteAll {
            get {
                return ResourceManager.GetString("Profile_DeleteAll", resourceCulture);
            }
        }
        
        public static string Profile_DeleteSelected {
            get {
                return ResourceManager.GetString("Profile_DeleteSelected", resourceCulture);
            }
        }
        
        public static string Profile_DeleteTitle {
            get {
                return ResourceManager.GetString("Profile_DeleteTitle", resourceCulture);
            }
        }
        
        public static string Profile_DepthM {
            get {
                return ResourceManager.GetString("Profile_DepthM", resourceCulture);
            }
        }
        
        public static string Profile_ElevationM {
            get {
                return ResourceManager.GetString("Profile_ElevationM", resourceCulture);
            }
        }
        
        public static string Profile_EnterUniqueName {
            get {
                return ResourceManager.GetString("Profile_EnterUniqueName", resourceCulture);
            }
        }
        
        public static string Profile_HowToCreate {
            get {
                return ResourceManager.GetString("Profile_HowToCreate", resourceCulture);
            }
        }
        
        public static string Profile_Interpolated {
            get {
                return ResourceManager.GetString("Profile_Interpolated", resourceCulture);
            }
        }
        
        public static string Profile_Meters {
            get {
                return ResourceManager.GetString("Profile_Meters", resourceCulture);
            }
        }
        
        public static string Profile_NameAlreadyExists {
            get {
                return ResourceManager.GetString("Profile_NameAlreadyExists", resourceCulture);
            }
        }
        
        public static string Profile_NameIsRequired {
            get {
                return ResourceManager.GetString("Profile_NameIsRequired", resourceCulture);
            }
        }
    }
}
