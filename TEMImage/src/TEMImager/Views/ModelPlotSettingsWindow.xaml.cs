/*
 * Runs a modal dialog for editing the model plot's bar width, axis ranges and vertical smoothing.
 * The constructor fills the text boxes from the live plot axes when TEMModelPlotService can supply
 * them, and from the saved UserSettings otherwise. Save parses each box into the public properties
 * and closes with DialogResult true, so the caller should read those properties only after
 * ShowDialog returns true. Cancel closes with false and sets nothing.
 */
using System;
using System.Windows;
using TEMImager.Services;

namespace TEMImager.Views
{
    public partial class ModelPlotSettingsWindow : Window
    {
        public double ModelBarWidth { get; private set; }
        public double XAxisMin { get; private set; }
        public double XAxisMax { get; private set; }
        public double LeftYAxisMin { get; private set; }
        public double LeftYAxisMax { get; private set; }
        public double RightYAxisMin { get; private set; }
        public double RightYAxisMax { get; private set; }
        public bool UseVerticalSmoothing { get; private set; }

        /// <summary>
        /// Takes the width and smoothing flag from the saved settings and always shows the
        /// smoothing checkbox.
        /// </summary>
        public ModelPlotSettingsWindow()
            : this(UserSettings.Instance.ModelBarSettings.ModelBarWidth, UserSettings.Instance.ModelBarSettings.UseVerticalSmoothing, true)
        {
        }

        public ModelPlotSettingsWindow(double modelBarWidth, bool useVerticalSmoothing, bool showVerticalSmoothingOption)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            PopulateSettings(modelBarWidth, useVerticalSmoothing, showVerticalSmoothingOption);
        }

        /// <summary>
        /// A box whose text does not parse, under the current culture, leaves its property
        /// unassigned rather than rejecting the save.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (double.TryParse(ModelBarWidthTextBox.Text, out double modelBarWidth))
            {
                ModelBarWidth = modelBarWidth;
            }

            if (double.TryParse(XAxisMinTextBox.Text, out double xAxisMin))
            {
                XAxisMin = xAxisMin;
            }

            if (double.TryParse(XAxisMaxTextBox.Text, out double xAxisMax))
            {
                XAxisMax = xAxisMax;
            }

            if (double.TryParse(LeftYAxisMinTextBox.Text, out double leftYAxisMin))
            {
                LeftYAxisMin = leftYAxisMin;
            }

            if (double.TryParse(LeftYAxisMaxTextBox.Text, out double leftYAxisMax))
            {
                LeftYAxisMax = leftYAxisMax;
            }

            if (double.TryParse(RightYAxisMinTextBox.Text, out double rightYAxisMin))
            {
                RightYAxisMin = rightYAxisMin;
            }

            if (double.TryParse(RightYAxisMaxTextBox.Text, out double rightYAxisMax))
            {
                RightYAxisMax = rightYAxisMax;
            }

            // IsChecked is a nullable bool, so the indeterminate state (null) counts as false. A
            // hidden checkbox still holds the value passed in, so that value passes back
            // unchanged.
            UseVerticalSmoothing = UseVerticalSmoothingCheckBox.IsChecked == true;

            // In WPF, setting DialogResult is valid only on a window opened with ShowDialog, and
            // it already ends the dialog.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Uses the live axis limits in preference to the saved ones, so the dialog reflects what
        /// is on screen now.
        /// </summary>
        private void PopulateSettings(double modelBarWidth, bool useVerticalSmoothing, bool showVerticalSmoothingOption)
        {
            UserSettings settings = UserSettings.Instance;

            ModelBarWidthTextBox.Text = modelBarWidth.ToString();

            if (TEMModelPlotService.TryGetCurrentModelAxes(
                out double currentModelXAxisMin,
                out double currentModelXAxisMax,
                out double currentModelLeftYAxisMin,
                out double currentModelLeftYAxisMax,
                out double currentModelRightYAxisMin,
                out double currentModelRightYAxisMax))
            {
                // Math.Round rounds halves to even and drops fractions, so limits 0.4 to 12.6 show
                // as 0 and 13, and saving without edits stores these rounded values.
                XAxisMinTextBox.Text = Math.Round(currentModelXAxisMin).ToString();
                XAxisMaxTextBox.Text = Math.Round(currentModelXAxisMax).ToString();

                LeftYAxisMinTextBox.Text = Math.Round(currentModelLeftYAxisMin).ToString();
                LeftYAxisMaxTextBox.Text = Math.Round(currentModelLeftYAxisMax).ToString();

                RightYAxisMinTextBox.Text = Math.Round(currentModelRightYAxisMin).ToString();
                RightYAxisMaxTextBox.Text = Math.Round(currentModelRightYAxisMax).ToString();
            }
            else
            {
                XAxisMinTextBox.Text = Math.Round(settings.ModelBarSettings.ModelaxisSettings.XAxisMin).ToString();
                XAxisMaxTextBox.Text = Math.Round(settings.ModelBarSettings.ModelaxisSettings.XAxisMax).ToString();

                LeftYAxisMinTextBox.Text = Math.Round(settings.ModelBarSettings.ModelaxisSettings.YAxisMin).ToString();
                LeftYAxisMaxTextBox.Text = Math.Round(settings.ModelBarSettings.ModelaxisSettings.YAxisMax).ToString();

                // With no live plot, the right-hand axis falls back to the data-fit axis settings,
                // while the left one uses the model axis settings.
                RightYAxisMinTextBox.Text = Math.Round(settings.ModelBarSettings.DatafitaxisSettings.YAxisMin).ToString();
                RightYAxisMaxTextBox.Text = Math.Round(settings.ModelBarSettings.DatafitaxisSettings.YAxisMax).ToString();
            }

            UseVerticalSmoothingCheckBox.IsChecked = useVerticalSmoothing;
            UseVerticalSmoothingCheckBox.Visibility = showVerticalSmoothingOption
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (!showVerticalSmoothingOption)
            {
                // Shrinks the window so that no blank space is left where the collapsed checkbox
                // was.
                Height = 220;
            }
        }
    }
}
