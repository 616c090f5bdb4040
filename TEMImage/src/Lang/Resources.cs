/*
 * Supplies localized settings text as read-only static string properties, each fetched on demand
 * from the class's ResourceManager using resourceCulture. Each getter passes a key literal that is
 * character-for-character its own property name, so callers bind to a compile-checked property
 * while the text itself lives in resource tables. Nothing is cached: every read performs a fresh
 * lookup, so a change to resourceCulture takes effect on the next access. Keys begin with
 * Settings_, usually followed by a group segment and a member segment, and the properties run in
 * case-insensitive alphabetical order of their keys.
 */
namespace TEMImage.Lang {
    public partial class Resources {
        
        /// <summary>
        /// ResourceManager and resourceCulture are used unqualified inside a static getter, so the
        /// language requires both to be static members visible to this partial class. The getter
        /// has no setter and no other side effect, so code outside the resource tables cannot
        /// change the returned text through this property.
        /// </summary>
        public static string Settings_BaseMapSettings_DefaultProviderId_DisplayName {
            get {
                // GetString with an explicit culture looks the key up in that culture's resources
                // and, if it is absent there, falls back through parent cultures to the neutral
                // resources. A null resourceCulture means the thread's current UI culture is used.
                // A key found nowhere yields null rather than an exception.
                return ResourceManager.GetString("Settings_BaseMapSettings_DefaultProviderId_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_&lt;Group&gt;_FeatureDescription and Settings_&lt;Group&gt;_FeatureName occur
        /// as a pair for nine groups: BaseMapSettings, FilterSettings, ImportSettings,
        /// KeyboardShortcutSettings, LagCorrectionSettings, LanguageSettings, LicenseSettings,
        /// LineToolsSettings and LupusInversionSettings. Adding a group means adding both
        /// properties and both resource entries.
        /// </summary>
        public static string Settings_BaseMapSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_BaseMapSettings_FeatureDescription", resourceCulture);
            }
        }
        
        /// <summary>
        /// FeatureDescription sorts before FeatureName because, after the shared prefix Feature,
        /// 'D' comes before 'N'. The same comparison ('e' before 'i') puts every _Description entry
        /// directly ahead of its _DisplayName twin throughout the class.
        /// </summary>
        public static string Settings_BaseMapSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_BaseMapSettings_FeatureName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Matching is on the literal alone, and the default ResourceManager lookup is
        /// case-sensitive. Changing "Initialized" to "initialized" in the string while leaving the
        /// property name unchanged would still compile, but the getter would then return null or
        /// fallback text.
        /// </summary>
        public static string Settings_BaseMapSettings_Initialized_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapSettings_Initialized_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// BaseMapSettings ends here with five properties: DefaultProviderId, Initialized and
        /// Providers display names, plus the feature pair.
        /// </summary>
        public static string Settings_BaseMapSettings_Providers_DisplayName {
            get {
                return ResourceManager.GetString("Settings_BaseMapSettings_Providers_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Nine Settings_ColorMapKind_ keys follow: CertR1, GistNcar, Gray, Jet, Magma, Plasma,
        /// Rainbow, Turbo and Viridis. Their position here is alphabetical only. Reordering these
        /// properties changes nothing at run time, because each getter resolves its text by name
        /// and not by position.
        /// </summary>
        public static string Settings_ColorMapKind_CertR1 {
            get {
                return ResourceManager.GetString("Settings_ColorMapKind_CertR1", resourceCulture);
            }
        }
        
        /// <summary>
        /// The literal keeps the mixed casing GistNcar exactly. Under the case-sensitive default
        /// lookup, a resource entry spelled Settings_ColorMapKind_Gistncar would not be found by
        /// this getter.
        /// </summary>
        public static string Settings_ColorMapKind_GistNcar {
            get {
                return ResourceManager.GetString("Settings_ColorMapKind_GistNcar", resourceCulture);
            }
        }
        
        public static string Settings_ColorMapKind_Gray {
            get {
                return ResourceManager.GetString("Settings_ColorMapKind_Gray", resourceCulture);
            }
        }
        
        public static string Settings_ColorMapKind_Jet {
            get {
                return ResourceManager.GetString("Settings_ColorMapKind_Jet", resourceCulture);
            }
        }
        
        /// <summary>
        /// Magma, Plasma, Rainbow, Turbo and Viridis repeat the same single-lookup shape. A
        /// translation added for only some cultures leaves the rest on the neutral fallback text.
        /// </summary>
        public static string Settings_ColorMapKind_Magma {
            get {
                return ResourceManager.GetString("Settings_ColorMapKind_Magma", resourceCulture);
            }
        }
        
        public static string Settings_ColorMapKind_Plasma {
            get {
                return ResourceManager.GetString("Settings_ColorMapKind_Plasma", resourceCulture);
            }
        }
        
        public static string Settings_ColorMapKind_Rainbow {
            get {
                return ResourceManager.GetString("Settings_ColorMapKind_Rainbow", resourceCulture);
            }
        }
        
        public static string Settings_ColorMapKind_Turbo {
            get {
                return ResourceManager.GetString("Settings_ColorMapKind_Turbo", resourceCulture);
            }
        }
        
        public static string Settings_ColorMapKind_Viridis {
            get {
                return ResourceManager.GetString("Settings_ColorMapKind_Viridis", resourceCulture);
            }
        }
        
        /// <summary>
        /// ConsoleLogSettings has three settings, Enable, Layout and MinimumLevel, each with a
        /// _Description and a _DisplayName key, giving six properties. CrashFileLogSettings and
        /// FileLogSettings below repeat those three and add LogDirectory, for eight properties
        /// each.
        /// </summary>
        public static string Settings_ConsoleLogSettings_Enable_Description {
            get {
                return ResourceManager.GetString("Settings_ConsoleLogSettings_Enable_Description", resourceCulture);
            }
        }
        
        public static string Settings_ConsoleLogSettings_Enable_DisplayName {
            get {
                return ResourceManager.GetString("Settings_ConsoleLogSettings_Enable_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// The Layout pair is independent of the Enable pair. A caller showing both reads
        /// resourceCulture once per property, so both reflect the same culture only if nothing
        /// changes it between the reads.
        /// </summary>
        public static string Settings_ConsoleLogSettings_Layout_Description {
            get {
                return ResourceManager.GetString("Settings_ConsoleLogSettings_Layout_Description", resourceCulture);
            }
        }
        
        public static string Settings_ConsoleLogSettings_Layout_DisplayName {
            get {
                return ResourceManager.GetString("Settings_ConsoleLogSettings_Layout_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_ConsoleLogSettings_MinimumLevel_Description {
            get {
                return ResourceManager.GetString("Settings_ConsoleLogSettings_MinimumLevel_Description", resourceCulture);
            }
        }
        
        public static string Settings_ConsoleLogSettings_MinimumLevel_DisplayName {
            get {
                return ResourceManager.GetString("Settings_ConsoleLogSettings_MinimumLevel_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_ConstraintMode_ has exactly two members, LCI and SCI. The names are used as
        /// they stand, and the lookup needs the literal's uppercase letters unchanged.
        /// </summary>
        public static string Settings_ConstraintMode_LCI {
            get {
                return ResourceManager.GetString("Settings_ConstraintMode_LCI", resourceCulture);
            }
        }
        
        public static string Settings_ConstraintMode_SCI {
            get {
                return ResourceManager.GetString("Settings_ConstraintMode_SCI", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_Constraints_ and Settings_ConstraintMode_ diverge only after "Constraint".
        /// Lowered, 'm' sorts before 's', which is why the Mode pair comes first and the Loose,
        /// Normal and Strict trio follows directly.
        /// </summary>
        public static string Settings_Constraints_Loose {
            get {
                return ResourceManager.GetString("Settings_Constraints_Loose", resourceCulture);
            }
        }
        
        public static string Settings_Constraints_Normal {
            get {
                return ResourceManager.GetString("Settings_Constraints_Normal", resourceCulture);
            }
        }
        
        public static string Settings_Constraints_Strict {
            get {
                return ResourceManager.GetString("Settings_Constraints_Strict", resourceCulture);
            }
        }
        
        /// <summary>
        /// CrashFileLogSettings begins its eight properties here. The key uses the segment
        /// CrashFileLogSettings, while the related category key further down uses
        /// LoggingSettings_CrashLog. Each getter must carry its own spelling, since neither key is
        /// derived from the other.
        /// </summary>
        public static string Settings_CrashFileLogSettings_Enable_Description {
            get {
                return ResourceManager.GetString("Settings_CrashFileLogSettings_Enable_Description", resourceCulture);
            }
        }
        
        public static string Settings_CrashFileLogSettings_Enable_DisplayName {
            get {
                return ResourceManager.GetString("Settings_CrashFileLogSettings_Enable_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_CrashFileLogSettings_Layout_Description {
            get {
                return ResourceManager.GetString("Settings_CrashFileLogSettings_Layout_Description", resourceCulture);
            }
        }
        
        public static string Settings_CrashFileLogSettings_Layout_DisplayName {
            get {
                return ResourceManager.GetString("Settings_CrashFileLogSettings_Layout_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// LogDirectory sorts between Layout and MinimumLevel because "La" comes before "Lo", which
        /// comes before "Mi". That explains why the directory pair sits in the middle of the group
        /// and not at its end.
        /// </summary>
        public static string Settings_CrashFileLogSettings_LogDirectory_Description {
            get {
                return ResourceManager.GetString("Settings_CrashFileLogSettings_LogDirectory_Description", resourceCulture);
            }
        }
        
        public static string Settings_CrashFileLogSettings_LogDirectory_DisplayName {
            get {
                return ResourceManager.GetString("Settings_CrashFileLogSettings_LogDirectory_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_CrashFileLogSettings_MinimumLevel_Description {
            get {
                return ResourceManager.GetString("Settings_CrashFileLogSettings_MinimumLevel_Description", resourceCulture);
            }
        }
        
        public static string Settings_CrashFileLogSettings_MinimumLevel_DisplayName {
            get {
                return ResourceManager.GetString("Settings_CrashFileLogSettings_MinimumLevel_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// DatabaseLogSettings has four properties: Enable and MinimumLevel, each with a
        /// description and a display name.
        /// </summary>
        public static string Settings_DatabaseLogSettings_Enable_Description {
            get {
                return ResourceManager.GetString("Settings_DatabaseLogSettings_Enable_Description", resourceCulture);
            }
        }
        
        public static string Settings_DatabaseLogSettings_Enable_DisplayName {
            get {
                return ResourceManager.GetString("Settings_DatabaseLogSettings_Enable_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_DatabaseLogSettings_MinimumLevel_Description {
            get {
                return ResourceManager.GetString("Settings_DatabaseLogSettings_MinimumLevel_Description", resourceCulture);
            }
        }
        
        public static string Settings_DatabaseLogSettings_MinimumLevel_DisplayName {
            get {
                return ResourceManager.GetString("Settings_DatabaseLogSettings_MinimumLevel_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_DatabaseSettings_FeatureName sits between DatabaseLogSettings and DataSpace
        /// because the order ignores case. Lowered, "databasel…" comes before "databases…" ('l'
        /// before 's'), and "databases…" comes before "dataspace" ('b' before 's'). In a strict
        /// ordinal order, uppercase 'S' (83) would put DataSpace ahead of Database's lowercase 'b'
        /// (98).
        /// </summary>
        public static string Settings_DatabaseSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_DatabaseSettings_FeatureName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_DataSpace_ has two members, Linear and Logarithmic. The
        /// LupusInversionSettings_DataSpace pair further down is a separate set of keys and does
        /// not read these.
        /// </summary>
        public static string Settings_DataSpace_Linear {
            get {
                return ResourceManager.GetString("Settings_DataSpace_Linear", resourceCulture);
            }
        }
        
        public static string Settings_DataSpace_Logarithmic {
            get {
                return ResourceManager.GetString("Settings_DataSpace_Logarithmic", resourceCulture);
            }
        }
        
        /// <summary>
        /// This group spells its flag Enabled, while the log groups spell it Enable. Each literal
        /// must match its own resource entry exactly, so copying a getter between groups without
        /// adjusting the spelling returns null.
        /// </summary>
        public static string Settings_DbDtFilterSettings_Enabled_Description {
            get {
                return ResourceManager.GetString("Settings_DbDtFilterSettings_Enabled_Description", resourceCulture);
            }
        }
        
        public static string Settings_DbDtFilterSettings_Enabled_DisplayName {
            get {
                return ResourceManager.GetString("Settings_DbDtFilterSettings_Enabled_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Minimum completes DbDtFilterSettings with four properties in total. Like every member
        /// here, it is read-only and looked up fresh on each access.
        /// </summary>
        public static string Settings_DbDtFilterSettings_Minimum_Description {
            get {
                return ResourceManager.GetString("Settings_DbDtFilterSettings_Minimum_Description", resourceCulture);
            }
        }
        
        public static string Settings_DbDtFilterSettings_Minimum_DisplayName {
            get {
                return ResourceManager.GetString("Settings_DbDtFilterSettings_Minimum_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_Default has no group segment after Settings_, unlike most keys. The same holds
        /// for the three Settings_DiscardChanges keys and Settings_KeepEditing. Lookup treats them
        /// exactly like the grouped keys.
        /// </summary>
        public static string Settings_Default {
            get {
                return ResourceManager.GetString("Settings_Default", resourceCulture);
            }
        }
        
        /// <summary>
        /// Confirm, Message and Title are three separate lookups with no shared state beyond
        /// resourceCulture. The text Settings_KeepEditing returns is likewise fetched on its own.
        /// </summary>
        public static string Settings_DiscardChangesConfirm {
            get {
                return ResourceManager.GetString("Settings_DiscardChangesConfirm", resourceCulture);
            }
        }
        
        public static string Settings_DiscardChangesMessage {
            get {
                return ResourceManager.GetString("Settings_DiscardChangesMessage", resourceCulture);
            }
        }
        
        public static string Settings_DiscardChangesTitle {
            get {
                return ResourceManager.GetString("Settings_DiscardChangesTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// EnoughPointsFilterSettings has a single setting, MinimumPoints, with its description and
        /// display name.
        /// </summary>
        public static string Settings_EnoughPointsFilterSettings_MinimumPoints_Description {
            get {
                return ResourceManager.GetString("Settings_EnoughPointsFilterSettings_MinimumPoints_Description", resourceCulture);
            }
        }
        
        public static string Settings_EnoughPointsFilterSettings_MinimumPoints_DisplayName {
            get {
                return ResourceManager.GetString("Settings_EnoughPointsFilterSettings_MinimumPoints_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_ExportDataType_ has three members: Model, RawStack and StationStack. "Model"
        /// sorts first because 'M' comes before 'R' and 'S'.
        /// </summary>
        public static string Settings_ExportDataType_Model {
            get {
                return ResourceManager.GetString("Settings_ExportDataType_Model", resourceCulture);
            }
        }
        
        public static string Settings_ExportDataType_RawStack {
            get {
                return ResourceManager.GetString("Settings_ExportDataType_RawStack", resourceCulture);
            }
        }
        
        public static string Settings_ExportDataType_StationStack {
            get {
                return ResourceManager.GetString("Settings_ExportDataType_StationStack", resourceCulture);
            }
        }
        
        /// <summary>
        /// FileLogSettings mirrors CrashFileLogSettings key for key, apart from the group segment.
        /// The two groups do not share strings, so each needs its own translations.
        /// </summary>
        public static string Settings_FileLogSettings_Enable_Description {
            get {
                return ResourceManager.GetString("Settings_FileLogSettings_Enable_Description", resourceCulture);
            }
        }
        
        public static string Settings_FileLogSettings_Enable_DisplayName {
            get {
                return ResourceManager.GetString("Settings_FileLogSettings_Enable_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_FileLogSettings_Layout_Description {
            get {
                return ResourceManager.GetString("Settings_FileLogSettings_Layout_Description", resourceCulture);
            }
        }
        
        public static string Settings_FileLogSettings_Layout_DisplayName {
            get {
                return ResourceManager.GetString("Settings_FileLogSettings_Layout_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_FileLogSettings_LogDirectory_Description {
            get {
                return ResourceManager.GetString("Settings_FileLogSettings_LogDirectory_Description", resourceCulture);
            }
        }
        
        public static string Settings_FileLogSettings_LogDirectory_DisplayName {
            get {
                return ResourceManager.GetString("Settings_FileLogSettings_LogDirectory_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_FileLogSettings_MinimumLevel_Description {
            get {
                return ResourceManager.GetString("Settings_FileLogSettings_MinimumLevel_Description", resourceCulture);
            }
        }
        
        public static string Settings_FileLogSettings_MinimumLevel_DisplayName {
            get {
                return ResourceManager.GetString("Settings_FileLogSettings_MinimumLevel_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_FilterSettings_ groups come before Settings_FilterSettingsMoment_ groups. Once
        /// letters are lowered, '_' (95) sorts before 'm' (109), so "FilterSettings_…" precedes
        /// "FilterSettingsMoment…". In a strict ordinal order, uppercase 'M' (77) would have come
        /// first.
        /// </summary>
        public static string Settings_FilterSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_FilterSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_FilterSettings_FeatureName", resourceCulture);
            }
        }
        
        /// <summary>
        /// highMoment and lowMoment start lowercase both in the key and in the property name. Under
        /// a case-sensitive lookup the literal must keep that lowercase first letter, even though
        /// the neighbouring segments are capitalised.
        /// </summary>
        public static string Settings_FilterSettings_highMoment_CategoryDescription {
            get {
                return ResourceManager.GetString("Settings_FilterSettings_highMoment_CategoryDescription", resourceCulture);
            }
        }
        
        /// <summary>
        /// highMoment sorts after FeatureName because lowered 'h' follows 'f'. lowMoment then
        /// follows highMoment because 'l' follows 'h'.
        /// </summary>
        public static string Settings_FilterSettings_highMoment_CategoryName {
            get {
                return ResourceManager.GetString("Settings_FilterSettings_highMoment_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettings_lowMoment_CategoryDescription {
            get {
                return ResourceManager.GetString("Settings_FilterSettings_lowMoment_CategoryDescription", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettings_lowMoment_CategoryName {
            get {
                return ResourceManager.GetString("Settings_FilterSettings_lowMoment_CategoryName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_FilterSettingsMoment_ holds eight subgroups: DbDtSettings,
        /// EnoughPointsSettings, MinimumGatesSettings, SignSettings, SlopeSettings, SpikeSettings,
        /// StdSettings and TxSettings. Each has a CategoryDescription and a CategoryName, giving
        /// sixteen properties.
        /// </summary>
        public static string Settings_FilterSettingsMoment_DbDtSettings_CategoryDescription {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_DbDtSettings_CategoryDescription", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_DbDtSettings_CategoryName {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_DbDtSettings_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_EnoughPointsSettings_CategoryDescription {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_EnoughPointsSettings_CategoryDescription", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_EnoughPointsSettings_CategoryName {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_EnoughPointsSettings_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_MinimumGatesSettings_CategoryDescription {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_MinimumGatesSettings_CategoryDescription", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_MinimumGatesSettings_CategoryName {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_MinimumGatesSettings_CategoryName", resourceCulture);
            }
        }
        
        /// <summary>
        /// SignSettings, SlopeSettings, SpikeSettings and StdSettings all start with S. They are
        /// ordered by their next letters, 'i', 'l', 'p' and 't'.
        /// </summary>
        public static string Settings_FilterSettingsMoment_SignSettings_CategoryDescription {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_SignSettings_CategoryDescription", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_SignSettings_CategoryName {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_SignSettings_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_SlopeSettings_CategoryDescription {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_SlopeSettings_CategoryDescription", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_SlopeSettings_CategoryName {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_SlopeSettings_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_SpikeSettings_CategoryDescription {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_SpikeSettings_CategoryDescription", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_SpikeSettings_CategoryName {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_SpikeSettings_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_StdSettings_CategoryDescription {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_StdSettings_CategoryDescription", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_StdSettings_CategoryName {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_StdSettings_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_TxSettings_CategoryDescription {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_TxSettings_CategoryDescription", resourceCulture);
            }
        }
        
        public static string Settings_FilterSettingsMoment_TxSettings_CategoryName {
            get {
                return ResourceManager.GetString("Settings_FilterSettingsMoment_TxSettings_CategoryName", resourceCulture);
            }
        }
        
        /// <summary>
        /// ImportSettings has a single setting, MinimumCurrentThreshold, plus the feature pair, for
        /// four properties.
        /// </summary>
        public static string Settings_ImportSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_ImportSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_ImportSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_ImportSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_ImportSettings_MinimumCurrentThreshold_Description {
            get {
                return ResourceManager.GetString("Settings_ImportSettings_MinimumCurrentThreshold_Description", resourceCulture);
            }
        }
        
        public static string Settings_ImportSettings_MinimumCurrentThreshold_DisplayName {
            get {
                return ResourceManager.GetString("Settings_ImportSettings_MinimumCurrentThreshold_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_InstrumentType_ has eight members: dTEM, floatTEM, sTEM, sTEMp, TEM2Go, tTEM,
        /// Unknown and xTEM. Their mixed casing must be preserved in each literal. Ordering ignores
        /// case, so "sTEM" precedes "sTEMp" as its prefix, and "TEM2Go" precedes "tTEM" because
        /// lowered "tem2go" and "ttem" differ at the second character, where 'e' comes before 't'.
        /// </summary>
        public static string Settings_InstrumentType_dTEM {
            get {
                return ResourceManager.GetString("Settings_InstrumentType_dTEM", resourceCulture);
            }
        }
        
        public static string Settings_InstrumentType_floatTEM {
            get {
                return ResourceManager.GetString("Settings_InstrumentType_floatTEM", resourceCulture);
            }
        }
        
        public static string Settings_InstrumentType_sTEM {
            get {
                return ResourceManager.GetString("Settings_InstrumentType_sTEM", resourceCulture);
            }
        }
        
        public static string Settings_InstrumentType_sTEMp {
            get {
                return ResourceManager.GetString("Settings_InstrumentType_sTEMp", resourceCulture);
            }
        }
        
        public static string Settings_InstrumentType_TEM2Go {
            get {
                return ResourceManager.GetString("Settings_InstrumentType_TEM2Go", resourceCulture);
            }
        }
        
        public static string Settings_InstrumentType_tTEM {
            get {
                return ResourceManager.GetString("Settings_InstrumentType_tTEM", resourceCulture);
            }
        }
        
        /// <summary>
        /// Unknown sorts after tTEM because 'u' follows 't', and before xTEM because 'u' precedes
        /// 'x'. Its key needs a resource entry like any other member.
        /// </summary>
        public static string Settings_InstrumentType_Unknown {
            get {
                return ResourceManager.GetString("Settings_InstrumentType_Unknown", resourceCulture);
            }
        }
        
        public static string Settings_InstrumentType_xTEM {
            get {
                return ResourceManager.GetString("Settings_InstrumentType_xTEM", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_InterpolationResolution_ has four members: High, Low, Medium and Ultra. They
        /// are listed alphabetically, so this order says nothing about any ranking among them.
        /// </summary>
        public static string Settings_InterpolationResolution_High {
            get {
                return ResourceManager.GetString("Settings_InterpolationResolution_High", resourceCulture);
            }
        }
        
        public static string Settings_InterpolationResolution_Low {
            get {
                return ResourceManager.GetString("Settings_InterpolationResolution_Low", resourceCulture);
            }
        }
        
        public static string Settings_InterpolationResolution_Medium {
            get {
                return ResourceManager.GetString("Settings_InterpolationResolution_Medium", resourceCulture);
            }
        }
        
        public static string Settings_InterpolationResolution_Ultra {
            get {
                return ResourceManager.GetString("Settings_InterpolationResolution_Ultra", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_KeepEditing sorts before the KeyboardShortcutSettings keys because lowered
        /// "kee" precedes "key" ('e' before 'y').
        /// </summary>
        public static string Settings_KeepEditing {
            get {
                return ResourceManager.GetString("Settings_KeepEditing", resourceCulture);
            }
        }
        
        /// <summary>
        /// KeyboardShortcutSettings holds ten properties: three actions (DisableSelectedData,
        /// EnableSelectedData, ResetLayout), each with a description and a display name; two
        /// Section_ display names (DataSelection, Layout); and the feature pair.
        /// </summary>
        public static string Settings_KeyboardShortcutSettings_DisableSelectedData_Description {
            get {
                return ResourceManager.GetString("Settings_KeyboardShortcutSettings_DisableSelectedData_Description", resourceCulture);
            }
        }
        
        public static string Settings_KeyboardShortcutSettings_DisableSelectedData_DisplayName {
            get {
                return ResourceManager.GetString("Settings_KeyboardShortcutSettings_DisableSelectedData_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_KeyboardShortcutSettings_EnableSelectedData_Description {
            get {
                return ResourceManager.GetString("Settings_KeyboardShortcutSettings_EnableSelectedData_Description", resourceCulture);
            }
        }
        
        public static string Settings_KeyboardShortcutSettings_EnableSelectedData_DisplayName {
            get {
                return ResourceManager.GetString("Settings_KeyboardShortcutSettings_EnableSelectedData_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_KeyboardShortcutSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_KeyboardShortcutSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_KeyboardShortcutSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_KeyboardShortcutSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_KeyboardShortcutSettings_ResetLayout_Description {
            get {
                return ResourceManager.GetString("Settings_KeyboardShortcutSettings_ResetLayout_Description", resourceCulture);
            }
        }
        
        public static string Settings_KeyboardShortcutSettings_ResetLayout_DisplayName {
            get {
                return ResourceManager.GetString("Settings_KeyboardShortcutSettings_ResetLayout_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Section_ keys carry only a _DisplayName. They sort after ResetLayout because 'S' follows
        /// 'R', and DataSelection comes before Layout within them.
        /// </summary>
        public static string Settings_KeyboardShortcutSettings_Section_DataSelection_DisplayName {
            get {
                return ResourceManager.GetString("Settings_KeyboardShortcutSettings_Section_DataSelection_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_KeyboardShortcutSettings_Section_Layout_DisplayName {
            get {
                return ResourceManager.GetString("Settings_KeyboardShortcutSettings_Section_Layout_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_KeyGesture_ has two members, Collision and Recording. They follow the
        /// keyboard-shortcut keys because lowered "keyb" precedes "keyg".
        /// </summary>
        public static string Settings_KeyGesture_Collision {
            get {
                return ResourceManager.GetString("Settings_KeyGesture_Collision", resourceCulture);
            }
        }
        
        public static string Settings_KeyGesture_Recording {
            get {
                return ResourceManager.GetString("Settings_KeyGesture_Recording", resourceCulture);
            }
        }
        
        /// <summary>
        /// LagCorrectionSettings holds eight properties: CorrectionMarginInMeters, HoldSpeed and
        /// MaxInterpolationGap, each with a description and a display name, plus the feature pair.
        /// </summary>
        public static string Settings_LagCorrectionSettings_CorrectionMarginInMeters_Description {
            get {
                return ResourceManager.GetString("Settings_LagCorrectionSettings_CorrectionMarginInMeters_Description", resourceCulture);
            }
        }
        
        public static string Settings_LagCorrectionSettings_CorrectionMarginInMeters_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LagCorrectionSettings_CorrectionMarginInMeters_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LagCorrectionSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_LagCorrectionSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_LagCorrectionSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_LagCorrectionSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_LagCorrectionSettings_HoldSpeed_Description {
            get {
                return ResourceManager.GetString("Settings_LagCorrectionSettings_HoldSpeed_Description", resourceCulture);
            }
        }
        
        public static string Settings_LagCorrectionSettings_HoldSpeed_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LagCorrectionSettings_HoldSpeed_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LagCorrectionSettings_MaxInterpolationGap_Description {
            get {
                return ResourceManager.GetString("Settings_LagCorrectionSettings_MaxInterpolationGap_Description", resourceCulture);
            }
        }
        
        public static string Settings_LagCorrectionSettings_MaxInterpolationGap_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LagCorrectionSettings_MaxInterpolationGap_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// LanguageSettings has four properties: the feature pair and the Language setting's
        /// description and display name. Their values depend on resourceCulture like every other
        /// entry.
        /// </summary>
        public static string Settings_LanguageSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_LanguageSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_LanguageSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_LanguageSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_LanguageSettings_Language_Description {
            get {
                return ResourceManager.GetString("Settings_LanguageSettings_Language_Description", resourceCulture);
            }
        }
        
        public static string Settings_LanguageSettings_Language_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LanguageSettings_Language_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// LicenseSettings has six properties: the feature pair, ProductKey and
        /// ReleaseLicenseOnExit. Each getter only reads a string resource; nothing here stores,
        /// checks or releases anything.
        /// </summary>
        public static string Settings_LicenseSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_LicenseSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_LicenseSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_LicenseSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_LicenseSettings_ProductKey_Description {
            get {
                return ResourceManager.GetString("Settings_LicenseSettings_ProductKey_Description", resourceCulture);
            }
        }
        
        public static string Settings_LicenseSettings_ProductKey_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LicenseSettings_ProductKey_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LicenseSettings_ReleaseLicenseOnExit_Description {
            get {
                return ResourceManager.GetString("Settings_LicenseSettings_ReleaseLicenseOnExit_Description", resourceCulture);
            }
        }
        
        public static string Settings_LicenseSettings_ReleaseLicenseOnExit_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LicenseSettings_ReleaseLicenseOnExit_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// LineToolsSettings has eight properties: LagDisplacementBufferMeters,
        /// ManualSearchRadiusMeters and MinLineLengthMeters, each with a description and a display
        /// name, plus the feature pair.
        /// </summary>
        public static string Settings_LineToolsSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_LineToolsSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_LineToolsSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_LineToolsSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_LineToolsSettings_LagDisplacementBufferMeters_Description {
            get {
                return ResourceManager.GetString("Settings_LineToolsSettings_LagDisplacementBufferMeters_Description", resourceCulture);
            }
        }
        
        public static string Settings_LineToolsSettings_LagDisplacementBufferMeters_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LineToolsSettings_LagDisplacementBufferMeters_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LineToolsSettings_ManualSearchRadiusMeters_Description {
            get {
                return ResourceManager.GetString("Settings_LineToolsSettings_ManualSearchRadiusMeters_Description", resourceCulture);
            }
        }
        
        public static string Settings_LineToolsSettings_ManualSearchRadiusMeters_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LineToolsSettings_ManualSearchRadiusMeters_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LineToolsSettings_MinLineLengthMeters_Description {
            get {
                return ResourceManager.GetString("Settings_LineToolsSettings_MinLineLengthMeters_Description", resourceCulture);
            }
        }
        
        public static string Settings_LineToolsSettings_MinLineLengthMeters_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LineToolsSettings_MinLineLengthMeters_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_LoggingSettings_ has four category names (ConsoleLog, CrashLog, DatabaseLog,
        /// FileLog) and a FeatureName. FeatureName lands between DatabaseLog and FileLog because
        /// lowered "fe" precedes "fi".
        /// </summary>
        public static string Settings_LoggingSettings_ConsoleLog_CategoryName {
            get {
                return ResourceManager.GetString("Settings_LoggingSettings_ConsoleLog_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_LoggingSettings_CrashLog_CategoryName {
            get {
                return ResourceManager.GetString("Settings_LoggingSettings_CrashLog_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_LoggingSettings_DatabaseLog_CategoryName {
            get {
                return ResourceManager.GetString("Settings_LoggingSettings_DatabaseLog_CategoryName", resourceCulture);
            }
        }
        
        public static string Settings_LoggingSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_LoggingSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_LoggingSettings_FileLog_CategoryName {
            get {
                return ResourceManager.GetString("Settings_LoggingSettings_FileLog_CategoryName", resourceCulture);
            }
        }
        
        /// <summary>
        /// Settings_LogLevelEnum_ has six members: Debug, Error, Fatal, Info, Trace and Warn. They
        /// are listed alphabetically, so their position here gives no severity order to rely on.
        /// </summary>
        public static string Settings_LogLevelEnum_Debug {
            get {
                return ResourceManager.GetString("Settings_LogLevelEnum_Debug", resourceCulture);
            }
        }
        
        public static string Settings_LogLevelEnum_Error {
            get {
                return ResourceManager.GetString("Settings_LogLevelEnum_Error", resourceCulture);
            }
        }
        
        public static string Settings_LogLevelEnum_Fatal {
            get {
                return ResourceManager.GetString("Settings_LogLevelEnum_Fatal", resourceCulture);
            }
        }
        
        public static string Settings_LogLevelEnum_Info {
            get {
                return ResourceManager.GetString("Settings_LogLevelEnum_Info", resourceCulture);
            }
        }
        
        public static string Settings_LogLevelEnum_Trace {
            get {
                return ResourceManager.GetString("Settings_LogLevelEnum_Trace", resourceCulture);
            }
        }
        
        public static string Settings_LogLevelEnum_Warn {
            get {
                return ResourceManager.GetString("Settings_LogLevelEnum_Warn", resourceCulture);
            }
        }
        
        /// <summary>
        /// LupusInversionSettings supplies the last eleven properties. DataSpace,
        /// FirstLayerBoundary, InversionConstraintMode and LastLayerBoundary each have a
        /// description and a display name, ExecuteLupusWith has a description, and the group has
        /// the feature pair.
        /// </summary>
        public static string Settings_LupusInversionSettings_DataSpace_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_DataSpace_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_DataSpace_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_DataSpace_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_ExecuteLupusWith_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_ExecuteLupusWith_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_FeatureDescription {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_FeatureDescription", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_FeatureName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_FeatureName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_FirstLayerBoundary_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_FirstLayerBoundary_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_FirstLayerBoundary_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_FirstLayerBoundary_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        /// InversionConstraintMode sorts after FirstLayerBoundary ('I' after 'F') and before
        /// LastLayerBoundary ('I' before 'L'). Its text is looked up independently of the
        /// Settings_ConstraintMode_ members.
        /// </summary>
        public static string Settings_LupusInversionSettings_InversionConstraintMode_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_InversionConstraintMode_Description", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_InversionConstraintMode_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_InversionConstraintMode_DisplayName", resourceCulture);
            }
        }
        
        public static string Settings_LupusInversionSettings_LastLayerBoundary_Description {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LastLayerBoundary_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// This is the last entry. A key added after it would still resolve, since lookup depends
        /// only on the literal, but it would interrupt the alphabetical run that the rest of the
        /// class follows.
        /// </summary>
        public static string Settings_LupusInversionSettings_LastLayerBoundary_DisplayName {
            get {
                return ResourceManager.GetString("Settings_LupusInversionSettings_LastLayerBoundary_DisplayName", resourceCulture);
            }
        }
    }
}
