/*
 * Lets the user edit map marker sizes and colors held on the shared UserSettings.Instance. The
 * constructor preselects combo box items whose displayed text matches the current values. Save
 * reads the selections back: it parses sizes as integers and turns color names into OxyColor
 * through a name-to-hex table. It then asks the main window to persist the settings and restyle
 * the live GPS marker. GetColorHex and OxyColorToName are inverse tables over the same ten color
 * names, and items are matched against them by text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OxyPlot;

namespace TEMImager.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The Loaded handler reads this index, so a value assigned after construction still takes
        /// effect.
        /// </summary>
        public int InitialTabIndex { get; set; } // Property to hold the starting tab index

        public SettingsWindow()
        {
            InitializeComponent();
            // The tab is chosen on Loaded rather than in the constructor, because InitialTabIndex
            // is typically assigned only after the constructor returns.
            Loaded += SettingsWindow_Loaded; // Add event handler for the Loaded event
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // This runs after InitializeComponent, so the combo boxes already exist.
            PopulateSettings();
        }

        private void SettingsWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            // Set the tab selection after the window is fully loaded
            SettingsTabControl.SelectedIndex = InitialTabIndex;
        }

        private void PopulateSettings()
        {
            var settings = UserSettings.Instance;

            // Items are matched by text. A size of 8 becomes "8" and is compared with each item's
            // Content. If no item matches, FirstOrDefault gives null and the box shows no
            // selection.
            SizeOfSoundingsMarkersComboBox.SelectedItem = SizeOfSoundingsMarkersComboBox.Items
                .Cast<ComboBoxItem>()
                .FirstOrDefault(x => x.Content.ToString() == settings.MapSettings.SizeOfSoundingsMarkers.ToString());

            SizeOfCurrentLineMarkersComboBox.SelectedItem = SizeOfCurrentLineMarkersComboBox.Items
                .Cast<ComboBoxItem>()
                .FirstOrDefault(x => x.Content.ToString() == settings.MapSettings.SizeOfCurrentLineMarkers.ToString());

            SizeOfLiveGPSMarkerComboBox.SelectedItem = SizeOfLiveGPSMarkerComboBox.Items
                .Cast<ComboBoxItem>()
                .FirstOrDefault(x => x.Content.ToString() == settings.MapSettings.SizeOfLiveGPSMarker.ToString());

            // New color settings
            ColorOfSoundingsComboBox.SelectedItem = ColorOfSoundingsComboBox.Items
                .Cast<ComboBoxItem>()
                .FirstOrDefault(x => x.Content.ToString() == OxyColorToName(settings.MapSettings.ColorOfSoundings));

            // Colors are mapped through OxyColorToName, so a color outside its table preselects
            // "Yellow".
            ColorOfCurrentLineComboBox.SelectedItem = ColorOfCurrentLineComboBox.Items
                .Cast<ComboBoxItem>()
                .FirstOrDefault(x => x.Content.ToString() == OxyColorToName(settings.MapSettings.ColorOfCurrentLine));

            ColorOfLiveGPSComboBox.SelectedItem = ColorOfLiveGPSComboBox.Items
                .Cast<ComboBoxItem>()
                .FirstOrDefault(x => x.Content.ToString() == OxyColorToName(settings.MapSettings.ColorOfLiveGPS));
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var settings = UserSettings.Instance;

            // This assumes each box has a selected item whose text is a plain integer, because the
            // cast and int.Parse are not guarded.
            settings.MapSettings.SizeOfSoundingsMarkers = int.Parse(((ComboBoxItem)SizeOfSoundingsMarkersComboBox.SelectedItem).Content.ToString());
            settings.MapSettings.SizeOfCurrentLineMarkers = int.Parse(((ComboBoxItem)SizeOfCurrentLineMarkersComboBox.SelectedItem).Content.ToString());
            settings.MapSettings.SizeOfLiveGPSMarker = int.Parse(((ComboBoxItem)SizeOfLiveGPSMarkerComboBox.SelectedItem).Content.ToString());

            // New color settings
            settings.MapSettings.ColorOfSoundings = OxyColor.Parse(GetColorHex(((ComboBoxItem)ColorOfSoundingsComboBox.SelectedItem).Content.ToString()));
            // Each color goes from name to hex to OxyColor. For example, "Orange" becomes
            // "#FFA500", then R255 G165 B0, which OxyColorToName maps back to "Orange".
            settings.MapSettings.ColorOfCurrentLine = OxyColor.Parse(GetColorHex(((ComboBoxItem)ColorOfCurrentLineComboBox.SelectedItem).Content.ToString()));
            settings.MapSettings.ColorOfLiveGPS = OxyColor.Parse(GetColorHex(((ComboBoxItem)ColorOfLiveGPSComboBox.SelectedItem).Content.ToString()));

            // Save updated settings
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.SaveUserSettings();
                mainWindow.UpdateLiveGpsMarkerStyle();
            }

            // The window closes whether or not the main window was found.
            Close();
        }

        // Helper Methods to convert color names into hex values
        private string GetColorHex(string colorName)
        {
            // An unknown name throws ArgumentException, and SaveButton_Click does not catch it.
            return colorName switch
            {
                "Yellow" => "#FFFF00",
                "Red" => "#FF0000",
                "Blue" => "#0000FF",
                "Green" => "#008000",
                "Orange" => "#FFA500",
                "Purple" => "#800080",
                "Brown" => "#A52A2A",
                "Pink" => "#FFC0CB",
                "Gray" => "#808080",
                "Black" => "#000000",
                _ => throw new ArgumentException("Invalid color name")
            };
        }

        // Outputs the color name from an OxyPlot OxyColor. This is useful when restoring previous settings
        private string OxyColorToName(OxyColor color)
        {
            // Match the color to a hex
            if (color.R == 255 && color.G == 255 && color.B == 0) return "Yellow"; // Yellow (#FFFF00)
            // Only R, G and B are compared, so alpha is ignored. Each test mirrors one GetColorHex
            // entry.
            if (color.R == 255 && color.G == 0 && color.B == 0) return "Red"; // Red (#FF0000)
            if (color.R == 0 && color.G == 0 && color.B == 255) return "Blue"; // Blue (#0000FF)
            if (color.R == 0 && color.G == 128 && color.B == 0) return "Green"; // Green (#008000)
            if (color.R == 255 && color.G == 165 && color.B == 0) return "Orange"; // Orange (#FFA500)
            if (color.R == 128 && color.G == 0 && color.B == 128) return "Purple"; // Purple (#800080)
            if (color.R == 165 && color.G == 42 && color.B == 42) return "Brown"; // Brown (#A52A2A)
            if (color.R == 255 && color.G == 192 && color.B == 203) return "Pink"; // Pink (#FFC0CB)
            if (color.R == 128 && color.G == 128 && color.B == 128) return "Gray"; // Gray (#808080)
            if (color.R == 0 && color.G == 0 && color.B == 0) return "Black"; // Black (#000000)

            // Any unlisted color, for example R10 G20 B30, falls back to "Yellow". Saving without
            // changing that box would then store yellow.
            return "Yellow";
        }
    }
}
