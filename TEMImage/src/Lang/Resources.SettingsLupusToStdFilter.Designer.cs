namespace TEMImage.Lang {
    public partial class Resources {
        
        public static string Settings_LupusInversionSettings_LateralConstraintAutoScale_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintAutoScale_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraintAutoScale_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintAutoScale_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraintAutoScalePower_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintAutoScalePower_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraintAutoScalePower_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintAutoScalePower_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraintElevationRef_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintElevationRef_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraintElevationRef_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintElevationRef_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraintFactor_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintFactor_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraintFactor_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintFactor_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraintNormType_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintNormType_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraintNormType_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintNormType_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraintRefDistance_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintRefDistance_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraintRefDistance_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraintRefDistance_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraints_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraints_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LateralConstraints_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LateralConstraints_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LupusArguments_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LupusArguments_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LupusInversionPath_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LupusInversionPath_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_MaxDoiCalculationBase_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_MaxDoiCalculationBase_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_MaxDoiCalculationBase_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_MaxDoiCalculationBase_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_MaxDoiCalculationPower_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_MaxDoiCalculationPower_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_MaxDoiCalculationPower_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_MaxDoiCalculationPower_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_MaximumIterations_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_MaximumIterations_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_MaximumIterations_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_MaximumIterations_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_MaxNumberOfProcesses_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_MaxNumberOfProcesses_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_MaxNumberOfProcesses_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_MaxNumberOfProcesses_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_MomentSelection_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_MomentSelection_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_MomentSelection_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_MomentSelection_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_NumberOfLayers_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_NumberOfLayers_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_NumberOfLayers_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_NumberOfLayers_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_RunFolderRetentionDays_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_RunFolderRetentionDays_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_RunFolderRetentionDays_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_RunFolderRetentionDays_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_RunLupusInNewProcess_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_RunLupusInNewProcess_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_SciMaxDistance_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_SciMaxDistance_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_SciMaxDistance_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_SciMaxDistance_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_ShowInversionEngineConsole_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_ShowInversionEngineConsole_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_StartResistivity_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_StartResistivity_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_StartResistivity_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_StartResistivity_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_VerticalConstraintFactor_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_VerticalConstraintFactor_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_VerticalConstraintFactor_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_VerticalConstraintFactor_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_VerticalConstraintNormType_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_VerticalConstraintNormType_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_VerticalConstraintNormType_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_VerticalConstraintNormType_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_VerticalConstraints_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_VerticalConstraints_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_VerticalConstraints_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_VerticalConstraints_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_MapPreferencesSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_MapPreferencesSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_MapPreferencesSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_MapPreferencesSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_MapPreferencesSettings_RulerDistanceUnit_Description {
            get {
                return ResourceManager.GetString("Settings_MapPreferencesSettings_RulerDistanceUnit_Description", resourceCulture);
            }
        }
        
        public static string Settings_MapPreferencesSettings_RulerDistanceUnit_DisplayName {
            get {
                return ResourceManager.GetString("Settings_MapPreferencesSettings_RulerDistanceUnit_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_MeanResistivityMapsSettings_ConductivityFeatureDescription {
            get {
                return ResourceManager.GetString("Settings_MeanResistivityMapsSettings_ConductivityFeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_MeanResistivityMapsSettings_ConductivityFeatureName {
            get {
                return ResourceManager.GetString("Settings_MeanResistivityMapsSettings_ConductivityFeatureName", resourceCulture);
            }
        }
        
        public static string Settings_MeanResistivityMapsSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_MeanResistivityMapsSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_MeanResistivityMapsSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_MeanResistivityMapsSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_MeanResistivityMapsSettings_IdwDefaults_CategoryName {
            get {
                return ResourceManager.GetString("Settings_MeanResistivityMapsSettings_IdwDefaults_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_MeanResistivityMapsSettings_KrigingDefaults_CategoryName {
            get {
                return ResourceManager.GetString("Settings_MeanResistivityMapsSettings_KrigingDefaults_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_MeanResistivityMapsSettings_Opacity_ConductivityDescription {
            get {
                return ResourceManager.GetString("Settings_MeanResistivityMapsSettings_Opacity_ConductivityDescription", resourceCulture);
            }
        }
        
        public static string Settings_MeanResistivityMapsSettings_Opacity_Description {
            get {
                return ResourceManager.GetString("Settings_MeanResistivityMapsSettings_Opacity_Description", resourceCulture);
            }
        }
        
        public static string Settings_MeanResistivityMapsSettings_Opacity_DisplayName {
            get {
                return ResourceManager.GetString("Settings_MeanResistivityMapsSettings_Opacity_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_MinimumGatesFilterSettings_Enabled_Description {
            get {
                return ResourceManager.GetString("Settings_MinimumGatesFilterSettings_Enabled_Description", resourceCulture);
            }
        }
        
        public static string Settings_MinimumGatesFilterSettings_Enabled_DisplayName {
            get {
                return ResourceManager.GetString("Settings_MinimumGatesFilterSettings_Enabled_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_MinimumGatesFilterSettings_Minimum_Description {
            get {
                return ResourceManager.GetString("Settings_MinimumGatesFilterSettings_Minimum_Description", resourceCulture);
            }
        }
        
        public static string Settings_MinimumGatesFilterSettings_Minimum_DisplayName {
            get {
                return ResourceManager.GetString("Settings_MinimumGatesFilterSettings_Minimum_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_MinMaxField {
            get {
                return ResourceManager.GetString("Settings_MinMaxField", resourceCulture);
            }
        }
        
        public static string Settings_ModelPlotDisplaySettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_ModelPlotDisplaySettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_ModelPlotDisplaySettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_ModelPlotDisplaySettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_ModelPlotSettings_DoiOverlayTransparency_Description {
            get {
                return ResourceManager.GetString("Settings_ModelPlotSettings_DoiOverlayTransparency_Description", resourceCulture);
            }
        }
        
        public static string Settings_ModelPlotSettings_DoiOverlayTransparency_DisplayName {
            get {
                return ResourceManager.GetString("Settings_ModelPlotSettings_DoiOverlayTransparency_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_ModelPlotSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_ModelPlotSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_ModelPlotSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_ModelPlotSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_ModelPlotSettings_InterpolationResolution_Description {
            get {
                return ResourceManager.GetString("Settings_ModelPlotSettings_InterpolationResolution_Description", resourceCulture);
            }
        }
        
        public static string Settings_ModelPlotSettings_InterpolationResolution_DisplayName {
            get {
                return ResourceManager.GetString("Settings_ModelPlotSettings_InterpolationResolution_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_ModelUnit_Conductivity {
            get {
                return ResourceManager.GetString("Settings_ModelUnit_Conductivity", resourceCulture);
            }
        }
        
        public static string Settings_ModelUnit_Resistivity {
            get {
                return ResourceManager.GetString("Settings_ModelUnit_Resistivity", resourceCulture);
            }
        }
        
        public static string Settings_ModelUnitSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_ModelUnitSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_ModelUnitSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_ModelUnitSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_ModelUnitSettings_ModelUnit_Description {
            get {
                return ResourceManager.GetString("Settings_ModelUnitSettings_ModelUnit_Description", resourceCulture);
            }
        }
        
        public static string Settings_ModelUnitSettings_ModelUnit_DisplayName {
            get {
                return ResourceManager.GetString("Settings_ModelUnitSettings_ModelUnit_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_ModelUnitSettings_Section_ModelValues_DisplayName {
            get {
                return ResourceManager.GetString("Settings_ModelUnitSettings_Section_ModelValues_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_MomentSelection_Both {
            get {
                return ResourceManager.GetString("Settings_MomentSelection_Both", resourceCulture);
            }
        }
        
        public static string Settings_MomentSelection_HMOnly {
            get {
                return ResourceManager.GetString("Settings_MomentSelection_HMOnly", resourceCulture);
            }
        }
        
        public static string Settings_MomentSelection_LMOnly {
            get {
                return ResourceManager.GetString("Settings_MomentSelection_LMOnly", resourceCulture);
            }
        }
        
        public static string Settings_MomentSelection_Low {
            get {
                return ResourceManager.GetString("Settings_MomentSelection_Low", resourceCulture);
            }
        }
        
        public static string Settings_NormType_Blocky {
            get {
                return ResourceManager.GetString("Settings_NormType_Blocky", resourceCulture);
            }
        }
        
        public static string Settings_NormType_Smooth {
            get {
                return ResourceManager.GetString("Settings_NormType_Smooth", resourceCulture);
            }
        }
        
        public static string Settings_NumericRange {
            get {
                return ResourceManager.GetString("Settings_NumericRange", resourceCulture);
            }
        }
        
        public static string Settings_NumericRangeMax {
            get {
                return ResourceManager.GetString("Settings_NumericRangeMax", resourceCulture);
            }
        }
        
        public static string Settings_NumericRangeMin {
            get {
                return ResourceManager.GetString("Settings_NumericRangeMin", resourceCulture);
            }
        }
        
        public static string Settings_Optional {
            get {
                return ResourceManager.GetString("Settings_Optional", resourceCulture);
            }
        }
        
        public static string Settings_PlotBoundsSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_PlotBoundsSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_PlotBoundsSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_PlotBoundsSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_PlotBoundsSettings_SpikeFilterThreshold_DisplayName {
            get {
                return ResourceManager.GetString("Settings_PlotBoundsSettings_SpikeFilterThreshold_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_PlotSectioningSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_PlotSectioningSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_PlotSectioningSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_PlotSectioningSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_PlotSectioningSettings_SectionLengthMeters_Description {
            get {
                return ResourceManager.GetString("Settings_PlotSectioningSettings_SectionLengthMeters_Description", resourceCulture);
            }
        }
        
        public static string Settings_PlotSectioningSettings_SectionLengthMeters_DisplayName {
            get {
                return ResourceManager.GetString("Settings_PlotSectioningSettings_SectionLengthMeters_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_PreferencesPage_Shortcuts_Description {
            get {
                return ResourceManager.GetString("Settings_PreferencesPage_Shortcuts_Description", resourceCulture);
            }
        }
        
        public static string Settings_PreferencesPage_Shortcuts_DisplayName {
            get {
                return ResourceManager.GetString("Settings_PreferencesPage_Shortcuts_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_PreferencesPage_Units_Description {
            get {
                return ResourceManager.GetString("Settings_PreferencesPage_Units_Description", resourceCulture);
            }
        }
        
        public static string Settings_PreferencesPage_Units_DisplayName {
            get {
                return ResourceManager.GetString("Settings_PreferencesPage_Units_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_PreferencesTitle {
            get {
                return ResourceManager.GetString("Settings_PreferencesTitle", resourceCulture);
            }
        }
        
        public static string Settings_ProfileCoordinateSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_ProfileCoordinateSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_ProfileCoordinateSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_ProfileCoordinateSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_ProfileCoordinateSettings_MaxDistanceThreshold_Description {
            get {
                return ResourceManager.GetString("Settings_ProfileCoordinateSettings_MaxDistanceThreshold_Description", resourceCulture);
            }
        }
        
        public static string Settings_ProfileCoordinateSettings_MaxDistanceThreshold_DisplayName {
            get {
                return ResourceManager.GetString("Settings_ProfileCoordinateSettings_MaxDistanceThreshold_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_ProfileCoordinateSettings_MinimumDistance_Description {
            get {
                return ResourceManager.GetString("Settings_ProfileCoordinateSettings_MinimumDistance_Description", resourceCulture);
            }
        }
        
        public static string Settings_ProfileCoordinateSettings_MinimumDistance_DisplayName {
            get {
                return ResourceManager.GetString("Settings_ProfileCoordinateSettings_MinimumDistance_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_ProfileCoordinateSettings_MinimumSpeed_Description {
            get {
                return ResourceManager.GetString("Settings_ProfileCoordinateSettings_MinimumSpeed_Description", resourceCulture);
            }
        }
        
        public static string Settings_ProfileCoordinateSettings_MinimumSpeed_DisplayName {
            get {
                return ResourceManager.GetString("Settings_ProfileCoordinateSettings_MinimumSpeed_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_RequiredField {
            get {
                return ResourceManager.GetString("Settings_RequiredField", resourceCulture);
            }
        }
        
        public static string Settings_RequiredFieldNotEmpty {
            get {
                return ResourceManager.GetString("Settings_RequiredFieldNotEmpty", resourceCulture);
            }
        }
        
        public static string Settings_RequiredFieldNumeric {
            get {
                return ResourceManager.GetString("Settings_RequiredFieldNumeric", resourceCulture);
            }
        }
        
        public static string Settings_Reset {
            get {
                return ResourceManager.GetString("Settings_Reset", resourceCulture);
            }
        }
        
        public static string Settings_RestoreDefaults {
            get {
                return ResourceManager.GetString("Settings_RestoreDefaults", resourceCulture);
            }
        }
        
        public static string Settings_RestoreDefaultsConfirm {
            get {
                return ResourceManager.GetString("Settings_RestoreDefaultsConfirm", resourceCulture);
            }
        }
        
        public static string Settings_RestoreDefaultsMessage {
            get {
                return ResourceManager.GetString("Settings_RestoreDefaultsMessage", resourceCulture);
            }
        }
        
        public static string Settings_RestoreDefaultsTitle {
            get {
                return ResourceManager.GetString("Settings_RestoreDefaultsTitle", resourceCulture);
            }
        }
        
        public static string Settings_RulerDistanceUnit_Kilometers {
            get {
                return ResourceManager.GetString("Settings_RulerDistanceUnit_Kilometers", resourceCulture);
            }
        }
        
        public static string Settings_RulerDistanceUnit_Miles {
            get {
                return ResourceManager.GetString("Settings_RulerDistanceUnit_Miles", resourceCulture);
            }
        }
        
        public static string Settings_SignFilterSettings_Enabled_Description {
            get {
                return ResourceManager.GetString("Settings_SignFilterSettings_Enabled_Description", resourceCulture);
            }
        }
        
        public static string Settings_SignFilterSettings_Enabled_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SignFilterSettings_Enabled_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SingleSoundingShortcutSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_SingleSoundingShortcutSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_SingleSoundingShortcutSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_SingleSoundingShortcutSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_SingleSoundingShortcutSettings_NextInversion_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SingleSoundingShortcutSettings_NextInversion_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SingleSoundingShortcutSettings_NextLine_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SingleSoundingShortcutSettings_NextLine_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SingleSoundingShortcutSettings_NextStation_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SingleSoundingShortcutSettings_NextStation_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SingleSoundingShortcutSettings_PreviousInversion_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SingleSoundingShortcutSettings_PreviousInversion_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SingleSoundingShortcutSettings_PreviousLine_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SingleSoundingShortcutSettings_PreviousLine_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SingleSoundingShortcutSettings_PreviousStation_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SingleSoundingShortcutSettings_PreviousStation_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SlopeFilterSettings_BackStep_Description {
            get {
                return ResourceManager.GetString("Settings_SlopeFilterSettings_BackStep_Description", resourceCulture);
            }
        }
        
        public static string Settings_SlopeFilterSettings_BackStep_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SlopeFilterSettings_BackStep_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SlopeFilterSettings_Enabled_Description {
            get {
                return ResourceManager.GetString("Settings_SlopeFilterSettings_Enabled_Description", resourceCulture);
            }
        }
        
        public static string Settings_SlopeFilterSettings_Enabled_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SlopeFilterSettings_Enabled_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SlopeFilterSettings_FromTime_Description {
            get {
                return ResourceManager.GetString("Settings_SlopeFilterSettings_FromTime_Description", resourceCulture);
            }
        }
        
        public static string Settings_SlopeFilterSettings_FromTime_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SlopeFilterSettings_FromTime_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SlopeFilterSettings_Threshold_Description {
            get {
                return ResourceManager.GetString("Settings_SlopeFilterSettings_Threshold_Description", resourceCulture);
            }
        }
        
        public static string Settings_SlopeFilterSettings_Threshold_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SlopeFilterSettings_Threshold_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SpikeFilterSettings_Enabled_Description {
            get {
                return ResourceManager.GetString("Settings_SpikeFilterSettings_Enabled_Description", resourceCulture);
            }
        }
        
        public static string Settings_SpikeFilterSettings_Enabled_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SpikeFilterSettings_Enabled_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SpikeFilterSettings_Overlap_Description {
            get {
                return ResourceManager.GetString("Settings_SpikeFilterSettings_Overlap_Description", resourceCulture);
            }
        }
        
        public static string Settings_SpikeFilterSettings_Overlap_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SpikeFilterSettings_Overlap_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SpikeFilterSettings_Threshold_Description {
            get {
                return ResourceManager.GetString("Settings_SpikeFilterSettings_Threshold_Description", resourceCulture);
            }
        }
        
        public static string Settings_SpikeFilterSettings_Threshold_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SpikeFilterSettings_Threshold_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_SpikeFilterSettings_WindowSize_Description {
            get {
                return ResourceManager.GetString("Settings_SpikeFilterSettings_WindowSize_Description", resourceCulture);
            }
        }
        
        public static string Settings_SpikeFilterSettings_WindowSize_DisplayName {
            get {
                return ResourceManager.GetString("Settings_SpikeFilterSettings_WindowSize_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_StackingSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_StackingSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_StackingSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_StackingSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_StackingSettings_MinDistanceThreshold_Description {
            get {
                return ResourceManager.GetString("Settings_StackingSettings_MinDistanceThreshold_Description", resourceCulture);
            }
        }
        
        public static string Settings_StackingSettings_MinDistanceThreshold_DisplayName {
            get {
                return ResourceManager.GetString("Settings_StackingSettings_MinDistanceThreshold_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_StackingSettings_MinimumRelativeError_Description {
            get {
                return ResourceManager.GetString("Settings_StackingSettings_MinimumRelativeError_Description", resourceCulture);
            }
        }
        
        public static string Settings_StackingSettings_MinimumRelativeError_DisplayName {
            get {
                return ResourceManager.GetString("Settings_StackingSettings_MinimumRelativeError_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_StackingSettings_MinRawPerStation_DisplayName {
            get {
                return ResourceManager.GetString("Settings_StackingSettings_MinRawPerStation_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_StdFilterSettings_Enabled_Description {
            get {
                return ResourceManager.GetString("Settings_StdFilterSettings_Enabled_Description", resourceCulture);
            }
        }
        
        public static string Settings_StdFilterSettings_Enabled_DisplayName {
            get {
                return ResourceManager.GetString("Settings_StdFilterSettings_Enabled_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_StdFilterSettings_FromTime_Description {
            get {
                return ResourceManager.GetString("Settings_StdFilterSettings_FromTime_Description", resourceCulture);
            }
        }
        
        public static string Settings_StdFilterSettings_FromTime_DisplayName {
            get {
                return ResourceManager.GetString("Settings_StdFilterSettings_FromTime_DisplayName", resourceCulture);
            }
        }
    }
}
