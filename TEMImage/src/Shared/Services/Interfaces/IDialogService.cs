using System.Threading.Tasks;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Services.Interfaces;

/// <summary>Small input dialogs for plot widths, colour-scale ranges, min/max values and Y-axis limits.</summary>
public interface IDialogService
{
    /// <summary>
    /// The dialogs return nullable values. In the min/max results, each bound is nullable on its
    /// own.
    /// </summary>
    Task<double?> PromptAsync(double? currentWidth);
    Task<(double? Min, double? Max)> PromptColorScaleRangeAsync(double? resistivityMin, double? resistivityMax, ModelUnit unit);
    Task<(double? min, double? max)> PromptMinMaxAsync(double? currentMin, double? currentMax, double allowedMin, double allowedMax);
    /// <summary>
    /// The same as the previous overload, plus a choice of scientific notation.
    /// </summary>
    Task<(double? min, double? max)> PromptMinMaxAsync(double? currentMin, double? currentMax, double allowedMin, double allowedMax, bool useScientificNotation);
    Task<(double? min, double? max)> PromptMinMaxAsync(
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
        bool useScientificNotation = false);
    /// <summary>
    /// Left and right axis limits are prompted together and returned as four separate nullable
    /// values.
    /// </summary>
    Task<(double? leftMin, double? leftMax, double? rightMin, double? rightMax)> PromptYAxisLimitsAsync(
        double? currentLeftMin,
        double? currentLeftMax,
        double? currentRightMin,
        double? currentRightMax);
}
