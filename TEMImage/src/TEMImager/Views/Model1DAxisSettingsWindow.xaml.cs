/*
 * Shows a modal dialog that edits the two axis ranges of the 1D model plot: resistivity on the
 * horizontal axis and depth on the vertical axis. The constructor fills the four text boxes with
 * the current bounds. The OK handler validates the boxes in order, stops at the first bad value
 * with a warning, and only when all four pass does it publish the bounds and close with a true
 * dialog result.
 */
using System.Globalization;
using System.Windows;

namespace TEMImager.Views;

public partial class Model1DAxisSettingsWindow : Window
{
    /// <summary>
    /// These keep their default of 0 until every check in OkButton_Click passes, so callers should
    /// read them only after ShowDialog returns true.
    /// </summary>
    public double XAxisMin { get; private set; }
    public double XAxisMax { get; private set; }
    public double YAxisMin { get; private set; }
    public double YAxisMax { get; private set; }

    public Model1DAxisSettingsWindow(double xMin, double xMax, double yMin, double yMax)
    {
        InitializeComponent();
        // Formats with the invariant culture so the text parses back through TryParseAxisValue,
        // which uses the same culture.
        XAxisMinTextBox.Text = xMin.ToString("G", CultureInfo.InvariantCulture);
        XAxisMaxTextBox.Text = xMax.ToString("G", CultureInfo.InvariantCulture);
        YAxisMinTextBox.Text = yMin.ToString("G", CultureInfo.InvariantCulture);
        YAxisMaxTextBox.Text = yMax.ToString("G", CultureInfo.InvariantCulture);
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // The resistivity axis is logarithmic, so its minimum must be strictly positive.
        if (!TryParseAxisValue(XAxisMinTextBox.Text, out var xAxisMin) || xAxisMin <= 0)
        {
            MessageBox.Show(this, "Resistivity minimum must be a positive number.", "Axis Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TryParseAxisValue(XAxisMaxTextBox.Text, out var xAxisMax) || xAxisMax <= xAxisMin)
        {
            MessageBox.Show(this, "Resistivity maximum must be greater than the minimum.", "Axis Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Depth minimum has no sign restriction, since the depth axis is linear.
        if (!TryParseAxisValue(YAxisMinTextBox.Text, out var yAxisMin))
        {
            MessageBox.Show(this, "Depth minimum must be a number.", "Axis Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TryParseAxisValue(YAxisMaxTextBox.Text, out var yAxisMax) || yAxisMax <= yAxisMin)
        {
            MessageBox.Show(this, "Depth maximum must be greater than the minimum.", "Axis Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        XAxisMin = xAxisMin;
        XAxisMax = xAxisMax;
        YAxisMin = yAxisMin;
        YAxisMax = yAxisMax;
        // Setting DialogResult closes the dialog and makes ShowDialog return true; every earlier
        // return leaves the dialog open for correction.
        DialogResult = true;
    }

    private static bool TryParseAxisValue(string? text, out double value)
    {
        // Uses the invariant culture with thousands separators allowed, so "1,000" parses as 1000
        // and "1e3" is accepted through the Float style.
        return double.TryParse(
            text,
            NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out value);
    }
}
