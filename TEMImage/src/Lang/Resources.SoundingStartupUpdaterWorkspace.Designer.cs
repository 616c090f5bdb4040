namespace TEMImage.Lang {
    public partial class Resources {
        
        public static string Settings_StdFilterSettings_Maximum_Description {
            get {
                return ResourceManager.GetString("Settings_StdFilterSettings_Maximum_Description", resourceCulture);
            }
        }
        
        public static string Settings_StdFilterSettings_Maximum_DisplayName {
            get {
                return ResourceManager.GetString("Settings_StdFilterSettings_Maximum_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_ThemePreference_Dark {
            get {
                return ResourceManager.GetString("Settings_ThemePreference_Dark", resourceCulture);
            }
        }
        
        public static string Settings_ThemePreference_Light {
            get {
                return ResourceManager.GetString("Settings_ThemePreference_Light", resourceCulture);
            }
        }
        
        public static string Settings_ThemePreference_System {
            get {
                return ResourceManager.GetString("Settings_ThemePreference_System", resourceCulture);
            }
        }
        
        public static string Settings_ToggleOff {
            get {
                return ResourceManager.GetString("Settings_ToggleOff", resourceCulture);
            }
        }
        
        public static string Settings_ToggleOn {
            get {
                return ResourceManager.GetString("Settings_ToggleOn", resourceCulture);
            }
        }
        
        public static string Settings_TxFilterSettings_Enabled_Description {
            get {
                return ResourceManager.GetString("Settings_TxFilterSettings_Enabled_Description", resourceCulture);
            }
        }
        
        public static string Settings_TxFilterSettings_Enabled_DisplayName {
            get {
                return ResourceManager.GetString("Settings_TxFilterSettings_Enabled_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_TxFilterSettings_Tolerance_Description {
            get {
                return ResourceManager.GetString("Settings_TxFilterSettings_Tolerance_Description", resourceCulture);
            }
        }
        
        public static string Settings_TxFilterSettings_Tolerance_DisplayName {
            get {
                return ResourceManager.GetString("Settings_TxFilterSettings_Tolerance_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_ValidationErrorsWarning {
            get {
                return ResourceManager.GetString("Settings_ValidationErrorsWarning", resourceCulture);
            }
        }
        
        public static string Settings_ValueMode_Auto {
            get {
                return ResourceManager.GetString("Settings_ValueMode_Auto", resourceCulture);
            }
        }
        
        public static string Settings_ValueMode_Manual {
            get {
                return ResourceManager.GetString("Settings_ValueMode_Manual", resourceCulture);
            }
        }
        
        public static string Settings_WindowTitle {
            get {
                return ResourceManager.GetString("Settings_WindowTitle", resourceCulture);
            }
        }
        
        public static string Settings_WorkspaceSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_WorkspaceSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_Apply {
            get {
                return ResourceManager.GetString("SingleSoundingView_Apply", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_ConductivityAxisLimitsTitle {
            get {
                return ResourceManager.GetString("SingleSoundingView_ConductivityAxisLimitsTitle", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_ConductivityModel {
            get {
                return ResourceManager.GetString("SingleSoundingView_ConductivityModel", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_DepthAxisLimitsTitle {
            get {
                return ResourceManager.GetString("SingleSoundingView_DepthAxisLimitsTitle", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_GpsPosition {
            get {
                return ResourceManager.GetString("SingleSoundingView_GpsPosition", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_GpsUnitsHint {
            get {
                return ResourceManager.GetString("SingleSoundingView_GpsUnitsHint", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_InversionNone {
            get {
                return ResourceManager.GetString("SingleSoundingView_InversionNone", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_Latitude {
            get {
                return ResourceManager.GetString("SingleSoundingView_Latitude", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_LockAxes {
            get {
                return ResourceManager.GetString("SingleSoundingView_LockAxes", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_Longitude {
            get {
                return ResourceManager.GetString("SingleSoundingView_Longitude", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_ModelHint {
            get {
                return ResourceManager.GetString("SingleSoundingView_ModelHint", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_MultiFileHint {
            get {
                return ResourceManager.GetString("SingleSoundingView_MultiFileHint", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_NextLine {
            get {
                return ResourceManager.GetString("SingleSoundingView_NextLine", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_NextSection {
            get {
                return ResourceManager.GetString("SingleSoundingView_NextSection", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_NoLinesHint {
            get {
                return ResourceManager.GetString("SingleSoundingView_NoLinesHint", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_NoModelForStation {
            get {
                return ResourceManager.GetString("SingleSoundingView_NoModelForStation", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_PreviousLine {
            get {
                return ResourceManager.GetString("SingleSoundingView_PreviousLine", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_PreviousSection {
            get {
                return ResourceManager.GetString("SingleSoundingView_PreviousSection", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_ResetWarning {
            get {
                return ResourceManager.GetString("SingleSoundingView_ResetWarning", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_ResistivityAxisLimitsTitle {
            get {
                return ResourceManager.GetString("SingleSoundingView_ResistivityAxisLimitsTitle", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_ResistivityModel {
            get {
                return ResourceManager.GetString("SingleSoundingView_ResistivityModel", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_SelectInversionPlaceholder {
            get {
                return ResourceManager.GetString("SingleSoundingView_SelectInversionPlaceholder", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_SelectLine {
            get {
                return ResourceManager.GetString("SingleSoundingView_SelectLine", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_SelectLinePlaceholder {
            get {
                return ResourceManager.GetString("SingleSoundingView_SelectLinePlaceholder", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_SelectSection {
            get {
                return ResourceManager.GetString("SingleSoundingView_SelectSection", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_SelectSectionPlaceholder {
            get {
                return ResourceManager.GetString("SingleSoundingView_SelectSectionPlaceholder", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_SourceFile {
            get {
                return ResourceManager.GetString("SingleSoundingView_SourceFile", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_Stations {
            get {
                return ResourceManager.GetString("SingleSoundingView_Stations", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_UndoAll {
            get {
                return ResourceManager.GetString("SingleSoundingView_UndoAll", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_UndoAllIntervalIntroFormat {
            get {
                return ResourceManager.GetString("SingleSoundingView_UndoAllIntervalIntroFormat", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_UndoAllIntroFormat {
            get {
                return ResourceManager.GetString("SingleSoundingView_UndoAllIntroFormat", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_UndoAllInversionsFormat {
            get {
                return ResourceManager.GetString("SingleSoundingView_UndoAllInversionsFormat", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_UndoAllTitle {
            get {
                return ResourceManager.GetString("SingleSoundingView_UndoAllTitle", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_UndoLineFormat {
            get {
                return ResourceManager.GetString("SingleSoundingView_UndoLineFormat", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_WindowTitleFormat {
            get {
                return ResourceManager.GetString("SingleSoundingView_WindowTitleFormat", resourceCulture);
            }
        }
        
        public static string SingleSoundingView_ZoomToStation {
            get {
                return ResourceManager.GetString("SingleSoundingView_ZoomToStation", resourceCulture);
            }
        }
        
        public static string Skip {
            get {
                return ResourceManager.GetString("Skip", resourceCulture);
            }
        }
        
        public static string SkipAll {
            get {
                return ResourceManager.GetString("SkipAll", resourceCulture);
            }
        }
        
        public static string SoundingPlot_DataSourceInputData {
            get {
                return ResourceManager.GetString("SoundingPlot_DataSourceInputData", resourceCulture);
            }
        }
        
        public static string SoundingPlot_DataSourceStationData {
            get {
                return ResourceManager.GetString("SoundingPlot_DataSourceStationData", resourceCulture);
            }
        }
        
        public static string SoundingPlot_DbdtAxis {
            get {
                return ResourceManager.GetString("SoundingPlot_DbdtAxis", resourceCulture);
            }
        }
        
        public static string SoundingPlot_DbdtAxisLimits {
            get {
                return ResourceManager.GetString("SoundingPlot_DbdtAxisLimits", resourceCulture);
            }
        }
        
        public static string SoundingPlot_EmptyFormat {
            get {
                return ResourceManager.GetString("SoundingPlot_EmptyFormat", resourceCulture);
            }
        }
        
        public static string SoundingPlot_ExpressionHint {
            get {
                return ResourceManager.GetString("SoundingPlot_ExpressionHint", resourceCulture);
            }
        }
        
        public static string SoundingPlot_GateTimeAxisLimits {
            get {
                return ResourceManager.GetString("SoundingPlot_GateTimeAxisLimits", resourceCulture);
            }
        }
        
        public static string SoundingPlot_High {
            get {
                return ResourceManager.GetString("SoundingPlot_High", resourceCulture);
            }
        }
        
        public static string SoundingPlot_HighMoment {
            get {
                return ResourceManager.GetString("SoundingPlot_HighMoment", resourceCulture);
            }
        }
        
        public static string SoundingPlot_Low {
            get {
                return ResourceManager.GetString("SoundingPlot_Low", resourceCulture);
            }
        }
        
        public static string SoundingPlot_LowMoment {
            get {
                return ResourceManager.GetString("SoundingPlot_LowMoment", resourceCulture);
            }
        }
        
        public static string SoundingPlot_MaxGateTime {
            get {
                return ResourceManager.GetString("SoundingPlot_MaxGateTime", resourceCulture);
            }
        }
        
        public static string SoundingPlot_Maximum {
            get {
                return ResourceManager.GetString("SoundingPlot_Maximum", resourceCulture);
            }
        }
        
        public static string SoundingPlot_MinGateTime {
            get {
                return ResourceManager.GetString("SoundingPlot_MinGateTime", resourceCulture);
            }
        }
        
        public static string SoundingPlot_Minimum {
            get {
                return ResourceManager.GetString("SoundingPlot_Minimum", resourceCulture);
            }
        }
        
        public static string SoundingPlot_ModelFitSubtitle {
            get {
                return ResourceManager.GetString("SoundingPlot_ModelFitSubtitle", resourceCulture);
            }
        }
        
        public static string SoundingPlot_NoModelFit {
            get {
                return ResourceManager.GetString("SoundingPlot_NoModelFit", resourceCulture);
            }
        }
        
        public static string SoundingPlot_PointsSummaryFormat {
            get {
                return ResourceManager.GetString("SoundingPlot_PointsSummaryFormat", resourceCulture);
            }
        }
        
        public static string SoundingPlot_RawSoundingsFormat {
            get {
                return ResourceManager.GetString("SoundingPlot_RawSoundingsFormat", resourceCulture);
            }
        }
        
        public static string SoundingPlot_RefreshFailed {
            get {
                return ResourceManager.GetString("SoundingPlot_RefreshFailed", resourceCulture);
            }
        }
        
        public static string SoundingPlot_RefreshFailedFormat {
            get {
                return ResourceManager.GetString("SoundingPlot_RefreshFailedFormat", resourceCulture);
            }
        }
        
        public static string SoundingPlot_RenderingDetailFormat {
            get {
                return ResourceManager.GetString("SoundingPlot_RenderingDetailFormat", resourceCulture);
            }
        }
        
        public static string SoundingPlot_RenderingProgressFormat {
            get {
                return ResourceManager.GetString("SoundingPlot_RenderingProgressFormat", resourceCulture);
            }
        }
        
        public static string SoundingPlot_RhoA {
            get {
                return ResourceManager.GetString("SoundingPlot_RhoA", resourceCulture);
            }
        }
        
        public static string SoundingPlot_RhoAAxis {
            get {
                return ResourceManager.GetString("SoundingPlot_RhoAAxis", resourceCulture);
            }
        }
        
        public static string SoundingPlot_RhoAAxisLimits {
            get {
                return ResourceManager.GetString("SoundingPlot_RhoAAxisLimits", resourceCulture);
            }
        }
        
        public static string SoundingPlot_StationsFormat {
            get {
                return ResourceManager.GetString("SoundingPlot_StationsFormat", resourceCulture);
            }
        }
        
        public static string SoundingPlot_TimeAxis {
            get {
                return ResourceManager.GetString("SoundingPlot_TimeAxis", resourceCulture);
            }
        }
        
        public static string SoundingPlot_Title {
            get {
                return ResourceManager.GetString("SoundingPlot_Title", resourceCulture);
            }
        }
        
        public static string Startup_AllowedUpdateMessage {
            get {
                return ResourceManager.GetString("Startup_AllowedUpdateMessage", resourceCulture);
            }
        }
        
        public static string Startup_AllSystemsOperational {
            get {
                return ResourceManager.GetString("Startup_AllSystemsOperational", resourceCulture);
            }
        }
        
        public static string Startup_BrowseForFile {
            get {
                return ResourceManager.GetString("Startup_BrowseForFile", resourceCulture);
            }
        }
        
        public static string Startup_CheckForUpdates {
            get {
                return ResourceManager.GetString("Startup_CheckForUpdates", resourceCulture);
            }
        }
        
        public static string Startup_ContactSales {
            get {
                return ResourceManager.GetString("Startup_ContactSales", resourceCulture);
            }
        }
        
        public static string Startup_CreateHere {
            get {
                return ResourceManager.GetString("Startup_CreateHere", resourceCulture);
            }
        }
        
        public static string Startup_CreateNewDatabase {
            get {
                return ResourceManager.GetString("Startup_CreateNewDatabase", resourceCulture);
            }
        }
        
        public static string Startup_DatabaseCreatedImportPrompt {
            get {
                return ResourceManager.GetString("Startup_DatabaseCreatedImportPrompt", resourceCulture);
            }
        }
        
        public static string Startup_DatabaseCreatedTitle {
            get {
                return ResourceManager.GetString("Startup_DatabaseCreatedTitle", resourceCulture);
            }
        }
        
        public static string Startup_DatabaseNotFoundMessage {
            get {
                return ResourceManager.GetString("Startup_DatabaseNotFoundMessage", resourceCulture);
            }
        }
        
        public static string Startup_DatabaseNotFoundTitle {
            get {
                return ResourceManager.GetString("Startup_DatabaseNotFoundTitle", resourceCulture);
            }
        }
        
        public static string Startup_Documentation {
            get {
                return ResourceManager.GetString("Startup_Documentation", resourceCulture);
            }
        }
        
        public static string Startup_HeaderSubtitle {
            get {
                return ResourceManager.GetString("Startup_HeaderSubtitle", resourceCulture);
            }
        }
        
        public static string Startup_ImportData {
            get {
                return ResourceManager.GetString("Startup_ImportData", resourceCulture);
            }
        }
        
        public static string Startup_ImportDataDescription {
            get {
                return ResourceManager.GetString("Startup_ImportDataDescription", resourceCulture);
            }
        }
        
        public static string Startup_LicenseActive {
            get {
                return ResourceManager.GetString("Startup_LicenseActive", resourceCulture);
            }
        }
        
        public static string Startup_LicensedToFormat {
            get {
                return ResourceManager.GetString("Startup_LicensedToFormat", resourceCulture);
            }
        }
        
        public static string Startup_LicensedToLabel {
            get {
                return ResourceManager.GetString("Startup_LicensedToLabel", resourceCulture);
            }
        }
        
        public static string Startup_LicenseInactive {
            get {
                return ResourceManager.GetString("Startup_LicenseInactive", resourceCulture);
            }
        }
        
        public static string Startup_LicenseInfo {
            get {
                return ResourceManager.GetString("Startup_LicenseInfo", resourceCulture);
            }
        }
        
        public static string Startup_LicenseInfoDescription {
            get {
                return ResourceManager.GetString("Startup_LicenseInfoDescription", resourceCulture);
            }
        }
        
        public static string Startup_LicenseUpgradeRequiredStatusText {
            get {
                return ResourceManager.GetString("Startup_LicenseUpgradeRequiredStatusText", resourceCulture);
            }
        }
        
        public static string Startup_NewDatabase {
            get {
                return ResourceManager.GetString("Startup_NewDatabase", resourceCulture);
            }
        }
        
        public static string Startup_NewDatabaseDescription {
            get {
                return ResourceManager.GetString("Startup_NewDatabaseDescription", resourceCulture);
            }
        }
        
        public static string Startup_NoRecentDatabases {
            get {
                return ResourceManager.GetString("Startup_NoRecentDatabases", resourceCulture);
            }
        }
        
        public static string Startup_OpenDatabase {
            get {
                return ResourceManager.GetString("Startup_OpenDatabase", resourceCulture);
            }
        }
        
        public static string Startup_OpenDatabaseDescription {
            get {
                return ResourceManager.GetString("Startup_OpenDatabaseDescription", resourceCulture);
            }
        }
        
        public static string Startup_PrimaryDescription {
            get {
                return ResourceManager.GetString("Startup_PrimaryDescription", resourceCulture);
            }
        }
        
        public static string Startup_PrimaryPrompt {
            get {
                return ResourceManager.GetString("Startup_PrimaryPrompt", resourceCulture);
            }
        }
        
        public static string Startup_RecentDatabases {
            get {
                return ResourceManager.GetString("Startup_RecentDatabases", resourceCulture);
            }
        }
        
        public static string Startup_ReleaseNotesTitle {
            get {
                return ResourceManager.GetString("Startup_ReleaseNotesTitle", resourceCulture);
            }
        }
        
        public static string Startup_RemoveFromList {
            get {
                return ResourceManager.GetString("Startup_RemoveFromList", resourceCulture);
            }
        }
        
        public static string Startup_Resources {
            get {
                return ResourceManager.GetString("Startup_Resources", resourceCulture);
            }
        }
        
        public static string Startup_Settings {
            get {
                return ResourceManager.GetString("Startup_Settings", resourceCulture);
            }
        }
        
        public static string Startup_ShowLess {
            get {
                return ResourceManager.GetString("Startup_ShowLess", resourceCulture);
            }
        }
        
        public static string Startup_Support {
            get {
                return ResourceManager.GetString("Startup_Support", resourceCulture);
            }
        }
        
        public static string Startup_SystemStatus {
            get {
                return ResourceManager.GetString("Startup_SystemStatus", resourceCulture);
            }
        }
        
        public static string Startup_Unknown {
            get {
                return ResourceManager.GetString("Startup_Unknown", resourceCulture);
            }
        }
        
        public static string Startup_UnknownCustomer {
            get {
                return ResourceManager.GetString("Startup_UnknownCustomer", resourceCulture);
            }
        }
        
        public static string Startup_UnsupportedUpdateMessage {
            get {
                return ResourceManager.GetString("Startup_UnsupportedUpdateMessage", resourceCulture);
            }
        }
        
        public static string Startup_UnsupportedUpdateTitle {
            get {
                return ResourceManager.GetString("Startup_UnsupportedUpdateTitle", resourceCulture);
            }
        }
        
        public static string Startup_UserGuide {
            get {
                return ResourceManager.GetString("Startup_UserGuide", resourceCulture);
            }
        }
        
        public static string Startup_UserGuideUrl {
            get {
                return ResourceManager.GetString("Startup_UserGuideUrl", resourceCulture);
            }
        }
        
        public static string Startup_ValidUntilFormat {
            get {
                return ResourceManager.GetString("Startup_ValidUntilFormat", resourceCulture);
            }
        }
        
        public static string Startup_ValidUntilLabel {
            get {
                return ResourceManager.GetString("Startup_ValidUntilLabel", resourceCulture);
            }
        }
        
        public static string Startup_VersionFormat {
            get {
                return ResourceManager.GetString("Startup_VersionFormat", resourceCulture);
            }
        }
        
        public static string Startup_VersionLabel {
            get {
                return ResourceManager.GetString("Startup_VersionLabel", resourceCulture);
            }
        }
        
        public static string Startup_VersionLineFormat {
            get {
                return ResourceManager.GetString("Startup_VersionLineFormat", resourceCulture);
            }
        }
        
        public static string Startup_ViewAll {
            get {
                return ResourceManager.GetString("Startup_ViewAll", resourceCulture);
            }
        }
        
        public static string Startup_WelcomeBack {
            get {
                return ResourceManager.GetString("Startup_WelcomeBack", resourceCulture);
            }
        }
        
        public static string Startup_WindowTitle {
            get {
                return ResourceManager.GetString("Startup_WindowTitle", resourceCulture);
            }
        }
        
        public static string TargetCurrent_HighMoment {
            get {
                return ResourceManager.GetString("TargetCurrent_HighMoment", resourceCulture);
            }
        }
        
        public static string TargetCurrent_LowMoment {
            get {
                return ResourceManager.GetString("TargetCurrent_LowMoment", resourceCulture);
            }
        }
        
        public static string TargetCurrent_Title {
            get {
                return ResourceManager.GetString("TargetCurrent_Title", resourceCulture);
            }
        }
        
        public static string ThirdPartyLicenses_LoadError {
            get {
                return ResourceManager.GetString("ThirdPartyLicenses_LoadError", resourceCulture);
            }
        }
        
        public static string Updater_AppliedOnRestartStatusText {
            get {
                return ResourceManager.GetString("Updater_AppliedOnRestartStatusText", resourceCulture);
            }
        }
        
        public static string Updater_ApplyingStatusText {
            get {
                return ResourceManager.GetString("Updater_ApplyingStatusText", resourceCulture);
            }
        }
        
        public static string Updater_CheckForUpdateButton {
            get {
                return ResourceManager.GetString("Updater_CheckForUpdateButton", resourceCulture);
            }
        }
        
        public static string Updater_CheckingStatusText {
            get {
                return ResourceManager.GetString("Updater_CheckingStatusText", resourceCulture);
            }
        }
        
        public static string Updater_CurrentReleaseBadge {
            get {
                return ResourceManager.GetString("Updater_CurrentReleaseBadge", resourceCulture);
            }
        }
        
        public static string Updater_CurrentVersionText {
            get {
                return ResourceManager.GetString("Updater_CurrentVersionText", resourceCulture);
            }
        }
        
        public static string Updater_DialogTitle {
            get {
                return ResourceManager.GetString("Updater_DialogTitle", resourceCulture);
            }
        }
        
        public static string Updater_DownloadingStatusText {
            get {
                return ResourceManager.GetString("Updater_DownloadingStatusText", resourceCulture);
            }
        }
        
        public static string Updater_InstallFailedMessage {
            get {
                return ResourceManager.GetString("Updater_InstallFailedMessage", resourceCulture);
            }
        }
        
        public static string Updater_LatestAllowedReleaseBadge {
            get {
                return ResourceManager.GetString("Updater_LatestAllowedReleaseBadge", resourceCulture);
            }
        }
        
        public static string Updater_LatestAvailableVersionText {
            get {
                return ResourceManager.GetString("Updater_LatestAvailableVersionText", resourceCulture);
            }
        }
        
        public static string Updater_LatestPublishedVersionText {
            get {
                return ResourceManager.GetString("Updater_LatestPublishedVersionText", resourceCulture);
            }
        }
        
        public static string Updater_LatestVersionText {
            get {
                return ResourceManager.GetString("Updater_LatestVersionText", resourceCulture);
            }
        }
        
        public static string Updater_LicenseUpgradeRequiredMessage {
            get {
                return ResourceManager.GetString("Updater_LicenseUpgradeRequiredMessage", resourceCulture);
            }
        }
        
        public static string Updater_LicenseUpgradeRequiredTitle {
            get {
                return ResourceManager.GetString("Updater_LicenseUpgradeRequiredTitle", resourceCulture);
            }
        }
        
        public static string Updater_NextReleaseToolTip {
            get {
                return ResourceManager.GetString("Updater_NextReleaseToolTip", resourceCulture);
            }
        }
        
        public static string Updater_NoReleaseNotesText {
            get {
                return ResourceManager.GetString("Updater_NoReleaseNotesText", resourceCulture);
            }
        }
        
        public static string Updater_NotLicensedReleaseBadge {
            get {
                return ResourceManager.GetString("Updater_NotLicensedReleaseBadge", resourceCulture);
            }
        }
        
        public static string Updater_PreviousReleaseToolTip {
            get {
                return ResourceManager.GetString("Updater_PreviousReleaseToolTip", resourceCulture);
            }
        }
        
        public static string Updater_UpdateAvailable {
            get {
                return ResourceManager.GetString("Updater_UpdateAvailable", resourceCulture);
            }
        }
        
        public static string Updater_UpdateCheckFailedMessage {
            get {
                return ResourceManager.GetString("Updater_UpdateCheckFailedMessage", resourceCulture);
            }
        }
        
        public static string Updater_UpdateCheckFailedStatusText {
            get {
                return ResourceManager.GetString("Updater_UpdateCheckFailedStatusText", resourceCulture);
            }
        }
        
        public static string Updater_UpdateDecisionMessage {
            get {
                return ResourceManager.GetString("Updater_UpdateDecisionMessage", resourceCulture);
            }
        }
        
        public static string Updater_UpdateNowButton {
            get {
                return ResourceManager.GetString("Updater_UpdateNowButton", resourceCulture);
            }
        }
        
        public static string Updater_UpdateOnExitButton {
            get {
                return ResourceManager.GetString("Updater_UpdateOnExitButton", resourceCulture);
            }
        }
        
        public static string Updater_UpToDateStatusText {
            get {
                return ResourceManager.GetString("Updater_UpToDateStatusText", resourceCulture);
            }
        }
        
        public static string Updater_VersionFallbackText {
            get {
                return ResourceManager.GetString("Updater_VersionFallbackText", resourceCulture);
            }
        }
        
        public static string Updater_VersionText {
            get {
                return ResourceManager.GetString("Updater_VersionText", resourceCulture);
            }
        }
        
        public static string Welcome_AppName {
            get {
                return ResourceManager.GetString("Welcome_AppName", resourceCulture);
            }
        }
        
        public static string Welcome_CreateNewDatabase {
            get {
                return ResourceManager.GetString("Welcome_CreateNewDatabase", resourceCulture);
            }
        }
        
        public static string Welcome_Dismiss {
            get {
                return ResourceManager.GetString("Welcome_Dismiss", resourceCulture);
            }
        }
        
        public static string Welcome_ImportProjectData {
            get {
                return ResourceManager.GetString("Welcome_ImportProjectData", resourceCulture);
            }
        }
        
        public static string Welcome_NoDatabaseMessage {
            get {
                return ResourceManager.GetString("Welcome_NoDatabaseMessage", resourceCulture);
            }
        }
        
        public static string Welcome_NoRecentDatabases {
            get {
                return ResourceManager.GetString("Welcome_NoRecentDatabases", resourceCulture);
            }
        }
        
        public static string Welcome_RecentDatabases {
            get {
                return ResourceManager.GetString("Welcome_RecentDatabases", resourceCulture);
            }
        }
        
        public static string Welcome_Title {
            get {
                return ResourceManager.GetString("Welcome_Title", resourceCulture);
            }
        }
        
        public static string Workspace_CreateDialogTitle {
            get {
                return ResourceManager.GetString("Workspace_CreateDialogTitle", resourceCulture);
            }
        }
        
        public static string Workspace_FailedToCreateMessage {
            get {
                return ResourceManager.GetString("Workspace_FailedToCreateMessage", resourceCulture);
            }
        }
        
        public static string Workspace_FailedToCreateTitle {
            get {
                return ResourceManager.GetString("Workspace_FailedToCreateTitle", resourceCulture);
            }
        }
        
        public static string Workspace_FailedToOpenMessage {
            get {
                return ResourceManager.GetString("Workspace_FailedToOpenMessage", resourceCulture);
            }
        }
        
        public static string Workspace_FailedToOpenTitle {
            get {
                return ResourceManager.GetString("Workspace_FailedToOpenTitle", resourceCulture);
            }
        }
        
        public static string Workspace_FileExistsMessage {
            get {
                return ResourceManager.GetString("Workspace_FileExistsMessage", resourceCulture);
            }
        }
        
        public static string Workspace_FileExistsTitle {
            get {
                return ResourceManager.GetString("Workspace_FileExistsTitle", resourceCulture);
            }
        }
        
        public static string Workspace_FileTypeName {
            get {
                return ResourceManager.GetString("Workspace_FileTypeName", resourceCulture);
            }
        }
        
        public static string Workspace_LegacyImportConfirm {
            get {
                return ResourceManager.GetString("Workspace_LegacyImportConfirm", resourceCulture);
            }
        }
        
        public static string Workspace_LegacyImportMessage {
            get {
                return ResourceManager.GetString("Workspace_LegacyImportMessage", resourceCulture);
            }
        }
        
        public static string Workspace_LegacyImportTitle {
            get {
                return ResourceManager.GetString("Workspace_LegacyImportTitle", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationComplete {
            get {
                return ResourceManager.GetString("Workspace_MigrationComplete", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationContinue {
            get {
                return ResourceManager.GetString("Workspace_MigrationContinue", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationCreatingProject {
            get {
                return ResourceManager.GetString("Workspace_MigrationCreatingProject", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationCreatingWorkspace {
            get {
                return ResourceManager.GetString("Workspace_MigrationCreatingWorkspace", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationDidNotComplete {
            get {
                return ResourceManager.GetString("Workspace_MigrationDidNotComplete", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationFailed {
            get {
                return ResourceManager.GetString("Workspace_MigrationFailed", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationFilteringRaw {
            get {
                return ResourceManager.GetString("Workspace_MigrationFilteringRaw", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationFilteringStations {
            get {
                return ResourceManager.GetString("Workspace_MigrationFilteringStations", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationImportingInversion {
            get {
                return ResourceManager.GetString("Workspace_MigrationImportingInversion", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationImportingProtocol {
            get {
                return ResourceManager.GetString("Workspace_MigrationImportingProtocol", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationImportingRawData {
            get {
                return ResourceManager.GetString("Workspace_MigrationImportingRawData", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationNeededMessage {
            get {
                return ResourceManager.GetString("Workspace_MigrationNeededMessage", resourceCulture);
            }
        }
        
        public static string Workspace_MigrationNeededTitle {
            get {
                return ResourceManager.GetString("Workspace_MigrationNeededTitle", resourceCulture);
            }
        }
    }
}
