namespace TEMImage.Lang {
    public partial class Resources {
        
        public static string License_ValidUntilFormat {
            get {
                return ResourceManager.GetString("License_ValidUntilFormat", resourceCulture);
            }
        }
        
        public static string LicenseDialog_ProductKeyLabel {
            get {
                return ResourceManager.GetString("LicenseDialog_ProductKeyLabel", resourceCulture);
            }
        }
        
        public static string LicenseDialog_ProductKeyWatermark {
            get {
                return ResourceManager.GetString("LicenseDialog_ProductKeyWatermark", resourceCulture);
            }
        }
        
        public static string LicenseDialog_StatusLabel {
            get {
                return ResourceManager.GetString("LicenseDialog_StatusLabel", resourceCulture);
            }
        }
        
        public static string LineConfig_Activate {
            get {
                return ResourceManager.GetString("LineConfig_Activate", resourceCulture);
            }
        }
        
        public static string LineConfig_ActiveSuffix {
            get {
                return ResourceManager.GetString("LineConfig_ActiveSuffix", resourceCulture);
            }
        }
        
        public static string LineConfig_Browse {
            get {
                return ResourceManager.GetString("LineConfig_Browse", resourceCulture);
            }
        }
        
        public static string LineConfig_BrowseFailed {
            get {
                return ResourceManager.GetString("LineConfig_BrowseFailed", resourceCulture);
            }
        }
        
        public static string LineConfig_BrowseNoLines {
            get {
                return ResourceManager.GetString("LineConfig_BrowseNoLines", resourceCulture);
            }
        }
        
        public static string LineConfig_DeleteCustomMessage {
            get {
                return ResourceManager.GetString("LineConfig_DeleteCustomMessage", resourceCulture);
            }
        }
        
        public static string LineConfig_DeleteCustomTitle {
            get {
                return ResourceManager.GetString("LineConfig_DeleteCustomTitle", resourceCulture);
            }
        }
        
        public static string LineConfig_DeleteImportedMessage {
            get {
                return ResourceManager.GetString("LineConfig_DeleteImportedMessage", resourceCulture);
            }
        }
        
        public static string LineConfig_DeleteImportedTitle {
            get {
                return ResourceManager.GetString("LineConfig_DeleteImportedTitle", resourceCulture);
            }
        }
        
        public static string LineConfig_DialogTitle {
            get {
                return ResourceManager.GetString("LineConfig_DialogTitle", resourceCulture);
            }
        }
        
        public static string LineConfig_DrawnName {
            get {
                return ResourceManager.GetString("LineConfig_DrawnName", resourceCulture);
            }
        }
        
        public static string LineConfig_HeaderSubtitle {
            get {
                return ResourceManager.GetString("LineConfig_HeaderSubtitle", resourceCulture);
            }
        }
        
        public static string LineConfig_Kind_AutoDivided {
            get {
                return ResourceManager.GetString("LineConfig_Kind_AutoDivided", resourceCulture);
            }
        }
        
        public static string LineConfig_Kind_Drawn {
            get {
                return ResourceManager.GetString("LineConfig_Kind_Drawn", resourceCulture);
            }
        }
        
        public static string LineConfig_Kind_Imported {
            get {
                return ResourceManager.GetString("LineConfig_Kind_Imported", resourceCulture);
            }
        }
        
        public static string LineConfig_Kind_Timeline {
            get {
                return ResourceManager.GetString("LineConfig_Kind_Timeline", resourceCulture);
            }
        }
        
        public static string LineConfig_LineCount {
            get {
                return ResourceManager.GetString("LineConfig_LineCount", resourceCulture);
            }
        }
        
        public static string LineConfig_ManagerHint {
            get {
                return ResourceManager.GetString("LineConfig_ManagerHint", resourceCulture);
            }
        }
        
        public static string LineConfig_None {
            get {
                return ResourceManager.GetString("LineConfig_None", resourceCulture);
            }
        }
        
        public static string LineConfig_OriginalName {
            get {
                return ResourceManager.GetString("LineConfig_OriginalName", resourceCulture);
            }
        }
        
        public static string LineConfig_SettingsHeader {
            get {
                return ResourceManager.GetString("LineConfig_SettingsHeader", resourceCulture);
            }
        }
        
        public static string LineDivision_Assigning {
            get {
                return ResourceManager.GetString("LineDivision_Assigning", resourceCulture);
            }
        }
        
        public static string LineDivision_Busy {
            get {
                return ResourceManager.GetString("LineDivision_Busy", resourceCulture);
            }
        }
        
        public static string LineDivision_ConfirmMessage {
            get {
                return ResourceManager.GetString("LineDivision_ConfirmMessage", resourceCulture);
            }
        }
        
        public static string LineDivision_CreatedLines {
            get {
                return ResourceManager.GetString("LineDivision_CreatedLines", resourceCulture);
            }
        }
        
        public static string LineDivision_Detecting {
            get {
                return ResourceManager.GetString("LineDivision_Detecting", resourceCulture);
            }
        }
        
        public static string LineDivision_Failed {
            get {
                return ResourceManager.GetString("LineDivision_Failed", resourceCulture);
            }
        }
        
        public static string LineDivision_NoTrack {
            get {
                return ResourceManager.GetString("LineDivision_NoTrack", resourceCulture);
            }
        }
        
        public static string LineDivision_ProgressHint {
            get {
                return ResourceManager.GetString("LineDivision_ProgressHint", resourceCulture);
            }
        }
        
        public static string LineDivision_Restacking {
            get {
                return ResourceManager.GetString("LineDivision_Restacking", resourceCulture);
            }
        }
        
        public static string LineDraw_Created {
            get {
                return ResourceManager.GetString("LineDraw_Created", resourceCulture);
            }
        }
        
        public static string LineDraw_HowToSteps {
            get {
                return ResourceManager.GetString("LineDraw_HowToSteps", resourceCulture);
            }
        }
        
        public static string LineDraw_HowToTitle {
            get {
                return ResourceManager.GetString("LineDraw_HowToTitle", resourceCulture);
            }
        }
        
        public static string LineDraw_NoProjection {
            get {
                return ResourceManager.GetString("LineDraw_NoProjection", resourceCulture);
            }
        }
        
        public static string LineDraw_NoStationsFound {
            get {
                return ResourceManager.GetString("LineDraw_NoStationsFound", resourceCulture);
            }
        }
        
        public static string LineDraw_RadiusLabel {
            get {
                return ResourceManager.GetString("LineDraw_RadiusLabel", resourceCulture);
            }
        }
        
        public static string LineDraw_RadiusTitle {
            get {
                return ResourceManager.GetString("LineDraw_RadiusTitle", resourceCulture);
            }
        }
        
        public static string LineDraw_StartButton {
            get {
                return ResourceManager.GetString("LineDraw_StartButton", resourceCulture);
            }
        }
        
        public static string LineSelector_AuxPlot {
            get {
                return ResourceManager.GetString("LineSelector_AuxPlot", resourceCulture);
            }
        }
        
        public static string LineSelector_IntervalLabel {
            get {
                return ResourceManager.GetString("LineSelector_IntervalLabel", resourceCulture);
            }
        }
        
        public static string LineSelector_IntervalTooltip {
            get {
                return ResourceManager.GetString("LineSelector_IntervalTooltip", resourceCulture);
            }
        }
        
        public static string LineSelector_InversionLabel {
            get {
                return ResourceManager.GetString("LineSelector_InversionLabel", resourceCulture);
            }
        }
        
        public static string LineSelector_InversionTooltipFormat {
            get {
                return ResourceManager.GetString("LineSelector_InversionTooltipFormat", resourceCulture);
            }
        }
        
        public static string LineSelector_LabelDisable {
            get {
                return ResourceManager.GetString("LineSelector_LabelDisable", resourceCulture);
            }
        }
        
        public static string LineSelector_LabelEnable {
            get {
                return ResourceManager.GetString("LineSelector_LabelEnable", resourceCulture);
            }
        }
        
        public static string LineSelector_LabelFlipData {
            get {
                return ResourceManager.GetString("LineSelector_LabelFlipData", resourceCulture);
            }
        }
        
        public static string LineSelector_LabelInversion {
            get {
                return ResourceManager.GetString("LineSelector_LabelInversion", resourceCulture);
            }
        }
        
        public static string LineSelector_LabelInvertData {
            get {
                return ResourceManager.GetString("LineSelector_LabelInvertData", resourceCulture);
            }
        }
        
        public static string LineSelector_LabelProject {
            get {
                return ResourceManager.GetString("LineSelector_LabelProject", resourceCulture);
            }
        }
        
        public static string LineSelector_LabelSounding {
            get {
                return ResourceManager.GetString("LineSelector_LabelSounding", resourceCulture);
            }
        }
        
        public static string LineSelector_LineTooltip {
            get {
                return ResourceManager.GetString("LineSelector_LineTooltip", resourceCulture);
            }
        }
        
        public static string LineSelector_NavByDistance {
            get {
                return ResourceManager.GetString("LineSelector_NavByDistance", resourceCulture);
            }
        }
        
        public static string LineSelector_NavByLine {
            get {
                return ResourceManager.GetString("LineSelector_NavByLine", resourceCulture);
            }
        }
        
        public static string LineSelector_NavModeTooltip {
            get {
                return ResourceManager.GetString("LineSelector_NavModeTooltip", resourceCulture);
            }
        }
        
        public static string LineSelector_NextLine {
            get {
                return ResourceManager.GetString("LineSelector_NextLine", resourceCulture);
            }
        }
        
        public static string LineSelector_OpenSoundingPlot {
            get {
                return ResourceManager.GetString("LineSelector_OpenSoundingPlot", resourceCulture);
            }
        }
        
        public static string LineSelector_PreviousLine {
            get {
                return ResourceManager.GetString("LineSelector_PreviousLine", resourceCulture);
            }
        }
        
        public static string LineSelector_ProjectLabel {
            get {
                return ResourceManager.GetString("LineSelector_ProjectLabel", resourceCulture);
            }
        }
        
        public static string LineSelector_ProjectTooltip {
            get {
                return ResourceManager.GetString("LineSelector_ProjectTooltip", resourceCulture);
            }
        }
        
        public static string LineSelector_SelectLineTooltip {
            get {
                return ResourceManager.GetString("LineSelector_SelectLineTooltip", resourceCulture);
            }
        }
        
        public static string LineSelector_SelectProjectTooltip {
            get {
                return ResourceManager.GetString("LineSelector_SelectProjectTooltip", resourceCulture);
            }
        }
        
        public static string LineSelector_ShowDataBy {
            get {
                return ResourceManager.GetString("LineSelector_ShowDataBy", resourceCulture);
            }
        }
        
        public static string LineSelector_XAxisDistance {
            get {
                return ResourceManager.GetString("LineSelector_XAxisDistance", resourceCulture);
            }
        }
        
        public static string LineSelector_XAxisTime {
            get {
                return ResourceManager.GetString("LineSelector_XAxisTime", resourceCulture);
            }
        }
        
        public static string LiveGpsCursorAppearance_CategoryDescription {
            get {
                return ResourceManager.GetString("LiveGpsCursorAppearance_CategoryDescription", resourceCulture);
            }
        }
        
        public static string LiveGpsCursorAppearance_CategoryName {
            get {
                return ResourceManager.GetString("LiveGpsCursorAppearance_CategoryName", resourceCulture);
            }
        }
        
        public static string LiveGpsCursorAppearance_Diameter {
            get {
                return ResourceManager.GetString("LiveGpsCursorAppearance_Diameter", resourceCulture);
            }
        }
        
        public static string LiveGpsCursorAppearance_Diameter_Description {
            get {
                return ResourceManager.GetString("LiveGpsCursorAppearance_Diameter_Description", resourceCulture);
            }
        }
        
        public static string LiveGpsCursorAppearance_FillColor {
            get {
                return ResourceManager.GetString("LiveGpsCursorAppearance_FillColor", resourceCulture);
            }
        }
        
        public static string LiveGpsCursorAppearance_FillColor_Description {
            get {
                return ResourceManager.GetString("LiveGpsCursorAppearance_FillColor_Description", resourceCulture);
            }
        }
        
        public static string LiveGpsCursorAppearance_OutlineColor {
            get {
                return ResourceManager.GetString("LiveGpsCursorAppearance_OutlineColor", resourceCulture);
            }
        }
        
        public static string LiveGpsCursorAppearance_OutlineColor_Description {
            get {
                return ResourceManager.GetString("LiveGpsCursorAppearance_OutlineColor_Description", resourceCulture);
            }
        }
        
        public static string LiveGpsCursorAppearance_OutlineThickness {
            get {
                return ResourceManager.GetString("LiveGpsCursorAppearance_OutlineThickness", resourceCulture);
            }
        }
        
        public static string LiveGpsCursorAppearance_OutlineThickness_Description {
            get {
                return ResourceManager.GetString("LiveGpsCursorAppearance_OutlineThickness_Description", resourceCulture);
            }
        }
        
        public static string Localization_RestartLater {
            get {
                return ResourceManager.GetString("Localization_RestartLater", resourceCulture);
            }
        }
        
        public static string Localization_RestartNow {
            get {
                return ResourceManager.GetString("Localization_RestartNow", resourceCulture);
            }
        }
        
        public static string Localization_RestartRequiredMessage {
            get {
                return ResourceManager.GetString("Localization_RestartRequiredMessage", resourceCulture);
            }
        }
        
        public static string Localization_RestartRequiredTitle {
            get {
                return ResourceManager.GetString("Localization_RestartRequiredTitle", resourceCulture);
            }
        }
        
        public static string Lupus_CancelConfirmFormat {
            get {
                return ResourceManager.GetString("Lupus_CancelConfirmFormat", resourceCulture);
            }
        }
        
        public static string Lupus_CancelInversion {
            get {
                return ResourceManager.GetString("Lupus_CancelInversion", resourceCulture);
            }
        }
        
        public static string Lupus_ChooseUniqueName {
            get {
                return ResourceManager.GetString("Lupus_ChooseUniqueName", resourceCulture);
            }
        }
        
        public static string Lupus_ConstraintMode {
            get {
                return ResourceManager.GetString("Lupus_ConstraintMode", resourceCulture);
            }
        }
        
        public static string Lupus_Constraints {
            get {
                return ResourceManager.GetString("Lupus_Constraints", resourceCulture);
            }
        }
        
        public static string Lupus_ConstraintSetup {
            get {
                return ResourceManager.GetString("Lupus_ConstraintSetup", resourceCulture);
            }
        }
        
        public static string Lupus_ConstraintStrength {
            get {
                return ResourceManager.GetString("Lupus_ConstraintStrength", resourceCulture);
            }
        }
        
        public static string Lupus_CopyPath {
            get {
                return ResourceManager.GetString("Lupus_CopyPath", resourceCulture);
            }
        }
        
        public static string Lupus_CurrentIterationTime {
            get {
                return ResourceManager.GetString("Lupus_CurrentIterationTime", resourceCulture);
            }
        }
        
        public static string Lupus_DataMisfitFormat {
            get {
                return ResourceManager.GetString("Lupus_DataMisfitFormat", resourceCulture);
            }
        }
        
        public static string Lupus_DefaultName {
            get {
                return ResourceManager.GetString("Lupus_DefaultName", resourceCulture);
            }
        }
        
        public static string Lupus_ElapsedTime {
            get {
                return ResourceManager.GetString("Lupus_ElapsedTime", resourceCulture);
            }
        }
        
        public static string Lupus_FailedToStart {
            get {
                return ResourceManager.GetString("Lupus_FailedToStart", resourceCulture);
            }
        }
        
        public static string Lupus_GroupDataModels {
            get {
                return ResourceManager.GetString("Lupus_GroupDataModels", resourceCulture);
            }
        }
        
        public static string Lupus_GroupIteration {
            get {
                return ResourceManager.GetString("Lupus_GroupIteration", resourceCulture);
            }
        }
        
        public static string Lupus_GroupLog {
            get {
                return ResourceManager.GetString("Lupus_GroupLog", resourceCulture);
            }
        }
        
        public static string Lupus_GroupMetrics {
            get {
                return ResourceManager.GetString("Lupus_GroupMetrics", resourceCulture);
            }
        }
        
        public static string Lupus_GroupRunFolder {
            get {
                return ResourceManager.GetString("Lupus_GroupRunFolder", resourceCulture);
            }
        }
        
        public static string Lupus_InstrumentNotLicensedFormat {
            get {
                return ResourceManager.GetString("Lupus_InstrumentNotLicensedFormat", resourceCulture);
            }
        }
        
        public static string Lupus_InvalidNameChars {
            get {
                return ResourceManager.GetString("Lupus_InvalidNameChars", resourceCulture);
            }
        }
        
        public static string Lupus_InvalidNameCharsLong {
            get {
                return ResourceManager.GetString("Lupus_InvalidNameCharsLong", resourceCulture);
            }
        }
        
        public static string Lupus_InversionFailedTitle {
            get {
                return ResourceManager.GetString("Lupus_InversionFailedTitle", resourceCulture);
            }
        }
        
        public static string Lupus_InversionName {
            get {
                return ResourceManager.GetString("Lupus_InversionName", resourceCulture);
            }
        }
        
        public static string Lupus_InversionSettings {
            get {
                return ResourceManager.GetString("Lupus_InversionSettings", resourceCulture);
            }
        }
        
        public static string Lupus_InversionSetup {
            get {
                return ResourceManager.GetString("Lupus_InversionSetup", resourceCulture);
            }
        }
        
        public static string Lupus_InversionStatus {
            get {
                return ResourceManager.GetString("Lupus_InversionStatus", resourceCulture);
            }
        }
        
        public static string Lupus_InversionStatusClosingNote {
            get {
                return ResourceManager.GetString("Lupus_InversionStatusClosingNote", resourceCulture);
            }
        }
        
        public static string Lupus_IterationDisplayFormat {
            get {
                return ResourceManager.GetString("Lupus_IterationDisplayFormat", resourceCulture);
            }
        }
        
        public static string Lupus_IterationFormat {
            get {
                return ResourceManager.GetString("Lupus_IterationFormat", resourceCulture);
            }
        }
        
        public static string Lupus_IterTime {
            get {
                return ResourceManager.GetString("Lupus_IterTime", resourceCulture);
            }
        }
        
        public static string Lupus_Line {
            get {
                return ResourceManager.GetString("Lupus_Line", resourceCulture);
            }
        }
        
        public static string Lupus_LineFormat {
            get {
                return ResourceManager.GetString("Lupus_LineFormat", resourceCulture);
            }
        }
        
        public static string Lupus_Lines {
            get {
                return ResourceManager.GetString("Lupus_Lines", resourceCulture);
            }
        }
        
        public static string Lupus_LoadingSetup {
            get {
                return ResourceManager.GetString("Lupus_LoadingSetup", resourceCulture);
            }
        }
        
        public static string Lupus_MetricDataMisfit {
            get {
                return ResourceManager.GetString("Lupus_MetricDataMisfit", resourceCulture);
            }
        }
        
        public static string Lupus_MetricIteration {
            get {
                return ResourceManager.GetString("Lupus_MetricIteration", resourceCulture);
            }
        }
        
        public static string Lupus_MetricLateral {
            get {
                return ResourceManager.GetString("Lupus_MetricLateral", resourceCulture);
            }
        }
        
        public static string Lupus_MetricPrior {
            get {
                return ResourceManager.GetString("Lupus_MetricPrior", resourceCulture);
            }
        }
        
        public static string Lupus_MetricRelativeChange {
            get {
                return ResourceManager.GetString("Lupus_MetricRelativeChange", resourceCulture);
            }
        }
        
        public static string Lupus_MetricTotalAbsolute {
            get {
                return ResourceManager.GetString("Lupus_MetricTotalAbsolute", resourceCulture);
            }
        }
        
        public static string Lupus_MetricVertical {
            get {
                return ResourceManager.GetString("Lupus_MetricVertical", resourceCulture);
            }
        }
        
        public static string Lupus_Miscellaneous {
            get {
                return ResourceManager.GetString("Lupus_Miscellaneous", resourceCulture);
            }
        }
        
        public static string Lupus_Misfit {
            get {
                return ResourceManager.GetString("Lupus_Misfit", resourceCulture);
            }
        }
        
        public static string Lupus_ModelCountFormat {
            get {
                return ResourceManager.GetString("Lupus_ModelCountFormat", resourceCulture);
            }
        }
        
        public static string Lupus_ModelsCountFormat {
            get {
                return ResourceManager.GetString("Lupus_ModelsCountFormat", resourceCulture);
            }
        }
        
        public static string Lupus_Moment {
            get {
                return ResourceManager.GetString("Lupus_Moment", resourceCulture);
            }
        }
        
        public static string Lupus_NA {
            get {
                return ResourceManager.GetString("Lupus_NA", resourceCulture);
            }
        }
        
        public static string Lupus_NameAlreadyExists {
            get {
                return ResourceManager.GetString("Lupus_NameAlreadyExists", resourceCulture);
            }
        }
        
        public static string Lupus_NameRequired {
            get {
                return ResourceManager.GetString("Lupus_NameRequired", resourceCulture);
            }
        }
        
        public static string Lupus_NoLinesAllData {
            get {
                return ResourceManager.GetString("Lupus_NoLinesAllData", resourceCulture);
            }
        }
        
        public static string Lupus_NoLinesAvailable {
            get {
                return ResourceManager.GetString("Lupus_NoLinesAvailable", resourceCulture);
            }
        }
        
        public static string Lupus_NoLinesSelected {
            get {
                return ResourceManager.GetString("Lupus_NoLinesSelected", resourceCulture);
            }
        }
        
        public static string Lupus_OpenFolder {
            get {
                return ResourceManager.GetString("Lupus_OpenFolder", resourceCulture);
            }
        }
        
        public static string Lupus_PathCopied {
            get {
                return ResourceManager.GetString("Lupus_PathCopied", resourceCulture);
            }
        }
        
        public static string Lupus_PercentComplete {
            get {
                return ResourceManager.GetString("Lupus_PercentComplete", resourceCulture);
            }
        }
        
        public static string Lupus_PlotAxisIteration {
            get {
                return ResourceManager.GetString("Lupus_PlotAxisIteration", resourceCulture);
            }
        }
        
        public static string Lupus_PlotSeriesMisfit {
            get {
                return ResourceManager.GetString("Lupus_PlotSeriesMisfit", resourceCulture);
            }
        }
        
        public static string Lupus_PlotTitleMisfit {
            get {
                return ResourceManager.GetString("Lupus_PlotTitleMisfit", resourceCulture);
            }
        }
        
        public static string Lupus_PreviousIterationTime {
            get {
                return ResourceManager.GetString("Lupus_PreviousIterationTime", resourceCulture);
            }
        }
        
        public static string Lupus_PrevIter {
            get {
                return ResourceManager.GetString("Lupus_PrevIter", resourceCulture);
            }
        }
        
        public static string Lupus_ProjectIdNotSet {
            get {
                return ResourceManager.GetString("Lupus_ProjectIdNotSet", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesAutomatic {
            get {
                return ResourceManager.GetString("Lupus_PropertiesAutomatic", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesGeneral {
            get {
                return ResourceManager.GetString("Lupus_PropertiesGeneral", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesInversionName {
            get {
                return ResourceManager.GetString("Lupus_PropertiesInversionName", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesInvertedMoments {
            get {
                return ResourceManager.GetString("Lupus_PropertiesInvertedMoments", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesLateralConstraintAutoScale {
            get {
                return ResourceManager.GetString("Lupus_PropertiesLateralConstraintAutoScale", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesLoadFailed {
            get {
                return ResourceManager.GetString("Lupus_PropertiesLoadFailed", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesLoading {
            get {
                return ResourceManager.GetString("Lupus_PropertiesLoading", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesNoSettings {
            get {
                return ResourceManager.GetString("Lupus_PropertiesNoSettings", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesNotRecorded {
            get {
                return ResourceManager.GetString("Lupus_PropertiesNotRecorded", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesProject {
            get {
                return ResourceManager.GetString("Lupus_PropertiesProject", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesRunNotFound {
            get {
                return ResourceManager.GetString("Lupus_PropertiesRunNotFound", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesSciMaxDistance {
            get {
                return ResourceManager.GetString("Lupus_PropertiesSciMaxDistance", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesStartResistivity {
            get {
                return ResourceManager.GetString("Lupus_PropertiesStartResistivity", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesStartResistivityPerSounding {
            get {
                return ResourceManager.GetString("Lupus_PropertiesStartResistivityPerSounding", resourceCulture);
            }
        }
        
        public static string Lupus_PropertiesTitle {
            get {
                return ResourceManager.GetString("Lupus_PropertiesTitle", resourceCulture);
            }
        }
        
        public static string Lupus_Queued {
            get {
                return ResourceManager.GetString("Lupus_Queued", resourceCulture);
            }
        }
        
        public static string Lupus_RunningIterationFormat {
            get {
                return ResourceManager.GetString("Lupus_RunningIterationFormat", resourceCulture);
            }
        }
        
        public static string Lupus_SectionFormat {
            get {
                return ResourceManager.GetString("Lupus_SectionFormat", resourceCulture);
            }
        }
        
        public static string Lupus_SectionRangeFormat {
            get {
                return ResourceManager.GetString("Lupus_SectionRangeFormat", resourceCulture);
            }
        }
        
        public static string Lupus_SelectAllLines {
            get {
                return ResourceManager.GetString("Lupus_SelectAllLines", resourceCulture);
            }
        }
        
        public static string Lupus_SelectAtLeastOneLine {
            get {
                return ResourceManager.GetString("Lupus_SelectAtLeastOneLine", resourceCulture);
            }
        }
        
        public static string Lupus_SelectByArea {
            get {
                return ResourceManager.GetString("Lupus_SelectByArea", resourceCulture);
            }
        }
        
        public static string Lupus_SelectByLines {
            get {
                return ResourceManager.GetString("Lupus_SelectByLines", resourceCulture);
            }
        }
        
        public static string Lupus_SelectedLinesFormat {
            get {
                return ResourceManager.GetString("Lupus_SelectedLinesFormat", resourceCulture);
            }
        }
        
        public static string Lupus_SelectLinesHeader {
            get {
                return ResourceManager.GetString("Lupus_SelectLinesHeader", resourceCulture);
            }
        }
        
        public static string Lupus_ShowAllSettings {
            get {
                return ResourceManager.GetString("Lupus_ShowAllSettings", resourceCulture);
            }
        }
        
        public static string Lupus_Soundings {
            get {
                return ResourceManager.GetString("Lupus_Soundings", resourceCulture);
            }
        }
        
        public static string Lupus_SoundingsCountFormat {
            get {
                return ResourceManager.GetString("Lupus_SoundingsCountFormat", resourceCulture);
            }
        }
        
        public static string Lupus_SoundingsCountSpaceFormat {
            get {
                return ResourceManager.GetString("Lupus_SoundingsCountSpaceFormat", resourceCulture);
            }
        }
        
        public static string Lupus_StartConductivity_Description {
            get {
                return ResourceManager.GetString("Lupus_StartConductivity_Description", resourceCulture);
            }
        }
        
        public static string Lupus_StartConductivity_DisplayName {
            get {
                return ResourceManager.GetString("Lupus_StartConductivity_DisplayName", resourceCulture);
            }
        }
        
        public static string Lupus_Starting {
            get {
                return ResourceManager.GetString("Lupus_Starting", resourceCulture);
            }
        }
        
        public static string Lupus_StartInversion {
            get {
                return ResourceManager.GetString("Lupus_StartInversion", resourceCulture);
            }
        }
        
        public static string Lupus_StartModel {
            get {
                return ResourceManager.GetString("Lupus_StartModel", resourceCulture);
            }
        }
        
        public static string Lupus_StatusCanceled {
            get {
                return ResourceManager.GetString("Lupus_StatusCanceled", resourceCulture);
            }
        }
        
        public static string Lupus_StatusCancelledMsg {
            get {
                return ResourceManager.GetString("Lupus_StatusCancelledMsg", resourceCulture);
            }
        }
        
        public static string Lupus_StatusCompleted {
            get {
                return ResourceManager.GetString("Lupus_StatusCompleted", resourceCulture);
            }
        }
        
        public static string Lupus_StatusCompletedMsg {
            get {
                return ResourceManager.GetString("Lupus_StatusCompletedMsg", resourceCulture);
            }
        }
        
        public static string Lupus_StatusFailed {
            get {
                return ResourceManager.GetString("Lupus_StatusFailed", resourceCulture);
            }
        }
        
        public static string Lupus_StatusFailedMsg {
            get {
                return ResourceManager.GetString("Lupus_StatusFailedMsg", resourceCulture);
            }
        }
        
        public static string Lupus_StatusFinishing {
            get {
                return ResourceManager.GetString("Lupus_StatusFinishing", resourceCulture);
            }
        }
        
        public static string Lupus_StatusInitializing {
            get {
                return ResourceManager.GetString("Lupus_StatusInitializing", resourceCulture);
            }
        }
        
        public static string Lupus_StatusQueued {
            get {
                return ResourceManager.GetString("Lupus_StatusQueued", resourceCulture);
            }
        }
        
        public static string Lupus_StatusReadingProgress {
            get {
                return ResourceManager.GetString("Lupus_StatusReadingProgress", resourceCulture);
            }
        }
        
        public static string Lupus_StatusRunning {
            get {
                return ResourceManager.GetString("Lupus_StatusRunning", resourceCulture);
            }
        }
        
        public static string Lupus_StatusStarting {
            get {
                return ResourceManager.GetString("Lupus_StatusStarting", resourceCulture);
            }
        }
        
        public static string Lupus_StatusWaiting {
            get {
                return ResourceManager.GetString("Lupus_StatusWaiting", resourceCulture);
            }
        }
        
        public static string Lupus_StatusWaitingMsg {
            get {
                return ResourceManager.GetString("Lupus_StatusWaitingMsg", resourceCulture);
            }
        }
        
        public static string Lupus_TimerDash {
            get {
                return ResourceManager.GetString("Lupus_TimerDash", resourceCulture);
            }
        }
        
        public static string Lupus_Total {
            get {
                return ResourceManager.GetString("Lupus_Total", resourceCulture);
            }
        }
        
        public static string Lupus_TotalInversionTime {
            get {
                return ResourceManager.GetString("Lupus_TotalInversionTime", resourceCulture);
            }
        }
        
        public static string LupusInversion_SoundingsUnit {
            get {
                return ResourceManager.GetString("LupusInversion_SoundingsUnit", resourceCulture);
            }
        }
        
        public static string MainWindow_AllUndocked {
            get {
                return ResourceManager.GetString("MainWindow_AllUndocked", resourceCulture);
            }
        }
        
        public static string MainWindow_DatabaseLoadedStatus {
            get {
                return ResourceManager.GetString("MainWindow_DatabaseLoadedStatus", resourceCulture);
            }
        }
        
        public static string MainWindow_OpeningDatabase {
            get {
                return ResourceManager.GetString("MainWindow_OpeningDatabase", resourceCulture);
            }
        }
        
        public static string MainWindow_ResetLayoutHint {
            get {
                return ResourceManager.GetString("MainWindow_ResetLayoutHint", resourceCulture);
            }
        }
        
        public static string MainWindow_ResetLayoutTooltip {
            get {
                return ResourceManager.GetString("MainWindow_ResetLayoutTooltip", resourceCulture);
            }
        }
        
        public static string MainWindow_SettingsTooltip {
            get {
                return ResourceManager.GetString("MainWindow_SettingsTooltip", resourceCulture);
            }
        }
        
        public static string MainWindow_Title {
            get {
                return ResourceManager.GetString("MainWindow_Title", resourceCulture);
            }
        }
        
        public static string Map_AddBasemapPrompt {
            get {
                return ResourceManager.GetString("Map_AddBasemapPrompt", resourceCulture);
            }
        }
        
        public static string Map_AddingLayer {
            get {
                return ResourceManager.GetString("Map_AddingLayer", resourceCulture);
            }
        }
        
        public static string Map_ConfigureBasemaps {
            get {
                return ResourceManager.GetString("Map_ConfigureBasemaps", resourceCulture);
            }
        }
    }
}
