namespace TEMImage.Features.FileImport.Domain.Entities;

/// <summary>
/// Outcome of adding one <c>stbFile</c> to the database: its new id, its
/// measurements, and the accounting that feeds the import summary.
/// </summary>
/// <param name="StbId">Primary key of the inserted <c>stbFile</c> row.</param>
/// <param name="ProtocolHash">Hash of the source <c>.STB</c> file.</param>
/// <param name="RawData">Parsed measurements of the file.</param>
/// <param name="RecordsImportedWithoutLine">Measurements saved without a line.</param>
/// <param name="RecordsInExistingCoverage">
/// Records of this file inside coverage imported by an earlier file.
/// </param>
/// <param name="Renumbering">Renumbering these lines required; <see langword="null"/> when none did.</param>
public sealed record StbImportOutcome(
    long StbId,
    string ProtocolHash,
    ICollection<RawData> RawData,
    int RecordsImportedWithoutLine,
    int RecordsInExistingCoverage,
    StationRenumbering? Renumbering = null,
    IReadOnlyList<string>? StationFileWarnings = null,
    int RecordsWithoutGpsFix = 0,
    int RecordsUsingStationPosition = 0,
    bool HasTransmitterOnlyHeader = false,
    double? LowHighMomentCurrent = null)
{
    /// <summary>
    /// Saved records that had no valid GPS fix.
    /// </summary>
    public int RecordsWithoutGpsFix { get; init; } = RecordsWithoutGpsFix;

    /// <summary>
    /// Records whose position was taken from the station map.
    /// </summary>
    public int RecordsUsingStationPosition { get; init; } = RecordsUsingStationPosition;

    /// <summary>
    /// Whether the .STB's header came from a transmitter-only file.
    /// </summary>
    public bool HasTransmitterOnlyHeader { get; init; } = HasTransmitterOnlyHeader;

    /// <summary>
    /// The low-moment current taken from a transmitter-only .STB;
    /// <see langword="null"/> when the header's own value applies.
    /// </summary>
    public double? LowHighMomentCurrent { get; init; } = LowHighMomentCurrent;
}
