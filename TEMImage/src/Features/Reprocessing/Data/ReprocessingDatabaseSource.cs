namespace TEMImage.Features.Reprocessing.Data;

/// <summary>
/// Names the database transaction Reprocessing opens when its pipeline runs off
/// the foreground: the raw-filter, raw-stacking and station-filter recompute a
/// reprocess or a line-assignment restack performs.
/// </summary>
public class ReprocessingDatabaseSource
{
    /// <summary>
    /// This tag is passed with every transaction Reprocessing opens on the database.
    /// </summary>
    public const string SourceName = nameof(Reprocessing);
}
