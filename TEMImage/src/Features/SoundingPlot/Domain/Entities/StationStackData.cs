using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Domain.Entities;

/// <summary>
/// Lightweight holder used by the ViewModel (and the ShellViewModel File → Sounding handoff)
/// to carry pre-loaded per-station stack arrays into the plot. Sources the fields it needs
/// without pulling in the whole <c>EMSounding</c> object graph.
///
/// <para>
/// <strong>Why two db values?</strong> <c>DbDt</c> is the per-depth post-collapse array
/// for the station (length = Number of Sample-Time Triggers-1); <c>TransmitterMoment</c>
/// picks the boat-side vs ground-side curve. <c>Std</c> is the optional per-depth
/// standard-deviation profile used by the «Line-only σ» display mode.
/// </para>
///
/// <para>
/// Nothing here is «selected by default» — that decision lives in the ViewModel, which
/// uses <c>BoatStationKeys</c> from <c>ShellViewModel</c> to paint boat vs steely.
/// </para>
/// </summary>
public sealed class StationStackData
{
    /// <summary>Station.Id (DB).</summary>
    public long   StationId           { get; }
    /// <summary>Which moment the dB/dt array belongs to: Low | High.</summary>
    public MomentType TransmitterMoment { get; }
    /// <summary>
    /// Physical key: the station «site number + logical channel» pair that draws a boat/steely
    /// line as one line even when its data is split across two moments (boat line 3 on Low +
    /// line 3 on High = one visible curve). Empty string for legacy callers who do not set it;
    /// in that case the station is not connected to a moment-sibling from the outside.
    /// </summary>
    public string PhysicalStationKey  { get; }
    /// <summary>Per-depth dB/dt values for this station + moment; width = number of joint samples.</summary>
    public IReadOnlyList<float> DbDt  { get; }
    /// <summary>Per-depth σ values (optional). Width always matches <c>DbDt.Count</c>.</summary>
    public IReadOnlyList<float> Std  { get; }
    /// <summary>Per-depth <see cref="FilteringReason"/> flags (optional).
    /// When the chart plot hides filtered gates it strikes the non-zero entries through with
    /// red Xs at their depths; None (void) entries draw normal σ segments.</summary>
    public IReadOnlyList<FilteringReason>? Filtered { get; }
    /// <summary>Transmitter current in amperes (optional). Emitted from EM4L0 right after the
    /// stacking pass and saved in the Sounding calibration; when non-null the plot header is
    /// stamped with it. For files without EM4L0 the value stays null and the header label
    /// hides the «, Tx current N A» suffix.</summary>
    public double? TxCurrent { get; }

    /// <param name="stationId">Station.Id from the datafile.</param>
    /// <param name="moment">Moment of the curve described in <paramref name="dbdt"/>.</param>
    /// <param name="physicalStationKey">Physical key joining the station's curves across moments.</param>
    /// <param name="dbdt">Array of boat or ground dB/dt values; length = number of surviving samples.</param>
    /// <param name="std">Optional per-depth σ; <see langword="null"/> — σ will not be drawn and «σ» will stay empty.</param>
    /// <param name="filtered">Optional per-depth reason for filtering; used by the display option
    /// «Gates with any filtering» — crosses red Xs at gates whose reason != None.</param>
    /// <param name="txCurrent">Transmitter current in amperes from EM4L0, or <see langword="null"/>
    /// when the file lacks an EM4L0 block; passed down to the header.</param>
    public StationStackData(
        long                                        stationId,
        MomentType                                  moment,
        string                                      physicalStationKey,
        IReadOnlyList<float>                        dbdt,
        IReadOnlyList<float>?                       std,
        IReadOnlyList<FilteringReason>?            filtered = null,
        double?                                     txCurrent = null)
    {
        // The constructor does not check that std or filtered have the same length as dbdt; any
        // such match depends on the caller.
        StationId          = stationId;
        TransmitterMoment  = moment;
        // Stored as given: an empty string leaves the station unjoined to any moment-sibling, and
        // no check rejects null here.
        PhysicalStationKey = physicalStationKey;
        // A null dbdt becomes an empty array, so DbDt is never null and a station with no samples
        // draws no points.
        DbDt               = dbdt ?? Array.Empty<float>();
        // The null-forgiving operator only silences the compiler; a null std is stored as null, so
        // Std can be null at runtime even though its type says otherwise, and readers must check
        // it before taking Count.
        Std                = std!;
        // Kept null when absent rather than replaced by an empty list, so callers can tell "no
        // filter data" from "no gates filtered".
        Filtered           = filtered;
        // Null means no current is known and the header omits the current suffix; zero is a real
        // value and would still be shown.
        TxCurrent          = txCurrent;
    }
}
