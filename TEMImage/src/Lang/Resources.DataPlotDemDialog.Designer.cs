namespace TEMImage.Lang {
    #pragma warning disable 1591

    public partial class Resources {
        
        public static string ContextMenu_YAxisMode {
            get {
                return ResourceManager.GetString("ContextMenu_YAxisMode", resourceCulture);
            }
        }
        
        public static string ContextMenu_ZoomIn {
            get {
                return ResourceManager.GetString("ContextMenu_ZoomIn", resourceCulture);
            }
        }
        
        public static string ContextMenu_ZoomOut {
            get {
                return ResourceManager.GetString("ContextMenu_ZoomOut", resourceCulture);
            }
        }
        
        public static string ContextMenu_ZoomToModelNode {
            get {
                return ResourceManager.GetString("ContextMenu_ZoomToModelNode", resourceCulture);
            }
        }
        
        public static string ContextMenu_ZoomToProfile {
            get {
                return ResourceManager.GetString("ContextMenu_ZoomToProfile", resourceCulture);
            }
        }
        
        public static string ContextMenu_ZoomToProject {
            get {
                return ResourceManager.GetString("ContextMenu_ZoomToProject", resourceCulture);
            }
        }
        
        public static string DataImport_DataOverwriteTitle {
            get {
                return ResourceManager.GetString("DataImport_DataOverwriteTitle", resourceCulture);
            }
        }
        
        public static string DataPlot_AllLines {
            get {
                return ResourceManager.GetString("DataPlot_AllLines", resourceCulture);
            }
        }
        
        public static string DataPlot_AllSections {
            get {
                return ResourceManager.GetString("DataPlot_AllSections", resourceCulture);
            }
        }
        
        public static string DataPlot_DistanceAxis {
            get {
                return ResourceManager.GetString("DataPlot_DistanceAxis", resourceCulture);
            }
        }
        
        public static string DataPlot_DistanceM {
            get {
                return ResourceManager.GetString("DataPlot_DistanceM", resourceCulture);
            }
        }
        
        public static string DataPlot_FlipSignFailed {
            get {
                return ResourceManager.GetString("DataPlot_FlipSignFailed", resourceCulture);
            }
        }
        
        public static string DataPlot_FrozenRawFilterNotice {
            get {
                return ResourceManager.GetString("DataPlot_FrozenRawFilterNotice", resourceCulture);
            }
        }
        
        public static string DataPlot_FrozenRawFilterNoticeTitle {
            get {
                return ResourceManager.GetString("DataPlot_FrozenRawFilterNoticeTitle", resourceCulture);
            }
        }
        
        public static string DataPlot_GatePositiveFormat {
            get {
                return ResourceManager.GetString("DataPlot_GatePositiveFormat", resourceCulture);
            }
        }
        
        public static string DataPlot_HighMoment {
            get {
                return ResourceManager.GetString("DataPlot_HighMoment", resourceCulture);
            }
        }
        
        public static string DataPlot_HM {
            get {
                return ResourceManager.GetString("DataPlot_HM", resourceCulture);
            }
        }
        
        public static string DataPlot_IncomingChanges {
            get {
                return ResourceManager.GetString("DataPlot_IncomingChanges", resourceCulture);
            }
        }
        
        public static string DataPlot_LineFormat {
            get {
                return ResourceManager.GetString("DataPlot_LineFormat", resourceCulture);
            }
        }
        
        public static string DataPlot_LineNone {
            get {
                return ResourceManager.GetString("DataPlot_LineNone", resourceCulture);
            }
        }
        
        public static string DataPlot_LineSimpleFormat {
            get {
                return ResourceManager.GetString("DataPlot_LineSimpleFormat", resourceCulture);
            }
        }
        
        public static string DataPlot_LM {
            get {
                return ResourceManager.GetString("DataPlot_LM", resourceCulture);
            }
        }
        
        public static string DataPlot_LowMoment {
            get {
                return ResourceManager.GetString("DataPlot_LowMoment", resourceCulture);
            }
        }
        
        public static string DataPlot_ManualFilterFailed {
            get {
                return ResourceManager.GetString("DataPlot_ManualFilterFailed", resourceCulture);
            }
        }
        
        public static string DataPlot_NoLineFilePresent {
            get {
                return ResourceManager.GetString("DataPlot_NoLineFilePresent", resourceCulture);
            }
        }
        
        public static string DataPlot_OpenSoundingPlotFailed {
            get {
                return ResourceManager.GetString("DataPlot_OpenSoundingPlotFailed", resourceCulture);
            }
        }
        
        public static string DataPlot_ProjectHasNoData {
            get {
                return ResourceManager.GetString("DataPlot_ProjectHasNoData", resourceCulture);
            }
        }
        
        public static string DataPlot_Raw {
            get {
                return ResourceManager.GetString("DataPlot_Raw", resourceCulture);
            }
        }
        
        public static string DataPlot_RawStackFormat {
            get {
                return ResourceManager.GetString("DataPlot_RawStackFormat", resourceCulture);
            }
        }
        
        public static string DataPlot_SectionFormat {
            get {
                return ResourceManager.GetString("DataPlot_SectionFormat", resourceCulture);
            }
        }
        
        public static string DataPlot_SectionNone {
            get {
                return ResourceManager.GetString("DataPlot_SectionNone", resourceCulture);
            }
        }
        
        public static string DataPlot_SectionSimpleFormat {
            get {
                return ResourceManager.GetString("DataPlot_SectionSimpleFormat", resourceCulture);
            }
        }
        
        public static string DataPlot_Stack {
            get {
                return ResourceManager.GetString("DataPlot_Stack", resourceCulture);
            }
        }
        
        public static string DataPlot_Station {
            get {
                return ResourceManager.GetString("DataPlot_Station", resourceCulture);
            }
        }
        
        public static string DataPlot_StationStackFormat {
            get {
                return ResourceManager.GetString("DataPlot_StationStackFormat", resourceCulture);
            }
        }
        
        public static string DataPlot_Time {
            get {
                return ResourceManager.GetString("DataPlot_Time", resourceCulture);
            }
        }
        
        public static string DataPlot_TimeAxis {
            get {
                return ResourceManager.GetString("DataPlot_TimeAxis", resourceCulture);
            }
        }
        
        public static string DataPlot_TopBottomFormat {
            get {
                return ResourceManager.GetString("DataPlot_TopBottomFormat", resourceCulture);
            }
        }
        
        public static string DataPlot_VAmUnit {
            get {
                return ResourceManager.GetString("DataPlot_VAmUnit", resourceCulture);
            }
        }
        
        public static string DEM_AddFiles {
            get {
                return ResourceManager.GetString("DEM_AddFiles", resourceCulture);
            }
        }
        
        public static string DEM_AppliedFromFilesFormat {
            get {
                return ResourceManager.GetString("DEM_AppliedFromFilesFormat", resourceCulture);
            }
        }
        
        public static string DEM_AppliedFromOnlineFormat {
            get {
                return ResourceManager.GetString("DEM_AppliedFromOnlineFormat", resourceCulture);
            }
        }
        
        public static string DEM_ApplyingElevation {
            get {
                return ResourceManager.GetString("DEM_ApplyingElevation", resourceCulture);
            }
        }
        
        public static string DEM_ApplyToProject {
            get {
                return ResourceManager.GetString("DEM_ApplyToProject", resourceCulture);
            }
        }
        
        public static string DEM_ColumnCellSize {
            get {
                return ResourceManager.GetString("DEM_ColumnCellSize", resourceCulture);
            }
        }
        
        public static string DEM_ColumnCrs {
            get {
                return ResourceManager.GetString("DEM_ColumnCrs", resourceCulture);
            }
        }
        
        public static string DEM_ColumnFile {
            get {
                return ResourceManager.GetString("DEM_ColumnFile", resourceCulture);
            }
        }
        
        public static string DEM_ColumnFormat {
            get {
                return ResourceManager.GetString("DEM_ColumnFormat", resourceCulture);
            }
        }
        
        public static string DEM_ColumnPositions {
            get {
                return ResourceManager.GetString("DEM_ColumnPositions", resourceCulture);
            }
        }
        
        public static string DEM_ColumnPriority {
            get {
                return ResourceManager.GetString("DEM_ColumnPriority", resourceCulture);
            }
        }
        
        public static string DEM_ConfirmPartialFormat {
            get {
                return ResourceManager.GetString("DEM_ConfirmPartialFormat", resourceCulture);
            }
        }
        
        public static string DEM_CoverageFailed {
            get {
                return ResourceManager.GetString("DEM_CoverageFailed", resourceCulture);
            }
        }
        
        public static string DEM_CoverageNoFiles {
            get {
                return ResourceManager.GetString("DEM_CoverageNoFiles", resourceCulture);
            }
        }
        
        public static string DEM_CoverageNotUsed {
            get {
                return ResourceManager.GetString("DEM_CoverageNotUsed", resourceCulture);
            }
        }
        
        public static string DEM_CoverageSummaryFormat {
            get {
                return ResourceManager.GetString("DEM_CoverageSummaryFormat", resourceCulture);
            }
        }
        
        public static string DEM_CoverageWithNoDataFormat {
            get {
                return ResourceManager.GetString("DEM_CoverageWithNoDataFormat", resourceCulture);
            }
        }
        
        public static string DEM_CrsAssumedFormat {
            get {
                return ResourceManager.GetString("DEM_CrsAssumedFormat", resourceCulture);
            }
        }
        
        public static string DEM_CrsCustom {
            get {
                return ResourceManager.GetString("DEM_CrsCustom", resourceCulture);
            }
        }
        
        public static string DEM_CrsMissing {
            get {
                return ResourceManager.GetString("DEM_CrsMissing", resourceCulture);
            }
        }
        
        public static string DEM_CrsNotRecognisedFormat {
            get {
                return ResourceManager.GetString("DEM_CrsNotRecognisedFormat", resourceCulture);
            }
        }
        
        public static string DEM_CrsOverrideTooltip {
            get {
                return ResourceManager.GetString("DEM_CrsOverrideTooltip", resourceCulture);
            }
        }
        
        public static string DEM_CrsOverrideWatermark {
            get {
                return ResourceManager.GetString("DEM_CrsOverrideWatermark", resourceCulture);
            }
        }
        
        public static string DEM_CrsSetFormat {
            get {
                return ResourceManager.GetString("DEM_CrsSetFormat", resourceCulture);
            }
        }
        
        public static string DEM_Description {
            get {
                return ResourceManager.GetString("DEM_Description", resourceCulture);
            }
        }
        
        public static string DEM_DetailAskedBoundsFormat {
            get {
                return ResourceManager.GetString("DEM_DetailAskedBoundsFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailBandOfFormat {
            get {
                return ResourceManager.GetString("DEM_DetailBandOfFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailCellSizeFormat {
            get {
                return ResourceManager.GetString("DEM_DetailCellSizeFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailCrsAssumedFormat {
            get {
                return ResourceManager.GetString("DEM_DetailCrsAssumedFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailCrsFromFileFormat {
            get {
                return ResourceManager.GetString("DEM_DetailCrsFromFileFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailCrsMissing {
            get {
                return ResourceManager.GetString("DEM_DetailCrsMissing", resourceCulture);
            }
        }
        
        public static string DEM_DetailCrsSetFormat {
            get {
                return ResourceManager.GetString("DEM_DetailCrsSetFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailExtentFormat {
            get {
                return ResourceManager.GetString("DEM_DetailExtentFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailFileCrsFormat {
            get {
                return ResourceManager.GetString("DEM_DetailFileCrsFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailFormatFormat {
            get {
                return ResourceManager.GetString("DEM_DetailFormatFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailHeightsFormat {
            get {
                return ResourceManager.GetString("DEM_DetailHeightsFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailHeightUnitFormat {
            get {
                return ResourceManager.GetString("DEM_DetailHeightUnitFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailLocationFormat {
            get {
                return ResourceManager.GetString("DEM_DetailLocationFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailNoDataCountFormat {
            get {
                return ResourceManager.GetString("DEM_DetailNoDataCountFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailNoDataFormat {
            get {
                return ResourceManager.GetString("DEM_DetailNoDataFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailNoDataNone {
            get {
                return ResourceManager.GetString("DEM_DetailNoDataNone", resourceCulture);
            }
        }
        
        public static string DEM_DetailNoDataUndeclaredFormat {
            get {
                return ResourceManager.GetString("DEM_DetailNoDataUndeclaredFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailReadFailuresFormat {
            get {
                return ResourceManager.GetString("DEM_DetailReadFailuresFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailRotated {
            get {
                return ResourceManager.GetString("DEM_DetailRotated", resourceCulture);
            }
        }
        
        public static string DEM_DetailSampledFormat {
            get {
                return ResourceManager.GetString("DEM_DetailSampledFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailSubdatasetFormat {
            get {
                return ResourceManager.GetString("DEM_DetailSubdatasetFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailTransformFailedFormat {
            get {
                return ResourceManager.GetString("DEM_DetailTransformFailedFormat", resourceCulture);
            }
        }
        
        public static string DEM_DetailVerticalDatumFormat {
            get {
                return ResourceManager.GetString("DEM_DetailVerticalDatumFormat", resourceCulture);
            }
        }
        
        public static string DEM_EnterProductKey {
            get {
                return ResourceManager.GetString("DEM_EnterProductKey", resourceCulture);
            }
        }
        
        public static string DEM_FailedOnline {
            get {
                return ResourceManager.GetString("DEM_FailedOnline", resourceCulture);
            }
        }
        
        public static string DEM_FailedToApply {
            get {
                return ResourceManager.GetString("DEM_FailedToApply", resourceCulture);
            }
        }
        
        public static string DEM_FailedToApplyOnline {
            get {
                return ResourceManager.GetString("DEM_FailedToApplyOnline", resourceCulture);
            }
        }
        
        public static string DEM_FailedToLoadProjects {
            get {
                return ResourceManager.GetString("DEM_FailedToLoadProjects", resourceCulture);
            }
        }
        
        public static string DEM_FailedToReadPositions {
            get {
                return ResourceManager.GetString("DEM_FailedToReadPositions", resourceCulture);
            }
        }
        
        public static string DEM_FailedToSelectFile {
            get {
                return ResourceManager.GetString("DEM_FailedToSelectFile", resourceCulture);
            }
        }
        
        public static string DEM_FetchFromApi {
            get {
                return ResourceManager.GetString("DEM_FetchFromApi", resourceCulture);
            }
        }
        
        public static string DEM_FetchingOnline {
            get {
                return ResourceManager.GetString("DEM_FetchingOnline", resourceCulture);
            }
        }
        
        public static string DEM_FetchingOnlineSource {
            get {
                return ResourceManager.GetString("DEM_FetchingOnlineSource", resourceCulture);
            }
        }
        
        public static string DEM_FileDetails {
            get {
                return ResourceManager.GetString("DEM_FileDetails", resourceCulture);
            }
        }
        
        public static string DEM_FileFailureColourImage {
            get {
                return ResourceManager.GetString("DEM_FileFailureColourImage", resourceCulture);
            }
        }
        
        public static string DEM_FileFailureEmpty {
            get {
                return ResourceManager.GetString("DEM_FileFailureEmpty", resourceCulture);
            }
        }
        
        public static string DEM_FileFailureNonAsciiPath {
            get {
                return ResourceManager.GetString("DEM_FileFailureNonAsciiPath", resourceCulture);
            }
        }
        
        public static string DEM_FileFailureNoRasterBand {
            get {
                return ResourceManager.GetString("DEM_FileFailureNoRasterBand", resourceCulture);
            }
        }
        
        public static string DEM_FileFailureNotGeoreferenced {
            get {
                return ResourceManager.GetString("DEM_FileFailureNotGeoreferenced", resourceCulture);
            }
        }
        
        public static string DEM_FileFailureOnlyGroundControlPoints {
            get {
                return ResourceManager.GetString("DEM_FileFailureOnlyGroundControlPoints", resourceCulture);
            }
        }
        
        public static string DEM_FileFailureUnreadable {
            get {
                return ResourceManager.GetString("DEM_FileFailureUnreadable", resourceCulture);
            }
        }
        
        public static string DEM_FileMetadata {
            get {
                return ResourceManager.GetString("DEM_FileMetadata", resourceCulture);
            }
        }
        
        public static string DEM_FilePath {
            get {
                return ResourceManager.GetString("DEM_FilePath", resourceCulture);
            }
        }
        
        public static string DEM_FileSourceType {
            get {
                return ResourceManager.GetString("DEM_FileSourceType", resourceCulture);
            }
        }
        
        public static string DEM_HeightUnitCentimetres {
            get {
                return ResourceManager.GetString("DEM_HeightUnitCentimetres", resourceCulture);
            }
        }
        
        public static string DEM_HeightUnitDecimetres {
            get {
                return ResourceManager.GetString("DEM_HeightUnitDecimetres", resourceCulture);
            }
        }
        
        public static string DEM_HeightUnitFeet {
            get {
                return ResourceManager.GetString("DEM_HeightUnitFeet", resourceCulture);
            }
        }
        
        public static string DEM_HeightUnitMetres {
            get {
                return ResourceManager.GetString("DEM_HeightUnitMetres", resourceCulture);
            }
        }
        
        public static string DEM_HeightUnitMillimetres {
            get {
                return ResourceManager.GetString("DEM_HeightUnitMillimetres", resourceCulture);
            }
        }
        
        public static string DEM_HeightUnitNotStated {
            get {
                return ResourceManager.GetString("DEM_HeightUnitNotStated", resourceCulture);
            }
        }
        
        public static string DEM_HeightUnitUnrecognisedFormat {
            get {
                return ResourceManager.GetString("DEM_HeightUnitUnrecognisedFormat", resourceCulture);
            }
        }
        
        public static string DEM_HeightUnitUsSurveyFeet {
            get {
                return ResourceManager.GetString("DEM_HeightUnitUsSurveyFeet", resourceCulture);
            }
        }
        
        public static string DEM_HeightUnitVerticalCrsFormat {
            get {
                return ResourceManager.GetString("DEM_HeightUnitVerticalCrsFormat", resourceCulture);
            }
        }
        
        public static string DEM_Host {
            get {
                return ResourceManager.GetString("DEM_Host", resourceCulture);
            }
        }
        
        public static string DEM_LoadFromFile {
            get {
                return ResourceManager.GetString("DEM_LoadFromFile", resourceCulture);
            }
        }
        
        public static string DEM_NotWithinApiArea {
            get {
                return ResourceManager.GetString("DEM_NotWithinApiArea", resourceCulture);
            }
        }
        
        public static string DEM_NotWithinFileArea {
            get {
                return ResourceManager.GetString("DEM_NotWithinFileArea", resourceCulture);
            }
        }
        
        public static string DEM_OnlineAppliedSuccess {
            get {
                return ResourceManager.GetString("DEM_OnlineAppliedSuccess", resourceCulture);
            }
        }
        
        public static string DEM_OnlineServiceRateLimitedFormat {
            get {
                return ResourceManager.GetString("DEM_OnlineServiceRateLimitedFormat", resourceCulture);
            }
        }
        
        public static string DEM_OnlineServiceServerErrorFormat {
            get {
                return ResourceManager.GetString("DEM_OnlineServiceServerErrorFormat", resourceCulture);
            }
        }
        
        public static string DEM_OnlineServiceTimeoutFormat {
            get {
                return ResourceManager.GetString("DEM_OnlineServiceTimeoutFormat", resourceCulture);
            }
        }
        
        public static string DEM_OnlineServiceUnavailableFormat {
            get {
                return ResourceManager.GetString("DEM_OnlineServiceUnavailableFormat", resourceCulture);
            }
        }
        
        public static string DEM_OnlineServiceUnreachableFormat {
            get {
                return ResourceManager.GetString("DEM_OnlineServiceUnreachableFormat", resourceCulture);
            }
        }
        
        public static string DEM_OnlineSource {
            get {
                return ResourceManager.GetString("DEM_OnlineSource", resourceCulture);
            }
        }
        
        public static string DEM_OpenFailedFormat {
            get {
                return ResourceManager.GetString("DEM_OpenFailedFormat", resourceCulture);
            }
        }
        
        public static string DEM_OpenFailedLineFormat {
            get {
                return ResourceManager.GetString("DEM_OpenFailedLineFormat", resourceCulture);
            }
        }
        
        public static string DEM_PickFile {
            get {
                return ResourceManager.GetString("DEM_PickFile", resourceCulture);
            }
        }
        
        public static string DEM_Project {
            get {
                return ResourceManager.GetString("DEM_Project", resourceCulture);
            }
        }
        
        public static string DEM_ProjectPositionsFormat {
            get {
                return ResourceManager.GetString("DEM_ProjectPositionsFormat", resourceCulture);
            }
        }
        
        public static string DEM_RecentFiles {
            get {
                return ResourceManager.GetString("DEM_RecentFiles", resourceCulture);
            }
        }
        
        public static string DEM_RemoveFile {
            get {
                return ResourceManager.GetString("DEM_RemoveFile", resourceCulture);
            }
        }
        
        public static string DEM_ResetElevation {
            get {
                return ResourceManager.GetString("DEM_ResetElevation", resourceCulture);
            }
        }
        
        public static string DEM_ResetElevationDescription {
            get {
                return ResourceManager.GetString("DEM_ResetElevationDescription", resourceCulture);
            }
        }
        
        public static string DEM_ResetElevationFailed {
            get {
                return ResourceManager.GetString("DEM_ResetElevationFailed", resourceCulture);
            }
        }
        
        public static string DEM_ResetElevationSucceeded {
            get {
                return ResourceManager.GetString("DEM_ResetElevationSucceeded", resourceCulture);
            }
        }
        
        public static string DEM_ResettingElevation {
            get {
                return ResourceManager.GetString("DEM_ResettingElevation", resourceCulture);
            }
        }
        
        public static string DEM_SelectDemFiles {
            get {
                return ResourceManager.GetString("DEM_SelectDemFiles", resourceCulture);
            }
        }
        
        public static string DEM_SetCrs {
            get {
                return ResourceManager.GetString("DEM_SetCrs", resourceCulture);
            }
        }
        
        public static string DEM_StatusOpeningFormat {
            get {
                return ResourceManager.GetString("DEM_StatusOpeningFormat", resourceCulture);
            }
        }
        
        public static string DEM_StatusSamplingFormat {
            get {
                return ResourceManager.GetString("DEM_StatusSamplingFormat", resourceCulture);
            }
        }
        
        public static string DEM_SupportedFormats {
            get {
                return ResourceManager.GetString("DEM_SupportedFormats", resourceCulture);
            }
        }
        
        public static string DEM_Title {
            get {
                return ResourceManager.GetString("DEM_Title", resourceCulture);
            }
        }
        
        public static string DEM_WarningAssumedCrsFormat {
            get {
                return ResourceManager.GetString("DEM_WarningAssumedCrsFormat", resourceCulture);
            }
        }
        
        public static string DEM_WarningHeightUnitNotStatedFormat {
            get {
                return ResourceManager.GetString("DEM_WarningHeightUnitNotStatedFormat", resourceCulture);
            }
        }
        
        public static string DEM_WarningMoreFilesFormat {
            get {
                return ResourceManager.GetString("DEM_WarningMoreFilesFormat", resourceCulture);
            }
        }
        
        public static string DEM_WarningNoCrsFormat {
            get {
                return ResourceManager.GetString("DEM_WarningNoCrsFormat", resourceCulture);
            }
        }
        
        public static string DEM_WarningNoDataFormat {
            get {
                return ResourceManager.GetString("DEM_WarningNoDataFormat", resourceCulture);
            }
        }
        
        public static string DEM_WarningNothingCovered {
            get {
                return ResourceManager.GetString("DEM_WarningNothingCovered", resourceCulture);
            }
        }
        
        public static string DEM_WarningNotTransformableFormat {
            get {
                return ResourceManager.GetString("DEM_WarningNotTransformableFormat", resourceCulture);
            }
        }
        
        public static string DEM_WarningOutsideFormat {
            get {
                return ResourceManager.GetString("DEM_WarningOutsideFormat", resourceCulture);
            }
        }
        
        public static string DEM_WarningProjectWithoutCrs {
            get {
                return ResourceManager.GetString("DEM_WarningProjectWithoutCrs", resourceCulture);
            }
        }
        
        public static string DEM_WarningReadFailuresFormat {
            get {
                return ResourceManager.GetString("DEM_WarningReadFailuresFormat", resourceCulture);
            }
        }
        
        public static string DEM_WarningUnrecognisedUnitFormat {
            get {
                return ResourceManager.GetString("DEM_WarningUnrecognisedUnitFormat", resourceCulture);
            }
        }
        
        public static string DEM_WarningWithoutPositionFormat {
            get {
                return ResourceManager.GetString("DEM_WarningWithoutPositionFormat", resourceCulture);
            }
        }
        
        public static string Dialog_Apply {
            get {
                return ResourceManager.GetString("Dialog_Apply", resourceCulture);
            }
        }
        
        public static string Dialog_CurrentModelsWidthFormat {
            get {
                return ResourceManager.GetString("Dialog_CurrentModelsWidthFormat", resourceCulture);
            }
        }
        
        public static string Dialog_ErrorTitle {
            get {
                return ResourceManager.GetString("Dialog_ErrorTitle", resourceCulture);
            }
        }
        
        public static string Dialog_InvalidNumberFormat {
            get {
                return ResourceManager.GetString("Dialog_InvalidNumberFormat", resourceCulture);
            }
        }
        
        public static string Dialog_LeftMaximumMustBeGreaterThanMinimum {
            get {
                return ResourceManager.GetString("Dialog_LeftMaximumMustBeGreaterThanMinimum", resourceCulture);
            }
        }
        
        public static string Dialog_LeftMaxWatermark {
            get {
                return ResourceManager.GetString("Dialog_LeftMaxWatermark", resourceCulture);
            }
        }
        
        public static string Dialog_LeftMinWatermark {
            get {
                return ResourceManager.GetString("Dialog_LeftMinWatermark", resourceCulture);
            }
        }
        
        public static string Dialog_LeftYAxisLabel {
            get {
                return ResourceManager.GetString("Dialog_LeftYAxisLabel", resourceCulture);
            }
        }
        
        public static string Dialog_Maximum {
            get {
                return ResourceManager.GetString("Dialog_Maximum", resourceCulture);
            }
        }
        
        public static string Dialog_MaximumConductivity {
            get {
                return ResourceManager.GetString("Dialog_MaximumConductivity", resourceCulture);
            }
        }
        
        public static string Dialog_MaximumMustBeGreaterThanMinimum {
            get {
                return ResourceManager.GetString("Dialog_MaximumMustBeGreaterThanMinimum", resourceCulture);
            }
        }
        
        public static string Dialog_MaximumResistivity {
            get {
                return ResourceManager.GetString("Dialog_MaximumResistivity", resourceCulture);
            }
        }
        
        public static string Dialog_Minimum {
            get {
                return ResourceManager.GetString("Dialog_Minimum", resourceCulture);
            }
        }
        
        public static string Dialog_MinimumConductivity {
            get {
                return ResourceManager.GetString("Dialog_MinimumConductivity", resourceCulture);
            }
        }
        
        public static string Dialog_MinimumResistivity {
            get {
                return ResourceManager.GetString("Dialog_MinimumResistivity", resourceCulture);
            }
        }
        
        public static string Dialog_ModelsWidthLabel {
            get {
                return ResourceManager.GetString("Dialog_ModelsWidthLabel", resourceCulture);
            }
        }
        
        public static string Dialog_NoRangeChanges {
            get {
                return ResourceManager.GetString("Dialog_NoRangeChanges", resourceCulture);
            }
        }
        
        public static string Dialog_PleaseEnterNumericValues {
            get {
                return ResourceManager.GetString("Dialog_PleaseEnterNumericValues", resourceCulture);
            }
        }
        
        public static string Dialog_ResetToAuto {
            get {
                return ResourceManager.GetString("Dialog_ResetToAuto", resourceCulture);
            }
        }
        
        public static string Dialog_ResistivityMaxWatermark {
            get {
                return ResourceManager.GetString("Dialog_ResistivityMaxWatermark", resourceCulture);
            }
        }
        
        public static string Dialog_ResistivityMinWatermark {
            get {
                return ResourceManager.GetString("Dialog_ResistivityMinWatermark", resourceCulture);
            }
        }
        
        public static string Dialog_RightMaximumMustBeGreaterThanMinimum {
            get {
                return ResourceManager.GetString("Dialog_RightMaximumMustBeGreaterThanMinimum", resourceCulture);
            }
        }
        
        public static string Dialog_RightMaxWatermark {
            get {
                return ResourceManager.GetString("Dialog_RightMaxWatermark", resourceCulture);
            }
        }
        
        public static string Dialog_RightMinWatermark {
            get {
                return ResourceManager.GetString("Dialog_RightMinWatermark", resourceCulture);
            }
        }
        
        public static string Dialog_RightYAxisLabel {
            get {
                return ResourceManager.GetString("Dialog_RightYAxisLabel", resourceCulture);
            }
        }
        
        public static string Dialog_SetModelsWidthTitle {
            get {
                return ResourceManager.GetString("Dialog_SetModelsWidthTitle", resourceCulture);
            }
        }
        
        public static string Dialog_SetRangeTitle {
            get {
                return ResourceManager.GetString("Dialog_SetRangeTitle", resourceCulture);
            }
        }
        
        public static string Dialog_SetResistivityRangeTitle {
            get {
                return ResourceManager.GetString("Dialog_SetResistivityRangeTitle", resourceCulture);
            }
        }
        
        public static string Dialog_SetYAxisLimitsTitle {
            get {
                return ResourceManager.GetString("Dialog_SetYAxisLimitsTitle", resourceCulture);
            }
        }
        
        public static string Dialog_SuccessTitle {
            get {
                return ResourceManager.GetString("Dialog_SuccessTitle", resourceCulture);
            }
        }
        
        public static string Dialog_ValuesMustBeBetweenFormat {
            get {
                return ResourceManager.GetString("Dialog_ValuesMustBeBetweenFormat", resourceCulture);
            }
        }
        
        public static string Dialog_WidthMinValidation {
            get {
                return ResourceManager.GetString("Dialog_WidthMinValidation", resourceCulture);
            }
        }
        
        public static string Dialog_WidthWatermark {
            get {
                return ResourceManager.GetString("Dialog_WidthWatermark", resourceCulture);
            }
        }
        
        public static string Disable {
            get {
                return ResourceManager.GetString("Disable", resourceCulture);
            }
        }
        
        public static string Dock_Map {
            get {
                return ResourceManager.GetString("Dock_Map", resourceCulture);
            }
        }
        
        public static string Dock_Models {
            get {
                return ResourceManager.GetString("Dock_Models", resourceCulture);
            }
        }
        
        public static string Dock_Projects {
            get {
                return ResourceManager.GetString("Dock_Projects", resourceCulture);
            }
        }
        
        public static string Enable {
            get {
                return ResourceManager.GetString("Enable", resourceCulture);
            }
        }
        
        public static string Error_AtLeast1LineRequired {
            get {
                return ResourceManager.GetString("Error_AtLeast1LineRequired", resourceCulture);
            }
        }
        
        public static string Error_DemNotLoaded {
            get {
                return ResourceManager.GetString("Error_DemNotLoaded", resourceCulture);
            }
        }
        
        public static string Error_FailedToResolveProject {
            get {
                return ResourceManager.GetString("Error_FailedToResolveProject", resourceCulture);
            }
        }
        
        public static string Error_FailedToSaveProfile {
            get {
                return ResourceManager.GetString("Error_FailedToSaveProfile", resourceCulture);
            }
        }
        
        public static string Error_FailedToStartLupus {
            get {
                return ResourceManager.GetString("Error_FailedToStartLupus", resourceCulture);
            }
        }
        
        public static string Error_FailedWaitingForLupus {
            get {
                return ResourceManager.GetString("Error_FailedWaitingForLupus", resourceCulture);
            }
        }
    }
}
