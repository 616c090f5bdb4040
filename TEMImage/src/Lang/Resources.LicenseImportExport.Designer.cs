namespace TEMImage.Lang {
    public partial class Resources {

        public static string Generic_ErrorMessage {
            get {
                return ResourceManager.GetString("Generic_ErrorMessage", resourceCulture);
            }
        }

        public static string Error_UnsupportedMoment {
            get {
                return ResourceManager.GetString("Error_UnsupportedMoment", resourceCulture);
            }
        }
        
        public static string Error_ThemeResourceNull {
            get {
                return ResourceManager.GetString("Error_ThemeResourceNull", resourceCulture);
            }
        }

        public static string Error_HeatmapGridEmpty {
            get {
                return ResourceManager.GetString("Error_HeatmapGridEmpty", resourceCulture);
            }
        }

        public static string Error_HeatmapNoEpsg {
            get {
                return ResourceManager.GetString("Error_HeatmapNoEpsg", resourceCulture);
            }
        }

        public static string Error_HeatmapWarpFailed {
            get {
                return ResourceManager.GetString("Error_HeatmapWarpFailed", resourceCulture);
            }
        }

        public static string Error_HeatmapInvalidDimensions {
            get {
                return ResourceManager.GetString("Error_HeatmapInvalidDimensions", resourceCulture);
            }
        }
        
        public static string Error_HeatmapBadExtent {
            get {
                return ResourceManager.GetString("Error_HeatmapBadExtent", resourceCulture);
            }
        }

        public static string License_UnsupportedInstrument {
            get {
                return ResourceManager.GetString("License_UnsupportedInstrument", resourceCulture);
            }
        }

        public static string License_CheckinButton {
            get {
                return ResourceManager.GetString("License_CheckinButton", resourceCulture);
            }
        }

        public static string License_DialogTitle {
            get {
                return ResourceManager.GetString("License_DialogTitle", resourceCulture);
            }
        }

        public static string License_DetailsHeader {
            get {
                return ResourceManager.GetString("License_DetailsHeader", resourceCulture);
            }
        }

        public static string License_CheckoutButton {
            get {
                return ResourceManager.GetString("License_CheckoutButton", resourceCulture);
            }
        }

        public static string License_DetailIdentifier {
            get {
                return ResourceManager.GetString("License_DetailIdentifier", resourceCulture);
            }
        }

        public static string License_DetailType {
            get {
                return ResourceManager.GetString("License_DetailType", resourceCulture);
            }
        }

        public static string License_StatusCheckedIn {
            get {
                return ResourceManager.GetString("License_StatusCheckedIn", resourceCulture);
            }
        }

        public static string License_StatusCheckedOut {
            get {
                return ResourceManager.GetString("License_StatusCheckedOut", resourceCulture);
            }
        }

        public static string License_StatusExpired {
            get {
                return ResourceManager.GetString("License_StatusExpired", resourceCulture);
            }
        }

        public static string License_StatusInvalid {
            get {
                return ResourceManager.GetString("License_StatusInvalid", resourceCulture);
            }
        }

        public static string License_StatusNotActive {
            get {
                return ResourceManager.GetString("License_StatusNotActive", resourceCulture);
            }
        }

        public static string License_StatusUnknown {
            get {
                return ResourceManager.GetString("License_StatusUnknown", resourceCulture);
            }
        }

        public static string License_CheckingIn {
            get {
                return ResourceManager.GetString("License_CheckingIn", resourceCulture);
            }
        }

        public static string License_CheckingOut {
            get {
                return ResourceManager.GetString("License_CheckingOut", resourceCulture);
            }
        }

        public static string License_Loading {
            get {
                return ResourceManager.GetString("License_Loading", resourceCulture);
            }
        }

        public static string License_NoPermittedInstruments {
            get {
                return ResourceManager.GetString("License_NoPermittedInstruments", resourceCulture);
            }
        }

        public static string License_PermittedInstruments {
            get {
                return ResourceManager.GetString("License_PermittedInstruments", resourceCulture);
            }
        }

        public static string License_NoProductKey {
            get {
                return ResourceManager.GetString("License_NoProductKey", resourceCulture);
            }
        }

        public static string License_NoLicenseApplied {
            get {
                return ResourceManager.GetString("License_NoLicenseApplied", resourceCulture);
            }
        }

        public static string License_NotCheckedOut {
            get {
                return ResourceManager.GetString("License_NotCheckedOut", resourceCulture);
            }
        }

        public static string License_CheckedIn {
            get {
                return ResourceManager.GetString("License_CheckedIn", resourceCulture);
            }
        }

        public static string License_CheckedOut {
            get {
                return ResourceManager.GetString("License_CheckedOut", resourceCulture);
            }
        }

        public static string License_Checkin {
            get {
                return ResourceManager.GetString("License_Checkin", resourceCulture);
            }
        }

        public static string License_Checkout {
            get {
                return ResourceManager.GetString("License_Checkout", resourceCulture);
            }
        }

        public static string License_RemoteCheckinTitle {
            get {
                return ResourceManager.GetString("License_RemoteCheckinTitle", resourceCulture);
            }
        }

        public static string License_RemoteCheckinDescription {
            get {
                return ResourceManager.GetString("License_RemoteCheckinDescription", resourceCulture);
            }
        }

        public static string License_CopySupportRequest {
            get {
                return ResourceManager.GetString("License_CopySupportRequest", resourceCulture);
            }
        }

        public static string License_Copied {
            get {
                return ResourceManager.GetString("License_Copied", resourceCulture);
            }
        }

        public static string License_RequestDetails {
            get {
                return ResourceManager.GetString("License_RequestDetails", resourceCulture);
            }
        }

        public static string Error_LicenseDetailsFailed {
            get {
                return ResourceManager.GetString("Error_LicenseDetailsFailed", resourceCulture);
            }
        }

        public static string License_UpdateDetails {
            get {
                return ResourceManager.GetString("License_UpdateDetails", resourceCulture);
            }
        }

        public static string License_Refresh {
            get {
                return ResourceManager.GetString("License_Refresh", resourceCulture);
            }
        }

        public static string License_FailedToChangeKeyFormat {
            get {
                return ResourceManager.GetString("License_FailedToChangeKeyFormat", resourceCulture);
            }
        }

        public static string License_Expired {
            get {
                return ResourceManager.GetString("License_Expired", resourceCulture);
            }
        }

        public static string License_OverrideButton {
            get {
                return ResourceManager.GetString("License_OverrideButton", resourceCulture);
            }
        }

        public static string License_OverridePrompt {
            get {
                return ResourceManager.GetString("License_OverridePrompt", resourceCulture);
            }
        }

        public static string License_OverrideWithoutReleasing {
            get {
                return ResourceManager.GetString("License_OverrideWithoutReleasing", resourceCulture);
            }
        }

        public static string Generic_CancelConfirm {
            get {
                return ResourceManager.GetString("Generic_CancelConfirm", resourceCulture);
            }
        }     

        public static string Error_NegativeDbDtInLogMode {
            get {
                return ResourceManager.GetString("Error_NegativeDbDtInLogMode", resourceCulture);
            }
        }

        public static string Error_NoStationsMatchMoment {
            get {
                return ResourceManager.GetString("Error_NoStationsMatchMoment", resourceCulture);
            }
        }

        public static string Error_NoValidStationsAfterFilter {
            get {
                return ResourceManager.GetString("Error_NoValidStationsAfterFilter", resourceCulture);
            }
        }

        public static string Error_StdZeroOrNegative {
            get {
                return ResourceManager.GetString("Error_StdZeroOrNegative", resourceCulture);
            }
        }

        public static string Error_GateTimeNaN {
            get {
                return ResourceManager.GetString("Error_GateTimeNaN", resourceCulture);
            }
        }

        public static string Error_LupusNotFound {
            get {
                return ResourceManager.GetString("Error_LupusNotFound", resourceCulture);
            }
        }

        public static string License_ActivationsFormat {
            get {
                return ResourceManager.GetString("License_ActivationsFormat", resourceCulture);
            }
        }

        public static string License_DetailActivations {
            get {
                return ResourceManager.GetString("License_DetailActivations", resourceCulture);
            }
        }

        public static string License_DetailActiveUsers {
            get {
                return ResourceManager.GetString("License_DetailActiveUsers", resourceCulture);
            }
        }

        public static string License_DetailOfflineValidity {
            get {
                return ResourceManager.GetString("License_DetailOfflineValidity", resourceCulture);
            }
        }

        public static string License_OfflineValidityFormat {
            get {
                return ResourceManager.GetString("License_OfflineValidityFormat", resourceCulture);
            }
        }

        public static string License_SupportExpired {
            get {
                return ResourceManager.GetString("License_SupportExpired", resourceCulture);
            }
        }

        public static string License_SupportUntilFormat {
            get {
                return ResourceManager.GetString("License_SupportUntilFormat", resourceCulture);
            }
        }

        public static string Import_UnsupportedData {
            get {
                return ResourceManager.GetString("Import_UnsupportedData", resourceCulture);
            }
        }

        public static string Import_ProjectImportedSuccessfully {
            get {
                return ResourceManager.GetString("Import_ProjectImportedSuccessfully", resourceCulture);
            }
        }

        public static string Import_DialogTitle {
            get {
                return ResourceManager.GetString("Import_DialogTitle", resourceCulture);
            }
        }

        public static string Import_Error {
            get {
                return ResourceManager.GetString("Import_Error", resourceCulture);
            }
        }

        public static string Import_Cancelled {
            get {
                return ResourceManager.GetString("Import_Cancelled", resourceCulture);
            }
        }

        public static string Import_Canceling {
            get {
                return ResourceManager.GetString("Import_Canceling", resourceCulture);
            }
        }

        public static string Import_ActiveLineSetNotImported {
            get {
                return ResourceManager.GetString("Import_ActiveLineSetNotImported", resourceCulture);
            }
        }

        public static string Import_Browse {
            get {
                return ResourceManager.GetString("Import_Browse", resourceCulture);
            }
        }

        public static string Import_ButtonCanceling {
            get {
                return ResourceManager.GetString("Import_ButtonCanceling", resourceCulture);
            }
        }

        public static string Import_ButtonImport {
            get {
                return ResourceManager.GetString("Import_ButtonImport", resourceCulture);
            }
        }

        public static string Import_ButtonImporting {
            get {
                return ResourceManager.GetString("Import_ButtonImporting", resourceCulture);
            }
        }

        public static string Import_ButtonMinimize {
            get {
                return ResourceManager.GetString("Import_ButtonMinimize", resourceCulture);
            }
        }

        public static string Import_ClickToShowDialog {
            get {
                return ResourceManager.GetString("Import_ClickToShowDialog", resourceCulture);
            }
        }

        public static string Import_Completed {
            get {
                return ResourceManager.GetString("Import_Completed", resourceCulture);
            }
        }

        public static string Import_CompletedWithWarnings {
            get {
                return ResourceManager.GetString("Import_CompletedWithWarnings", resourceCulture);
            }
        }

        public static string Import_DuplicateFilesSkipped {
            get {
                return ResourceManager.GetString("Import_DuplicateFilesSkipped", resourceCulture);
            }
        }

        public static string Import_ErrorsOccurred {
            get {
                return ResourceManager.GetString("Import_ErrorsOccurred", resourceCulture);
            }
        }

        public static string Import_ErrorWithFiles {
            get {
                return ResourceManager.GetString("Import_ErrorWithFiles", resourceCulture);
            }
        }

        public static string Import_Failed {
            get {
                return ResourceManager.GetString("Import_Failed", resourceCulture);
            }
        }

        public static string Import_FailedWithError {
            get {
                return ResourceManager.GetString("Import_FailedWithError", resourceCulture);
            }
        }

        public static string Import_FailedWithMessage {
            get {
                return ResourceManager.GetString("Import_FailedWithMessage", resourceCulture);
            }
        }

        public static string Import_FileAlreadyImported {
            get {
                return ResourceManager.GetString("Import_FileAlreadyImported", resourceCulture);
            }
        }

        public static string Import_FileFullyCovered {
            get {
                return ResourceManager.GetString("Import_FileFullyCovered", resourceCulture);
            }
        }

        public static string Import_FileRxOnlyImported {
            get {
                return ResourceManager.GetString("Import_FileRxOnlyImported", resourceCulture);
            }
        }

        public static string Import_FileRxOnlySkipped {
            get {
                return ResourceManager.GetString("Import_FileRxOnlySkipped", resourceCulture);
            }
        }

        public static string Import_FileTxOnlySkipped {
            get {
                return ResourceManager.GetString("Import_FileTxOnlySkipped", resourceCulture);
            }
        }

        public static string Import_FileWithoutGpsFix {
            get {
                return ResourceManager.GetString("Import_FileWithoutGpsFix", resourceCulture);
            }
        }

        public static string Import_FolderWatermark {
            get {
                return ResourceManager.GetString("Import_FolderWatermark", resourceCulture);
            }
        }

        public static string Import_HoverForDetails {
            get {
                return ResourceManager.GetString("Import_HoverForDetails", resourceCulture);
            }
        }

        public static string Import_InstrumentNotLicensed {
            get {
                return ResourceManager.GetString("Import_InstrumentNotLicensed", resourceCulture);
            }
        }

        public static string Import_InstrumentType {
            get {
                return ResourceManager.GetString("Import_InstrumentType", resourceCulture);
            }
        }

        public static string Import_InstrumentTypeFormat {
            get {
                return ResourceManager.GetString("Import_InstrumentTypeFormat", resourceCulture);
            }
        }

        public static string Import_InstrumentTypeNotSupported {
            get {
                return ResourceManager.GetString("Import_InstrumentTypeNotSupported", resourceCulture);
            }
        }

        public static string Import_LineFileErrors {
            get {
                return ResourceManager.GetString("Import_LineFileErrors", resourceCulture);
            }
        }

        public static string Import_LinefileWatermark {
            get {
                return ResourceManager.GetString("Import_LinefileWatermark", resourceCulture);
            }
        }

        public static string Import_LineSeparationCancel {
            get {
                return ResourceManager.GetString("Import_LineSeparationCancel", resourceCulture);
            }
        }

        public static string Import_LineSeparationDialogTitle {
            get {
                return ResourceManager.GetString("Import_LineSeparationDialogTitle", resourceCulture);
            }
        }

        public static string Import_LineSeparationExistingLines {
            get {
                return ResourceManager.GetString("Import_LineSeparationExistingLines", resourceCulture);
            }
        }

        public static string Import_LineSeparationGroupsHeader {
            get {
                return ResourceManager.GetString("Import_LineSeparationGroupsHeader", resourceCulture);
            }
        }

        public static string Import_LineSeparationIntro {
            get {
                return ResourceManager.GetString("Import_LineSeparationIntro", resourceCulture);
            }
        }

        public static string Import_LineSeparationNo {
            get {
                return ResourceManager.GetString("Import_LineSeparationNo", resourceCulture);
            }
        }

        public static string Import_LineSeparationSharedLines {
            get {
                return ResourceManager.GetString("Import_LineSeparationSharedLines", resourceCulture);
            }
        }

        public static string Import_LineSeparationUnnamedProject {
            get {
                return ResourceManager.GetString("Import_LineSeparationUnnamedProject", resourceCulture);
            }
        }

        public static string Import_LineSeparationYes {
            get {
                return ResourceManager.GetString("Import_LineSeparationYes", resourceCulture);
            }
        }

        public static string Import_MultipleProtocolOption {
            get {
                return ResourceManager.GetString("Import_MultipleProtocolOption", resourceCulture);
            }
        }

        public static string Import_MultipleProtocolsDialogTitle {
            get {
                return ResourceManager.GetString("Import_MultipleProtocolsDialogTitle", resourceCulture);
            }
        }

        public static string Import_NoFilesImported {
            get {
                return ResourceManager.GetString("Import_NoFilesImported", resourceCulture);
            }
        }

        public static string Import_NoLicensedInstruments {
            get {
                return ResourceManager.GetString("Import_NoLicensedInstruments", resourceCulture);
            }
        }

        public static string Import_NoProjectName {
            get {
                return ResourceManager.GetString("Import_NoProjectName", resourceCulture);
            }
        }

        public static string Import_NoStbFilesFound {
            get {
                return ResourceManager.GetString("Import_NoStbFilesFound", resourceCulture);
            }
        }

        public static string Import_NoValidFiles {
            get {
                return ResourceManager.GetString("Import_NoValidFiles", resourceCulture);
            }
        }

        public static string Import_NoValidProjectFiles {
            get {
                return ResourceManager.GetString("Import_NoValidProjectFiles", resourceCulture);
            }
        }

        public static string Import_ProcessingOptions {
            get {
                return ResourceManager.GetString("Import_ProcessingOptions", resourceCulture);
            }
        }

        public static string Import_Progress_Success {
            get {
                return ResourceManager.GetString("Import_Progress_Success", resourceCulture);
            }
        }

        public static string Import_Progress_Failure {
            get {
                return ResourceManager.GetString("Import_Progress_Failure", resourceCulture);
            }
        }

        public static string Import_Progress_Filtering {
            get {
                return ResourceManager.GetString("Import_Progress_Filtering", resourceCulture);
            }
        }

        public static string Import_Progress_LineFile {
            get {
                return ResourceManager.GetString("Import_Progress_LineFile", resourceCulture);
            }
        }

        public static string Import_Progress_ProfileCoordinate {
            get {
                return ResourceManager.GetString("Import_Progress_ProfileCoordinate", resourceCulture);
            }
        }

        public static string Import_Progress_ProjectCreation {
            get {
                return ResourceManager.GetString("Import_Progress_ProjectCreation", resourceCulture);
            }
        }

        public static string Import_Progress_Saving {
            get {
                return ResourceManager.GetString("Import_Progress_Saving", resourceCulture);
            }
        }

        public static string Import_Progress_Scanning {
            get {
                return ResourceManager.GetString("Import_Progress_Scanning", resourceCulture);
            }
        }

        public static string Import_Progress_Stacking {
            get {
                return ResourceManager.GetString("Import_Progress_Stacking", resourceCulture);
            }
        }

        public static string Import_Progress_StbFile {
            get {
                return ResourceManager.GetString("Import_Progress_StbFile", resourceCulture);
            }
        }

        public static string Import_ProgressFormat {
            get {
                return ResourceManager.GetString("Import_ProgressFormat", resourceCulture);
            }
        }

        public static string Import_ProjectNameExists {
            get {
                return ResourceManager.GetString("Import_ProjectNameExists", resourceCulture);
            }
        }

        public static string Import_ProjectNameLabel {
            get {
                return ResourceManager.GetString("Import_ProjectNameLabel", resourceCulture);
            }
        }

        public static string Import_ProjectNamePlaceholder {
            get {
                return ResourceManager.GetString("Import_ProjectNamePlaceholder", resourceCulture);
            }
        }

        public static string Import_ProjectNameWatermark {
            get {
                return ResourceManager.GetString("Import_ProjectNameWatermark", resourceCulture);
            }
        }

        public static string Import_ProtocolMismatch {
            get {
                return ResourceManager.GetString("Import_ProtocolMismatch", resourceCulture);
            }
        }

        public static string Import_RecordsUsedStationFilePosition {
            get {
                return ResourceManager.GetString("Import_RecordsUsedStationFilePosition", resourceCulture);
            }
        }

        public static string Import_RecordsWithoutGpsFixSkipped {
            get {
                return ResourceManager.GetString("Import_RecordsWithoutGpsFixSkipped", resourceCulture);
            }
        }

        public static string Import_SelectLineFile {
            get {
                return ResourceManager.GetString("Import_SelectLineFile", resourceCulture);
            }
        }

        public static string Import_SpansMultipleUtmZones {
            get {
                return ResourceManager.GetString("Import_SpansMultipleUtmZones", resourceCulture);
            }
        }

        public static string Import_Starting {
            get {
                return ResourceManager.GetString("Import_Starting", resourceCulture);
            }
        }

        public static string Import_StartingImport {
            get {
                return ResourceManager.GetString("Import_StartingImport", resourceCulture);
            }
        }

        public static string Import_StationFileUnreadable {
            get {
                return ResourceManager.GetString("Import_StationFileUnreadable", resourceCulture);
            }
        }

        public static string Import_StationWithoutGpsFix {
            get {
                return ResourceManager.GetString("Import_StationWithoutGpsFix", resourceCulture);
            }
        }

        public static string Import_SummaryErrors {
            get {
                return ResourceManager.GetString("Import_SummaryErrors", resourceCulture);
            }
        }

        public static string Import_SummaryImported {
            get {
                return ResourceManager.GetString("Import_SummaryImported", resourceCulture);
            }
        }

        public static string Import_SummaryRenumberedStation {
            get {
                return ResourceManager.GetString("Import_SummaryRenumberedStation", resourceCulture);
            }
        }

        public static string Import_SummaryRenumberedStations {
            get {
                return ResourceManager.GetString("Import_SummaryRenumberedStations", resourceCulture);
            }
        }

        public static string Import_SummarySkippedFiles {
            get {
                return ResourceManager.GetString("Import_SummarySkippedFiles", resourceCulture);
            }
        }

        public static string Import_SummarySkippedRecords {
            get {
                return ResourceManager.GetString("Import_SummarySkippedRecords", resourceCulture);
            }
        }

        public static string Import_SummaryTitle {
            get {
                return ResourceManager.GetString("Import_SummaryTitle", resourceCulture);
            }
        }

        public static string Import_SummaryUnassignedRecords {
            get {
                return ResourceManager.GetString("Import_SummaryUnassignedRecords", resourceCulture);
            }
        }

        public static string Import_SummaryWarnings {
            get {
                return ResourceManager.GetString("Import_SummaryWarnings", resourceCulture);
            }
        }

        public static string Import_Tem2GoMergedFileMissing {
            get {
                return ResourceManager.GetString("Import_Tem2GoMergedFileMissing", resourceCulture);
            }
        }

        public static string Import_Tem2GoTxOnlyHeaderImported {
            get {
                return ResourceManager.GetString("Import_Tem2GoTxOnlyHeaderImported", resourceCulture);
            }
        }

        public static string Import_Tem2GoLowHighMomentCurrent {
            get {
                return ResourceManager.GetString("Import_Tem2GoLowHighMomentCurrent", resourceCulture);
            }
        }

        public static string Import_FilesWithTooFewDataStacksSkipped {
            get {
                return ResourceManager.GetString("Import_FilesWithTooFewDataStacksSkipped", resourceCulture);
            }
        }

        public static string Import_WarningsOccurred {
            get {
                return ResourceManager.GetString("Import_WarningsOccurred", resourceCulture);
            }
        }

        public static string Layout_AlreadyDefaultNotification {
            get {
                return ResourceManager.GetString("Layout_AlreadyDefaultNotification", resourceCulture);
            }
        }

        public static string Layout_ResetNotification {
            get {
                return ResourceManager.GetString("Layout_ResetNotification", resourceCulture);
            }
        }

        public static string Export_Browse {
            get {
                return ResourceManager.GetString("Export_Browse", resourceCulture);
            }
        }

        public static string Export_ButtonExporting {
            get {
                return ResourceManager.GetString("Export_ButtonExporting", resourceCulture);
            }
        }

        public static string Export_CancelExportConfirm {
            get {
                return ResourceManager.GetString("Export_CancelExportConfirm", resourceCulture);
            }
        }

        public static string Export_DepthAxis {
            get {
                return ResourceManager.GetString("Export_DepthAxis", resourceCulture);
            }
        }

        public static string Export_Errors {
            get {
                return ResourceManager.GetString("Export_Errors", resourceCulture);
            }
        }

        public static string Export_ErrorTitle {
            get {
                return ResourceManager.GetString("Export_ErrorTitle", resourceCulture);
            }
        }

        public static string Export_ExportFileTitle {
            get {
                return ResourceManager.GetString("Export_ExportFileTitle", resourceCulture);
            }
        }

        public static string Export_FailedMessage {
            get {
                return ResourceManager.GetString("Export_FailedMessage", resourceCulture);
            }
        }

        public static string Export_FailedToLoadProjects {
            get {
                return ResourceManager.GetString("Export_FailedToLoadProjects", resourceCulture);
            }
        }

        public static string Export_FilePickerFormat {
            get {
                return ResourceManager.GetString("Export_FilePickerFormat", resourceCulture);
            }
        }

        public static string Export_FolderWatermark {
            get {
                return ResourceManager.GetString("Export_FolderWatermark", resourceCulture);
            }
        }

        public static string Export_FormatDesc_Dat {
            get {
                return ResourceManager.GetString("Export_FormatDesc_Dat", resourceCulture);
            }
        }

        public static string Export_FormatDesc_GeneralCsv {
            get {
                return ResourceManager.GetString("Export_FormatDesc_GeneralCsv", resourceCulture);
            }
        }

        public static string Export_FormatDesc_Kml {
            get {
                return ResourceManager.GetString("Export_FormatDesc_Kml", resourceCulture);
            }
        }

        public static string Export_FormatDesc_LeapfrogCsv {
            get {
                return ResourceManager.GetString("Export_FormatDesc_LeapfrogCsv", resourceCulture);
            }
        }

        public static string Export_FormatDesc_Pdf {
            get {
                return ResourceManager.GetString("Export_FormatDesc_Pdf", resourceCulture);
            }
        }

        public static string Export_FormatDesc_Vtk {
            get {
                return ResourceManager.GetString("Export_FormatDesc_Vtk", resourceCulture);
            }
        }

        public static string Export_FormatDesc_Xyz {
            get {
                return ResourceManager.GetString("Export_FormatDesc_Xyz", resourceCulture);
            }
        }

        public static string Export_FormatDexc_Shp {
            get {
                return ResourceManager.GetString("Export_FormatDexc_Shp", resourceCulture);
            }
        }

        public static string Export_FormatsLabel {
            get {
                return ResourceManager.GetString("Export_FormatsLabel", resourceCulture);
            }
        }

        public static string Export_GpsDialogTitle {
            get {
                return ResourceManager.GetString("Export_GpsDialogTitle", resourceCulture);
            }
        }

        public static string Export_GpsExportedSuccess {
            get {
                return ResourceManager.GetString("Export_GpsExportedSuccess", resourceCulture);
            }
        }

        public static string Export_ModelDialogTitle {
            get {
                return ResourceManager.GetString("Export_ModelDialogTitle", resourceCulture);
            }
        }

        public static string Export_NoModelsWarning {
            get {
                return ResourceManager.GetString("Export_NoModelsWarning", resourceCulture);
            }
        }

        public static string Export_PathLabel {
            get {
                return ResourceManager.GetString("Export_PathLabel", resourceCulture);
            }
        }

        public static string Export_PathWatermark {
            get {
                return ResourceManager.GetString("Export_PathWatermark", resourceCulture);
            }
        }

        public static string Export_Pdf1DTitleConductivity {
            get {
                return ResourceManager.GetString("Export_Pdf1DTitleConductivity", resourceCulture);
            }
        }

        public static string Export_Pdf1DTitleResistivity {
            get {
                return ResourceManager.GetString("Export_Pdf1DTitleResistivity", resourceCulture);
            }
        }

        public static string Export_PdfAxisAuto {
            get {
                return ResourceManager.GetString("Export_PdfAxisAuto", resourceCulture);
            }
        }

        public static string Export_PdfAxisConductivityMaximum {
            get {
                return ResourceManager.GetString("Export_PdfAxisConductivityMaximum", resourceCulture);
            }
        }

        public static string Export_PdfAxisConductivityMinimum {
            get {
                return ResourceManager.GetString("Export_PdfAxisConductivityMinimum", resourceCulture);
            }
        }

        public static string Export_PdfAxisDepthMaximum {
            get {
                return ResourceManager.GetString("Export_PdfAxisDepthMaximum", resourceCulture);
            }
        }

        public static string Export_PdfAxisDepthMinimum {
            get {
                return ResourceManager.GetString("Export_PdfAxisDepthMinimum", resourceCulture);
            }
        }

        public static string Export_PdfAxisInvalid {
            get {
                return ResourceManager.GetString("Export_PdfAxisInvalid", resourceCulture);
            }
        }

        public static string Export_PdfAxisInvalidConductivity {
            get {
                return ResourceManager.GetString("Export_PdfAxisInvalidConductivity", resourceCulture);
            }
        }

        public static string Export_PdfAxisManual {
            get {
                return ResourceManager.GetString("Export_PdfAxisManual", resourceCulture);
            }
        }

        public static string Export_PdfAxisOptionsTitle {
            get {
                return ResourceManager.GetString("Export_PdfAxisOptionsTitle", resourceCulture);
            }
        }

        public static string Export_PdfAxisResistivityMaximum {
            get {
                return ResourceManager.GetString("Export_PdfAxisResistivityMaximum", resourceCulture);
            }
        }

        public static string Export_PdfAxisResistivityMinimum {
            get {
                return ResourceManager.GetString("Export_PdfAxisResistivityMinimum", resourceCulture);
            }
        }

        public static string Export_PdfUnavailableForInstrument {
            get {
                return ResourceManager.GetString("Export_PdfUnavailableForInstrument", resourceCulture);
            }
        }

        public static string Export_PreviewCreated {
            get {
                return ResourceManager.GetString("Export_PreviewCreated", resourceCulture);
            }
        }

        public static string Export_PreviewFailed {
            get {
                return ResourceManager.GetString("Export_PreviewFailed", resourceCulture);
            }
        }

        public static string Export_PreviewInversion {
            get {
                return ResourceManager.GetString("Export_PreviewInversion", resourceCulture);
            }
        }

        public static string Export_PreviewLabel {
            get {
                return ResourceManager.GetString("Export_PreviewLabel", resourceCulture);
            }
        }

        public static string Export_PreviewModels {
            get {
                return ResourceManager.GetString("Export_PreviewModels", resourceCulture);
            }
        }

        public static string Export_ProjectLabel {
            get {
                return ResourceManager.GetString("Export_ProjectLabel", resourceCulture);
            }
        }

        public static string Export_ResistivityAxis {
            get {
                return ResourceManager.GetString("Export_ResistivityAxis", resourceCulture);
            }
        }

        public static string Export_SaveFileTitle {
            get {
                return ResourceManager.GetString("Export_SaveFileTitle", resourceCulture);
            }
        }

        public static string Export_SelectInversionHint {
            get {
                return ResourceManager.GetString("Export_SelectInversionHint", resourceCulture);
            }
        }

        public static string Export_SelectInversionLabel {
            get {
                return ResourceManager.GetString("Export_SelectInversionLabel", resourceCulture);
            }
        }

        public static string Export_SuccessfullyExported {
            get {
                return ResourceManager.GetString("Export_SuccessfullyExported", resourceCulture);
            }
        }

        public static string Export_SuccessfullyExportedDetailed {
            get {
                return ResourceManager.GetString("Export_SuccessfullyExportedDetailed", resourceCulture);
            }
        }

        public static string Export_TypeLabel {
            get {
                return ResourceManager.GetString("Export_TypeLabel", resourceCulture);
            }
        }

        public static string Export_VtkInterpolate {
            get {
                return ResourceManager.GetString("Export_VtkInterpolate", resourceCulture);
            }
        }

        public static string Export_VtkInterpolateToolTip {
            get {
                return ResourceManager.GetString("Export_VtkInterpolateToolTip", resourceCulture);
            }
        }

        public static string Export_VtkMaskBelowDoi {
            get {
                return ResourceManager.GetString("Export_VtkMaskBelowDoi", resourceCulture);
            }
        }

        public static string Export_VtkMaskBelowDoiToolTip {
            get {
                return ResourceManager.GetString("Export_VtkMaskBelowDoiToolTip", resourceCulture);
            }
        }

        public static string FilePicker_SelectLayerFile {
            get {
                return ResourceManager.GetString("FilePicker_SelectLayerFile", resourceCulture);
            }
        }

        public static string FilePicker_UnsupportedFileTypeMessage {
            get {
                return ResourceManager.GetString("FilePicker_UnsupportedFileTypeMessage", resourceCulture);
            }
        }

        public static string FilePicker_UnsupportedFileTypeTitle {
            get {
                return ResourceManager.GetString("FilePicker_UnsupportedFileTypeTitle", resourceCulture);
            }
        }
    }
}
