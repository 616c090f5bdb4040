/*
 * Holds optional start and end bounds for the X and Y axes.
 */
namespace MITEVEX.Core.ViewModels.ViewModels.Charts;

public class ChartSection
{
    public double? XAxisStart { get; set; }
    public double? XAxisEnd { get; set; }

    public double? YAxisStart { get; set; }
    public double? YAxisEnd { get; set; }
}
