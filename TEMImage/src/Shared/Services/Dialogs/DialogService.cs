/*
 * Builds and shows modal Avalonia dialogs that ask for numbers: a single width, a min/max range, a
 * colour-scale range in resistivity or conductivity, and left and right y-axis limits. Each prompt
 * finds the active desktop window, builds a panel of text boxes sized and spaced from application
 * resources, and wraps it in a MessageDialog. Validation runs inside CanCloseWithButton, which
 * writes a captured local result and returns true to close, or shows a BubbleTip and returns false
 * to keep the dialog open. The value awaited from ShowForResult is ignored; each method returns
 * the captured result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using FluentThemeAvalonia.Toolkit;
using System.Globalization;
using TEMImage.Lang;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Localization;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.MessageDialogs;
using TEMImage.Shared.UI.MessageDialogs.ViewModels;
using TEMImage.Shared.Utilities.Math;

namespace TEMImage.Shared.Services.Dialogs;

/// <summary>
/// Holds no fields, so every piece of dialog state lives in locals captured by the closures of a
/// single call.
/// </summary>
public sealed class DialogService : IDialogService
{

    /// <summary>
    /// Returns the accepted width, or null on Cancel. If the dialog closes without the handler
    /// accepting a button, result keeps its initial null.
    /// </summary>
    public async Task<double?> PromptAsync(double? currentWidth)
    {
        var parent = GetActiveWindow() ?? throw new InvalidOperationException("no window to show dialog on.");

        var widthBox = new TextBox
        {
            Width = GetRequiredDoubleResource("Width.Control.Minimum"),
            Watermark = Resources.Dialog_WidthWatermark
        };
        widthBox.Classes.Add("field");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = GetSpacing("Space.Small"),
            Children =
            {
                widthBox,
                new TextBlock { Text = Resources.Profile_Meters, VerticalAlignment = VerticalAlignment.Center }
            }
        };

        var messageLabel = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, IsVisible = false };
        var panel = new StackPanel
        {
            Spacing = GetSpacing("Space.Medium"),
            Children =
            {
                messageLabel,
                content
            }
        };

        // Invariant formatting matches the invariant parse below, so a seed such as 1.5
        // round-trips as "1.5" in any locale. A null seed leaves the box empty so the watermark
        // shows.
        widthBox.Text = currentWidth?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

        double? result = null;
        var dialog = MessageDialog.CreateCustom(
            Resources.Dialog_SetModelsWidthTitle,
            panel,
            [
                new MessageDialogButtonViewModel(Resources.Button_Cancel, DialogButtonEnum.Cancel),
                new MessageDialogButtonViewModel(Resources.Dialog_Apply, DialogButtonEnum.Ok)
            ]);

        dialog.CanCloseWithButton = button =>
        {
            if (button.ButtonValue == DialogButtonEnum.Cancel)
            {
                result = null;
                return true;
            }

            // NumberStyles.Float with the invariant culture accepts a sign, a decimal point and an
            // exponent but no thousands separator, so "2,5" fails. Values below 1, such as 0.5,
            // are rejected. NaN fails the comparison.
            if (double.TryParse(
                    widthBox.Text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var width) && width >= 1)
            {
                result = width;
                return true;
            }

            BubbleTip.Show(widthBox, Resources.Dialog_WidthMinValidation);
            return false;
        };

        await dialog.ShowForResult(parent);

        return result;
    }

    /// <summary>
    /// Takes and returns resistivity bounds, whatever unit is shown. For conductivity the seeds are
    /// swapped, so the resistivity maximum seeds the displayed minimum and the reverse.
    /// </summary>
    public async Task<(double? Min, double? Max)> PromptColorScaleRangeAsync(
        double? resistivityMin,
        double? resistivityMax,
        ModelUnit unit)
    {
        var useConductivity = unit == ModelUnit.Conductivity;
        var baseMinLabel = useConductivity ? Resources.Dialog_MinimumConductivity : Resources.Dialog_MinimumResistivity;
        var baseMaxLabel = useConductivity ? Resources.Dialog_MaximumConductivity : Resources.Dialog_MaximumResistivity;
        var minLabel = ModelUnitLabels.WithSymbol(baseMinLabel, unit);
        var maxLabel = ModelUnitLabels.WithSymbol(baseMaxLabel, unit);

        var displayMin = ToDisplaySeed(useConductivity ? resistivityMax : resistivityMin, unit);
        var displayMax = ToDisplaySeed(useConductivity ? resistivityMin : resistivityMax, unit);

        // The 0.1 to 10000 bounds are checked against the displayed values, not against
        // resistivity. No hint text is shown, and seeds use plain notation.
        var (min, max) = await PromptMinMaxAsync(
            Resources.Dialog_SetResistivityRangeTitle,
            minLabel,
            maxLabel,
            displayMin,
            displayMax,
            0.1,
            10000,
            minWatermark: Resources.Dialog_ResistivityMinWatermark,
            maxWatermark: Resources.Dialog_ResistivityMaxWatermark,
            useScientificNotation: false);

        // The inner prompt returns either both values or neither, so a null here means the user
        // cancelled.
        if (min == null || max == null)
        {
            return (null, null);
        }

        // Converts the accepted display range back to resistivity. The displayed seeds and the
        // original resistivity bounds are passed along with it.
        var (rhoMin, rhoMax) = ModelUnitConversion.FromDisplayRangeKeepingSeed(
            min.Value,
            max.Value,
            unit,
            displayMin,
            displayMax,
            resistivityMin,
            resistivityMax);
        return (rhoMin, rhoMax);
    }

    /// <summary>
    /// Gives the value to pre-fill a range box. A missing resistivity, or one whose display
    /// conversion is infinite or NaN, yields null, which leaves the box empty instead of showing a
    /// non-numeric string.
    /// </summary>
    internal static double? ToDisplaySeed(double? resistivity, ModelUnit unit)
    {
        if (!resistivity.HasValue)
        {
            return null;
        }

        var display = ModelUnitConversion.ToDisplay(resistivity.Value, unit);
        if (!double.IsFinite(display))
        {
            return null;
        }

        // For conductivity, round seeds to 10 significant digits. Without this the dialog
        // sees e.g. 55.555555555555536 (the back-conversion artifact of 0.018) and the user
        // has to retype to get a clean value back. resistivity itself stays at full precision;
        // only the dialog suggestion is rounded.
        return unit == ModelUnit.Conductivity
            ? ModelUnitConversion.RoundToSignificantDigits(display, 10)
            : display;
    }

    /// <summary>
    /// Uses the generic range title and labels with plain number formatting.
    /// </summary>
    public async Task<(double? min, double? max)> PromptMinMaxAsync(double? currentMin, double? currentMax, double allowedMin, double allowedMax)
    {
        return await PromptMinMaxAsync(currentMin, currentMax, allowedMin, allowedMax, useScientificNotation: false);
    }

    public async Task<(double? min, double? max)> PromptMinMaxAsync(double? currentMin, double? currentMax, double allowedMin, double allowedMax, bool useScientificNotation)
    {
        return await PromptMinMaxAsync(
            Resources.Dialog_SetRangeTitle,
            Resources.Dialog_Minimum,
            Resources.Dialog_Maximum,
            currentMin,
            currentMax,
            allowedMin,
            allowedMax,
            useScientificNotation: useScientificNotation);
    }

    /// <summary>
    /// The dialog behind every min/max prompt. It returns (null, null) on Cancel, or a pair that
    /// lies inside [allowedMin, allowedMax] with max strictly greater than min.
    /// </summary>
    public async Task<(double? min, double? max)> PromptMinMaxAsync(
        string title,
        string minLabel,
        string maxLabel,
        double? currentMin,
        double? currentMax,
        double allowedMin,
        double allowedMax,
        string? hintText = null,
        string? minWatermark = null,
        string? maxWatermark = null,
        bool useScientificNotation = false)
    {
        var activeWindow = GetActiveWindow();
        if (activeWindow == null)
        {
            throw new InvalidOperationException("No window to show dialog on.");
        }

        var panel = new StackPanel
        {
            Spacing = GetSpacing("Space.Medium")
        };
        // The hint line is added only when it has visible text, so whitespace-only hints add no
        // empty row.
        if (!string.IsNullOrWhiteSpace(hintText))
        {
            panel.Children.Add(new TextBlock
            {
                Text = hintText,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }

        var minBox = new TextBox
        {
            Text = FormatDialogNumber(currentMin, useScientificNotation),
            Watermark = minWatermark
        };
        minBox.Classes.Add("field");
        var maxBox = new TextBox
        {
            Text = FormatDialogNumber(currentMax, useScientificNotation),
            Watermark = maxWatermark
        };
        maxBox.Classes.Add("field");

        panel.Children.Add(new TextBlock { Text = minLabel });
        panel.Children.Add(minBox);
        panel.Children.Add(new TextBlock { Text = maxLabel });
        panel.Children.Add(maxBox);

        (double? min, double? max) result = (null, null);
        var dialog = MessageDialog.CreateCustom(
            title,
            panel,
            [
                new MessageDialogButtonViewModel(Resources.Button_Cancel, DialogButtonEnum.Cancel),
                new MessageDialogButtonViewModel(Resources.Dialog_Apply, DialogButtonEnum.Ok)
            ]);

        dialog.CanCloseWithButton = button =>
        {
            if (button.ButtonValue == DialogButtonEnum.Cancel)
            {
                result = (null, null);
                return true;
            }

            // Both boxes go through MathExpression. If either fails, the tip is anchored on the
            // minimum box, even when only the maximum was bad.
            if (!MathExpression.TryEvaluate(minBox.Text, out var min) ||
                !MathExpression.TryEvaluate(maxBox.Text, out var max))
            {
                BubbleTip.Show(minBox, Resources.Dialog_PleaseEnterNumericValues);
                return false;
            }

            // The bounds are inclusive. With allowedMin 0.1, a value of 0.1 passes and 0.05 is
            // rejected. The message formats the bounds in the current culture.
            if (min < allowedMin || max < allowedMin || min > allowedMax || max > allowedMax)
            {
                BubbleTip.Show(
                    minBox,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Resources.Dialog_ValuesMustBeBetweenFormat,
                        allowedMin,
                        allowedMax));
                return false;
            }

            // An equal pair such as 5 and 5 is rejected along with an inverted one.
            if (max <= min)
            {
                BubbleTip.Show(maxBox, Resources.Dialog_MaximumMustBeGreaterThanMinimum);
                return false;
            }

            // Applies only when both seeds exist. Re-entering the seeded range keeps the dialog
            // open with a no-changes tip, so Apply always reports a real change. The tolerant
            // comparison lets a rounded or reformatted seed still count as unchanged.
            if (currentMin != null && currentMax != null)
            {
                var sameMin = IsSameRangeValue(min, currentMin.Value);
                var sameMax = IsSameRangeValue(max, currentMax.Value);
                if (sameMin && sameMax)
                {
                    BubbleTip.Show(maxBox, Resources.Dialog_NoRangeChanges);
                    return false;
                }
            }

            result = (min, max);
            return true;
        };

        await dialog.ShowForResult(activeWindow);

        return result;
    }

    /// <summary>
    /// Exact equality is tried first, so equal infinities and NaN paired with NaN match
    /// (double.Equals treats NaN as equal to itself). Other non-finite pairs never match. Finite
    /// pairs match within 1e-9 of the larger magnitude. For example, 100 and 100.00000005 differ by
    /// 5e-8, which is within the allowed 1e-7. Near zero the allowance shrinks with the values, so
    /// 0 and 1e-12 do not match.
    /// </summary>
    internal static bool IsSameRangeValue(double a, double b)
    {
        if (a.Equals(b))
        {
            return true;
        }

        if (!double.IsFinite(a) || !double.IsFinite(b))
        {
            return false;
        }

        var scale = Math.Max(Math.Abs(a), Math.Abs(b));
        return Math.Abs(a - b) <= 1e-9 * scale;
    }

    /// <summary>
    /// Null becomes an empty box. The scientific format keeps up to 15 fraction digits and always
    /// writes the exponent sign, so 12345 gives "1.2345e+4" and 0.001 gives "1e-3". Plain mode uses
    /// the invariant default, which still writes 0.00001 as "1E-05".
    /// </summary>
    internal static string FormatDialogNumber(double? value, bool useScientificNotation)
    {
        if (value == null)
        {
            return string.Empty;
        }

        return useScientificNotation
            ? value.Value.ToString("0.###############e+0", CultureInfo.InvariantCulture)
            : value.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns a tuple with one value per bound. Cancel returns the current values unchanged, and
    /// Reset returns all four as null. On Apply, a blank box gives null for that bound alone.
    /// </summary>
    public async Task<(double? leftMin, double? leftMax, double? rightMin, double? rightMax)> PromptYAxisLimitsAsync(
        double? currentLeftMin,
        double? currentLeftMax,
        double? currentRightMin,
        double? currentRightMax)
    {
        var activeWindow = GetActiveWindow();
        if (activeWindow == null)
        {
            throw new InvalidOperationException("No window to show dialog on.");
        }

        var leftMinBox = CreateField(currentLeftMin?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, Resources.Dialog_LeftMinWatermark);
        var leftMaxBox = CreateField(currentLeftMax?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, Resources.Dialog_LeftMaxWatermark);
        var rightMinBox = CreateField(currentRightMin?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, Resources.Dialog_RightMinWatermark);
        var rightMaxBox = CreateField(currentRightMax?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, Resources.Dialog_RightMaxWatermark);

        var panel = new StackPanel
        {
            Spacing = GetSpacing("Space.Medium"),
            Children =
            {
                new TextBlock { Text = Resources.Dialog_LeftYAxisLabel, FontWeight = FontWeight.Bold },
                CreateMinMaxRow(leftMinBox, leftMaxBox),
                new Separator { Margin = new Avalonia.Thickness(0, 6) },
                new TextBlock { Text = Resources.Dialog_RightYAxisLabel, FontWeight = FontWeight.Bold },
                CreateMinMaxRow(rightMinBox, rightMaxBox)
            }
        };

        (double? leftMin, double? leftMax, double? rightMin, double? rightMax) result =
            (currentLeftMin, currentLeftMax, currentRightMin, currentRightMax);
        var dialog = MessageDialog.CreateCustom(
            Resources.Dialog_SetYAxisLimitsTitle,
            panel,
            [
                new MessageDialogButtonViewModel(Resources.Button_Cancel, DialogButtonEnum.Cancel),
                new MessageDialogButtonViewModel(Resources.Dialog_ResetToAuto, DialogButtonEnum.No),
                new MessageDialogButtonViewModel(Resources.Dialog_Apply, DialogButtonEnum.Ok)
            ]);
        // The dialog width comes from a resource key. It must exist and hold a double, or the cast
        // throws.
        dialog.Width = GetRequiredDoubleResource("Window.Width.ExtraSmall");

        dialog.CanCloseWithButton = button =>
        {
            if (button.ButtonValue == DialogButtonEnum.Cancel)
            {
                result = (currentLeftMin, currentLeftMax, currentRightMin, currentRightMax);
                return true;
            }

            // The No button is the Reset-to-auto action. It clears every bound and skips all
            // validation.
            if (button.ButtonValue == DialogButtonEnum.No)
            {
                result = (null, null, null, null);
                return true;
            }

            double? leftMin = null;
            double? leftMax = null;
            double? rightMin = null;
            double? rightMax = null;

            // Each box is evaluated in order, and the first one that fails stops validation with
            // its own tip. Blank boxes are skipped, not treated as zero.
            if (!string.IsNullOrWhiteSpace(leftMinBox.Text))
            {
                if (!MathExpression.TryEvaluate(leftMinBox.Text, out var value))
                {
                    BubbleTip.Show(leftMinBox, Resources.Dialog_InvalidNumberFormat);
                    return false;
                }

                leftMin = value;
            }

            if (!string.IsNullOrWhiteSpace(leftMaxBox.Text))
            {
                if (!MathExpression.TryEvaluate(leftMaxBox.Text, out var value))
                {
                    BubbleTip.Show(leftMaxBox, Resources.Dialog_InvalidNumberFormat);
                    return false;
                }

                leftMax = value;
            }

            if (!string.IsNullOrWhiteSpace(rightMinBox.Text))
            {
                if (!MathExpression.TryEvaluate(rightMinBox.Text, out var value))
                {
                    BubbleTip.Show(rightMinBox, Resources.Dialog_InvalidNumberFormat);
                    return false;
                }

                rightMin = value;
            }

            if (!string.IsNullOrWhiteSpace(rightMaxBox.Text))
            {
                if (!MathExpression.TryEvaluate(rightMaxBox.Text, out var value))
                {
                    BubbleTip.Show(rightMaxBox, Resources.Dialog_InvalidNumberFormat);
                    return false;
                }

                rightMax = value;
            }

            // Order is checked only when both ends of an axis are set, so a single bound such as
            // min 5 with no max is accepted. This dialog has no allowed-range check and no
            // no-changes check.
            if (leftMin != null && leftMax != null && leftMax <= leftMin)
            {
                BubbleTip.Show(leftMaxBox, Resources.Dialog_LeftMaximumMustBeGreaterThanMinimum);
                return false;
            }

            if (rightMin != null && rightMax != null && rightMax <= rightMin)
            {
                BubbleTip.Show(rightMaxBox, Resources.Dialog_RightMaximumMustBeGreaterThanMinimum);
                return false;
            }

            result = (leftMin, leftMax, rightMin, rightMax);
            return true;
        };

        await dialog.ShowForResult(activeWindow);

        return result;
    }

    /// <summary>
    /// Lays out two equal star columns. The left holds the minimum box and the right, placed in
    /// column 1, holds the maximum box. Both use the generic Minimum and Maximum captions.
    /// </summary>
    private static Grid CreateMinMaxRow(TextBox minBox, TextBox maxBox)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = GetSpacing("Space.Medium")
        };

        var left = CreateFieldColumn(Resources.Dialog_Minimum, minBox);
        var right = CreateFieldColumn(Resources.Dialog_Maximum, maxBox);
        Grid.SetColumn(right, 1);

        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Places a caption-sized label above its text box. The FontSize.Caption resource must be a
    /// double.
    /// </summary>
    private static StackPanel CreateFieldColumn(string label, TextBox textBox)
    {
        return new StackPanel
        {
            Spacing = GetSpacing("Space.Small"),
            Children =
            {
                new TextBlock { Text = label, FontSize = GetRequiredDoubleResource("FontSize.Caption") },
                textBox
            }
        };
    }

    private static TextBox CreateField(string text, string watermark)
    {
        var textBox = new TextBox { Text = text, Watermark = watermark };
        textBox.Classes.Add("field");
        return textBox;
    }

    private static double GetSpacing(string resourceKey)
    {
        return GetRequiredDoubleResource(resourceKey);
    }

    /// <summary>
    /// Every spacing, width and font-size key must resolve to a boxed double. A missing key or a
    /// null Application.Current throws, and a key holding another type throws InvalidCastException.
    /// </summary>
    private static double GetRequiredDoubleResource(string resourceKey)
    {
        return (double)Application.Current!.FindResource(resourceKey)!;
    }

    /// <summary>
    /// Prefers the first window with IsActive set and falls back to MainWindow. Under a lifetime
    /// that is not a classic desktop one it returns null, and the callers then throw
    /// InvalidOperationException.
    /// </summary>
    private static Window? GetActiveWindow()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return lifetime.Windows.FirstOrDefault(w => w.IsActive) ?? lifetime.MainWindow;
        }

        return null;
    }
}
