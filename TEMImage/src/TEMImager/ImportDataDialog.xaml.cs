/*
 * Collects import settings in a WPF window: a data type, a data directory, an optional line file,
 * a station interval and a renumber flag. The constructor stores the project details and the
 * allowed types, loads the station interval from UserSettings, then calls
 * ApplyAllowedDataTypeConstraints to enable radios, pick a starting type and refresh the groups.
 * The radio, browse and clear handlers update the public properties and call ValidateForm, which
 * enables OK once an allowed type and a directory are set. OKButton_Click rechecks the paths and
 * parses the interval before setting DialogResult, so callers should read the properties only
 * after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;

namespace TEMImager
{
    public partial class ImportDataDialog : Window
    {
        private readonly string _projectName;
        private readonly string _projectPath;
        /// <summary>
        /// Types the caller permits. None is never treated as allowed, even if passed in, because
        /// IsDataTypeAllowed rejects it explicitly.
        /// </summary>
        private readonly HashSet<DataType> _allowedDataTypes;

        /// <summary>
        /// STEM and STEMProfiler share the single STEMRadio button, so the radio alone does not
        /// tell them apart.
        /// </summary>
        public enum DataType
        {
            None,
            STEM,
            STEMProfiler,
            TEM2Go,
            TTEM
        }

        /// <summary>
        /// Mirrors DataType without None, so a saved preference of "None" fails to parse and the
        /// fallback order is used instead.
        /// </summary>
        private enum UserSettingsPreference
        {
            STEM,
            STEMProfiler,
            TEM2Go,
            TTEM
        }

        /// <summary>
        /// A null allowedDataTypes means every type except None. InitializeComponent must run first
        /// so the named controls exist before they are filled.
        /// </summary>
        public ImportDataDialog(string projectName, string projectPath = "", IEnumerable<DataType> allowedDataTypes = null)
        {
            InitializeComponent();

            _projectName = projectName;
            _projectPath = projectPath;
            _allowedDataTypes = allowedDataTypes != null
                ? new HashSet<DataType>(allowedDataTypes)
                : new HashSet<DataType>(Enum.GetValues(typeof(DataType)).Cast<DataType>().Where(dt => dt != DataType.None));

            // Load Station Interval from settings
            StationInterval = UserSettings.Instance.StationInterval;
            if (StationIntervalTextBox != null)
            {
                // "F1" shows one decimal place, e.g. 12.34 appears as "12.3". Both this and the
                // parse in OKButton_Click use the current culture.
                StationIntervalTextBox.Text = StationInterval.ToString("F1");
            }

            // Set project information
            if (!string.IsNullOrEmpty(_projectName))
            {
                ProjectInfoTextBlock.Text = $"Importing data into Project: {_projectName}";
                if (!string.IsNullOrEmpty(_projectPath))
                {
                    ProjectInfoTextBlock.ToolTip = $"Project Path: {_projectPath}";
                }
            }
            else
            {
                ProjectInfoTextBlock.Text = "No project loaded";
            }

            // Runs last because it reads _allowedDataTypes and SelectedDataType, which is still
            // None here.
            ApplyAllowedDataTypeConstraints();
        }

        public DataType SelectedDataType { get; private set; }

        public string SelectedDataDirectory { get; private set; } = string.Empty;

        public string SelectedLineFile { get; private set; } = string.Empty;

        /// <summary>
        /// The 5.0 default is replaced in the constructor by the value from UserSettings.
        /// </summary>
        public double StationInterval { get; private set; } = 5.0;

        /// <summary>
        /// Set only in OKButton_Click, from the checkbox state.
        /// </summary>
        public bool RenumberConflictingLines { get; private set; }

        private bool IsDataTypeAllowed(DataType dataType)
        {
            return dataType != DataType.None && _allowedDataTypes.Contains(dataType);
        }

        /// <summary>
        /// The default branch returns None for a value outside the four names, for example when
        /// Enum.TryParse accepts a numeric string such as "7".
        /// </summary>
        private DataType MapPreferenceToDataType(UserSettingsPreference pref)
        {
            switch (pref)
            {
                case UserSettingsPreference.TEM2Go:
                    return DataType.TEM2Go;
                case UserSettingsPreference.TTEM:
                    return DataType.TTEM;
                case UserSettingsPreference.STEM:
                    return DataType.STEM;
                case UserSettingsPreference.STEMProfiler:
                    return DataType.STEMProfiler;
                default:
                    return DataType.None;
            }
        }

        /// <summary>
        /// STEMProfiler checks the same STEM radio but keeps the exact type in SelectedDataType.
        /// None matches no case and leaves everything unchanged.
        /// </summary>
        private void SelectRadio(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.TEM2Go:
                    TEM2GoRadio.IsChecked = true;
                    SelectedDataType = DataType.TEM2Go;
                    break;
                case DataType.TTEM:
                    TTEMRadio.IsChecked = true;
                    SelectedDataType = DataType.TTEM;
                    break;
                case DataType.STEM:
                case DataType.STEMProfiler:
                    STEMRadio.IsChecked = true;
                    SelectedDataType = dataType;
                    break;
            }
        }

        /// <summary>
        /// For example, with only STEMProfiler allowed and no usable saved preference, only
        /// STEMRadio is enabled. The fallback skips TEM2Go, TTEM and STEM, then selects
        /// STEMProfiler.
        /// </summary>
        private void ApplyAllowedDataTypeConstraints()
        {
            bool stemAllowed = IsDataTypeAllowed(DataType.STEM) || IsDataTypeAllowed(DataType.STEMProfiler);
            bool tem2GoAllowed = IsDataTypeAllowed(DataType.TEM2Go);
            bool ttemAllowed = IsDataTypeAllowed(DataType.TTEM);

            STEMRadio.IsEnabled = stemAllowed;
            TEM2GoRadio.IsEnabled = tem2GoAllowed;
            TTEMRadio.IsEnabled = ttemAllowed;

            // At construction SelectedDataType is None, so this branch always runs there. It
            // clears every radio and disables the groups until a type is chosen.
            if (!IsDataTypeAllowed(SelectedDataType))
            {
                SelectedDataType = DataType.None;
                STEMRadio.IsChecked = false;
                TEM2GoRadio.IsChecked = false;
                TTEMRadio.IsChecked = false;
                DataDirGroup.IsEnabled = false;
                LineFileGroup.IsEnabled = false;
                ProcessingOptionsGroup.IsEnabled = false;
            }

            // If nothing selected, try using user settings preference
            if (SelectedDataType == DataType.None)
            {
                // Load preferred data type from settings
                if (Enum.TryParse(UserSettings.Instance.PreferredImportDataType, true, out UserSettingsPreference pref))
                {
                    DataType preferredType = MapPreferenceToDataType(pref);
                    if (preferredType != DataType.None && IsDataTypeAllowed(preferredType))
                    {
                        SelectRadio(preferredType);
                    }
                }

                // If still none, pick the first allowed
                if (SelectedDataType == DataType.None)
                {
                    // FirstOrDefault yields default(DataType), which is None, when nothing is
                    // allowed (e.g. an empty list). SelectRadio(None) then does nothing and the
                    // form stays disabled.
                    var fallback = new[] { DataType.TEM2Go, DataType.TTEM, DataType.STEM, DataType.STEMProfiler }
                        .FirstOrDefault(IsDataTypeAllowed);
                    SelectRadio(fallback);
                }
            }

            // Re-enables the groups that match the chosen type, then refreshes the OK button.
            UpdateUIForDataType();
            ValidateForm();
        }

        /// <summary>
        /// Shared Checked handler for the three radios. A radio for a disallowed type is unchecked
        /// again and the selection reset to None.
        /// </summary>
        private void DataType_Checked(object sender, RoutedEventArgs e)
        {
            // Enabled eagerly, but UpdateUIForDataType below sets it again from the final
            // SelectedDataType.
            DataDirGroup.IsEnabled = true;

            if (STEMRadio.IsChecked == true)
            {
                if (!IsDataTypeAllowed(DataType.STEM) && !IsDataTypeAllowed(DataType.STEMProfiler))
                {
                    STEMRadio.IsChecked = false;
                    SelectedDataType = DataType.None;
                }
                else
                {
                    // Default to STEM if allowed; otherwise STEMProfiler
                    SelectedDataType = _allowedDataTypes.Contains(DataType.STEM) ? DataType.STEM : DataType.STEMProfiler;
                }
            }
            else if (TEM2GoRadio.IsChecked == true)
            {
                if (!IsDataTypeAllowed(DataType.TEM2Go))
                {
                    TEM2GoRadio.IsChecked = false;
                    SelectedDataType = DataType.None;
                }
                else
                {
                    SelectedDataType = DataType.TEM2Go;
                }
            }
            else if (TTEMRadio.IsChecked == true)
            {
                if (!IsDataTypeAllowed(DataType.TTEM))
                {
                    TTEMRadio.IsChecked = false;
                    SelectedDataType = DataType.None;
                }
                else
                {
                    SelectedDataType = DataType.TTEM;
                }
            }
            
            // Save selection preference to UserSettings
            UserSettings.Instance.PreferredImportDataType = SelectedDataType.ToString();

            UpdateUIForDataType();
            ValidateForm();
        }

        /// <summary>
        /// Only TEM2Go and TTEM use a line file and a station interval. Any non-None type enables
        /// the directory and processing groups.
        /// </summary>
        private void UpdateUIForDataType()
        {
            bool lineFileEnabled = SelectedDataType == DataType.TEM2Go || SelectedDataType == DataType.TTEM;
            LineFileGroup.IsEnabled = lineFileEnabled;

            bool processingEnabled = SelectedDataType != DataType.None;
            ProcessingOptionsGroup.IsEnabled = processingEnabled;
            DataDirGroup.IsEnabled = processingEnabled;

            // Station Interval is only applicable for TEM2Go and TTEM
            bool stationIntervalEnabled = (SelectedDataType == DataType.TEM2Go || SelectedDataType == DataType.TTEM);
            StationIntervalTextBox.IsEnabled = stationIntervalEnabled;

            // For STEM types the renumber box is forced on each time this runs. The user can still
            // clear it afterwards.
            if (SelectedDataType == DataType.STEM || SelectedDataType == DataType.STEMProfiler)
            {
                if (RenumberConflictsCheckBox.IsChecked != true)
                {
                    RenumberConflictsCheckBox.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Cancelling the folder dialog keeps the previous directory and does not revalidate.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "Select the data directory",
                UseDescriptionForTitle = true
            };

            // Set initial directory if project path exists
            if (!string.IsNullOrEmpty(_projectPath) && Directory.Exists(_projectPath))
            {
                dialog.SelectedPath = _projectPath;
            }

            if (dialog.ShowDialog(this) == true)
            {
                DataDirTextBox.Text = dialog.SelectedPath;
                // The text box and the property are set together, and ValidateForm reads the
                // property.
                SelectedDataDirectory = dialog.SelectedPath;
                ValidateForm();
            }
        }

        /// <summary>
        /// The line file is optional. Its initial folder follows the chosen data directory if that
        /// folder still exists.
        /// </summary>
        private void BrowseLineFileButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Line File",
                Filter = "Line files (*.lin)|*.lin|All files (*.*)|*.*",
                DefaultExt = ".lin",
                CheckFileExists = true,
                Multiselect = false
            };

            // Set initial directory to data directory if available
            if (!string.IsNullOrEmpty(SelectedDataDirectory) && Directory.Exists(SelectedDataDirectory))
            {
                dialog.InitialDirectory = SelectedDataDirectory;
            }

            if (dialog.ShowDialog(this) == true)
            {
                SelectedLineFile = dialog.FileName;
                // The box shows only the file name. The full path is kept in the tooltip and in
                // SelectedLineFile.
                LineFileTextBox.Text = Path.GetFileName(dialog.FileName);
                LineFileTextBox.ToolTip = dialog.FileName;
                ClearLineFileButton.IsEnabled = true;
                ValidateForm();
            }
        }

        /// <summary>
        /// Returns to the no-file state. An empty SelectedLineFile skips the line-file check in
        /// OKButton_Click.
        /// </summary>
        private void ClearLineFileButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedLineFile = string.Empty;
            LineFileTextBox.Text = "No line file selected";
            LineFileTextBox.ToolTip = null;
            ClearLineFileButton.IsEnabled = false;
            ValidateForm();
        }

        /// <summary>
        /// The line file and the station interval are not checked here. They are validated only
        /// when OK is clicked.
        /// </summary>
        private void ValidateForm()
        {
            bool isValid = SelectedDataType != DataType.None &&
                          IsDataTypeAllowed(SelectedDataType) &&
                          !string.IsNullOrEmpty(SelectedDataDirectory);

            OKButton.IsEnabled = isValid;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Checked again at click time because the folder may have been removed after it was
            // browsed.
            if (!Directory.Exists(DataDirTextBox.Text))
            {
                MessageBox.Show("The selected data directory does not exist.",
                    "Invalid Directory", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!string.IsNullOrEmpty(SelectedLineFile) && !File.Exists(SelectedLineFile))
            {
                MessageBox.Show("The selected line file does not exist.",
                    "Invalid Line File", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Copies the checked text box value into the property that callers read.
            SelectedDataDirectory = DataDirTextBox.Text;

            // Zero, negative or non-numeric text is rejected. In that case the dialog stays open
            // and the interval is not saved to UserSettings.
            if (double.TryParse(StationIntervalTextBox.Text, out double interval) && interval > 0)
            {
                StationInterval = interval;
                UserSettings.Instance.StationInterval = interval;
            }
            else
            {
                MessageBox.Show("Station Interval must be a positive number.",
                    "Invalid Station Interval", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An indeterminate (null) checkbox state counts as false.
            RenumberConflictingLines = RenumberConflictsCheckBox.IsChecked == true;

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// A false DialogResult tells the caller to ignore the selection properties.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
