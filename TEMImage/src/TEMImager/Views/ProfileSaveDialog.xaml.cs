/*
 * Asks for a profile name and a positive search radius in meters, and sets DialogResult to true
 * only when both are valid. Callers read ProfileName and SearchRadiusMeters after ShowDialog; the
 * radius stays null if the dialog is cancelled.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace TEMImager.Views
{
    public partial class ProfileSaveDialog : Window
    {
        /// <summary>
        /// Trimmed on every read from the live text box.
        /// </summary>
        public string ProfileName => NameBox.Text.Trim();
        public double? SearchRadiusMeters { get; private set; }

        public ProfileSaveDialog(string title = "Save Profile", string defaultName = "New Profile", double defaultRadiusMeters = 50.0)
        {
            InitializeComponent();
            Title = title;
            NameBox.Text = defaultName;
            // Written in invariant culture so the default text round-trips through the invariant
            // parse in Ok_Click.
            RadiusBox.Text = defaultRadiusMeters.ToString(CultureInfo.InvariantCulture);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                MessageBox.Show("Profile name is required.");
                return;
            }

            // Invariant parsing accepts "12.5" but rejects "12,5", since thousands separators are
            // not allowed; zero and negative values are refused.
            if (!double.TryParse(RadiusBox.Text.Trim(),
                                 NumberStyles.Float,
                                 CultureInfo.InvariantCulture,
                                 out var radius) ||
                radius <= 0.0)
            {
                MessageBox.Show("Enter a valid positive search radius in meters.");
                return;
            }

            SearchRadiusMeters = radius;
            DialogResult = true;
            Close();
        }
    }
}
