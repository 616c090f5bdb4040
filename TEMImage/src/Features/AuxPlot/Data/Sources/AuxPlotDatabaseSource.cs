/*
 * Holds one constant naming the AuxPlot database source.
 */
namespace TEMImage.Features.AuxPlot.Data.Sources;

public static class AuxPlotDatabaseSource
{
    public const string Database = "AuxPlot";
}
