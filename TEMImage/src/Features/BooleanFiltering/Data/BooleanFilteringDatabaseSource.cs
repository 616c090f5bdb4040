namespace TEMImage.Features.BooleanFiltering.Data;

/// <summary>
/// Transaction source constants for the <c>BooleanFiltering</c> assembly.
/// </summary>
public class BooleanFilteringDatabaseSource
{
    /// <summary>
    /// Transaction source for boolean-filtering reads and writes.
    /// </summary>
    public const string SourceName = "BooleanFiltering";
}
