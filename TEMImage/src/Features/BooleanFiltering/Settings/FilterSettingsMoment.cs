/*
 * Groups the eight filter setting blocks used for one moment. Each block is a settable concrete
 * property that carries the category attribute. Each is paired with a read-only interface property
 * that returns that same instance, so code reading IFilterSettingsMoment sees whatever object was
 * last assigned. Every block starts as a new instance of its class. A moment built without an
 * initializer, or with only some blocks set as FilterSettings does, therefore takes class defaults
 * for the rest.
 */
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.BooleanFiltering.Settings
{
    public class FilterSettingsMoment : IFilterSettingsMoment
    {
        [AppSettingsCategory(
            CategoryNameKey = "Settings_FilterSettingsMoment_TxSettings_CategoryName",
            DescriptionKey = "Settings_FilterSettingsMoment_TxSettings_CategoryDescription")]
        public TxFilterSettings TxSettings { get; set; } = new();
        /// <summary>
        /// Returns TxSettings itself, so later edits to its properties are visible here at once.
        /// </summary>
        public ITxFilterSettings Tx => TxSettings; //IFilterSettingsMoment contract

        [AppSettingsCategory(
            CategoryNameKey = "Settings_FilterSettingsMoment_DbDtSettings_CategoryName",
            DescriptionKey = "Settings_FilterSettingsMoment_DbDtSettings_CategoryDescription")]
        public DbDtFilterSettings DbDtSettings { get; set; } = new();
        public IDbDtFilterSettings Dbdt => DbDtSettings; //IFilterSettingsMoment contract

        [AppSettingsCategory(
            CategoryNameKey = "Settings_FilterSettingsMoment_SpikeSettings_CategoryName",
            DescriptionKey = "Settings_FilterSettingsMoment_SpikeSettings_CategoryDescription")]
        public SpikeFilterSettings SpikeSettings { get; set; } = new();
        /// <summary>
        /// Neither moment in FilterSettings assigns this block, so both moments share the
        /// SpikeFilterSettings class defaults.
        /// </summary>
        public ISpikeFilterSettings Spike => SpikeSettings; //IFilterSettingsMoment contract

        [AppSettingsCategory(
            CategoryNameKey = "Settings_FilterSettingsMoment_SlopeSettings_CategoryName",
            DescriptionKey = "Settings_FilterSettingsMoment_SlopeSettings_CategoryDescription")]
        public SlopeFilterSettings SlopeSettings { get; set; } = new();
        public ISlopeFilterSettings Slope => SlopeSettings; //IFilterSettingsMoment contract

        [AppSettingsCategory(
            CategoryNameKey = "Settings_FilterSettingsMoment_SignSettings_CategoryName",
            DescriptionKey = "Settings_FilterSettingsMoment_SignSettings_CategoryDescription")]
        public SignFilterSettings SignSettings { get; set; } = new();
        /// <summary>
        /// Sign is the only block whose Enabled starts false, because SignFilterSettings gives it
        /// no initializer.
        /// </summary>
        public ISignFilterSettings Sign => SignSettings; //IFilterSettingsMoment contract

        [AppSettingsCategory(
            CategoryNameKey = "Settings_FilterSettingsMoment_StdSettings_CategoryName",
            DescriptionKey = "Settings_FilterSettingsMoment_StdSettings_CategoryDescription")]
        public StdFilterSettings StdSettings { get; set; } = new();
        public IStdFilterSettings Std => StdSettings; //IFilterSettingsMoment contract

        [AppSettingsCategory(
            CategoryNameKey = "Settings_FilterSettingsMoment_EnoughPointsSettings_CategoryName",
            DescriptionKey = "Settings_FilterSettingsMoment_EnoughPointsSettings_CategoryDescription")]
        public EnoughPointsFilterSettings EnoughPointsSettings { get; set; } = new();
        /// <summary>
        /// EnoughPoints is the only block with no Enabled flag.
        /// </summary>
        public IEnoughPointsFilterSettings EnoughPoints => EnoughPointsSettings; //IFilterSettingsMoment contract

        /// <summary>
        /// FilterSettingsUpgradeOverride checks both moments for the key MinimumGatesSettings, and
        /// resets the whole feature to new defaults when it is absent. Renaming this property would
        /// therefore trigger that reset.
        /// </summary>
        [AppSettingsCategory(
            CategoryNameKey = "Settings_FilterSettingsMoment_MinimumGatesSettings_CategoryName",
            DescriptionKey = "Settings_FilterSettingsMoment_MinimumGatesSettings_CategoryDescription")]
        public MinimumGatesFilterSettings MinimumGatesSettings { get; set; } = new();
        public IMinimumGatesFilterSettings MinimumGates => MinimumGatesSettings; //IFilterSettingsMoment contract
    }
}
