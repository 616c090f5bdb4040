/*
 * Carries four independent flags for which data kinds changed: raw stacks, station stacks, lines
 * and the database. Any combination of the four may be set, including none.
 */
namespace TEMImage.Features.DataPlot.Domain.Entities;

public readonly struct DataStackChangeNotification
{
    public DataStackChangeNotification(bool rawStacksChanged, bool stationStacksChanged, bool linesChanged, bool databaseChanged)
    {
        RawStacksChanged = rawStacksChanged;
        StationStacksChanged = stationStacksChanged;
        LinesChanged = linesChanged;
        DatabaseChanged = databaseChanged;
    }

    public bool RawStacksChanged { get; }

    public bool StationStacksChanged { get; }

    public bool LinesChanged { get; }

    public bool DatabaseChanged { get; }
}
