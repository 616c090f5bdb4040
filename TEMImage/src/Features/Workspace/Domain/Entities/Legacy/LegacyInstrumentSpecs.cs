namespace TEMImage.Features.Workspace.Domain.Entities.Legacy;

/// <summary>
/// Immutable snapshot of an older instrument's settings. Record equality compares the list members
/// by reference, so two specs built with equal but separate lists are not equal. Nothing here
/// checks that the open, center and close lists are the same length or that waveform time and
/// amplitude lists pair up, so callers must keep them aligned index by index.
/// </summary>
public sealed record LegacyInstrumentSpecs(
    /// <summary>Equipment identity (e.g. "PatternGEM", "SmartTx").</summary>
    string InstrumentType,

    // ── Low-moment gate timing (seconds) ──

    /// <summary>LM measurement gate open times (start of integration).</summary>
    IReadOnlyList<double> LmGateOpenTime,
    /// <summary>LM measurement gate center times.</summary>
    IReadOnlyList<double> LmGateCenterTime,
    /// <summary>LM measurement gate close times (end of integration).</summary>
    IReadOnlyList<double> LmGateCloseTime,

    // ── High-moment gate timing (seconds) ──

    /// <summary>HM measurement gate open times.</summary>
    IReadOnlyList<double> HmGateOpenTime,
    /// <summary>HM measurement gate center times.</summary>
    IReadOnlyList<double> HmGateCenterTime,
    /// <summary>HM measurement gate close times.</summary>
    IReadOnlyList<double> HmGateCloseTime,

    // ── LM waveform shape ──

    /// <summary>Waveform time breakpoints defining the LmWaveform shape.</summary>
    IReadOnlyList<double> LmWaveformTime,
    /// <summary>Waveform amplitude breakpoints defining the LmWaveform shape.</summary>
    IReadOnlyList<double> LmWaveformAmplitude,
    /// <summary>Full cycle period of the LM waveform in seconds.</summary>
    double LmWaveformPeriod,

    // ── HM waveform shape ──

    /// <summary>Waveform time breakpoints for the HM waveform shape.</summary>
    IReadOnlyList<double> HmWaveformTime,
    /// <summary>Waveform amplitude breakpoints for the HM waveform shape.</summary>
    IReadOnlyList<double> HmWaveformAmplitude,
    /// <summary>Full cycle period of the HM waveform in seconds.</summary>
    double HmWaveformPeriod,

    // ── Target currents & data factors ──

    /// <summary>Peak current achieved by the LM waveform in amperes.</summary>
    double LmTargetCurrent,
    /// <summary>Peak current achieved by the HM waveform in amperes.</summary>
    double HmTargetCurrent,
    /// <summary>Final multiplication factor applied to LM data.</summary>
    double LmDataFactor,
    /// <summary>Final multiplication factor applied to HM data.</summary>
    double HmDataFactor,
    /// <summary>LM integration center times shifted by this amount.</summary>
    double LmGateTimeShift,
    /// <summary>HM integration center times shifted by this amount.</summary>
    double HmGateTimeShift,

    // ── Geometry ──

    /// <summary>Receiver coil position relative to Tx. [Up, Left, Toward, Horizontal distance].</summary>
    IReadOnlyList<double> RxCoilPosition,
    /// <summary>Transmitter center position in the flight-constrained coordinate system.</summary>
    IReadOnlyList<double> TxLoopPosition,
    /// <summary>Actual transmitter dimensions propagated from the TX equipment. [X, Y].</summary>
    IReadOnlyList<double> TxLoopXyLength,
    /// <summary>Number of primary loop turns (propagated from TX equipment).</summary>
    int TxLoopTurns,
    /// <summary>Primary loop area (propagated from TX equipment).</summary>
    double TxLoopArea,

    // ── Instrument settings ──

    /// <summary>Signal filter cutoff frequencies in Hz.</summary>
    IReadOnlyList<double> FilterCutOffs,
    /// <summary>Gate shape index: 1=Wedge, 2=Lin, 3=Log, 4=Bklog.</summary>
    int GateShape,
    /// <summary>Shape parameter (0-11, meaning depends on GateShape).</summary>
    double GateShapeParameter1,
    /// <summary>UTM zone number.</summary>
    int UtmZone,
    /// <summary>UTM zone letter designator.</summary>
    char UtmZoneLetter
);
