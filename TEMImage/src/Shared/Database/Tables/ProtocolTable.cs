using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// The instrument protocol of a project: gate times and waveforms in seconds, coil and loop
/// geometry in metres, target currents as [low moment, high moment].
/// </summary>
[Table]
public class ProtocolTable
{
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long ProtocolId { get; set; }

    /// <summary>
    /// The index is not unique, so one project may hold several protocol rows. They are deleted
    /// with the project.
    /// </summary>
    [Column( ForeignKeyTable = typeof( ProjectsTable ),
             ForeignKeyColumn = "ProjectId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long ProjectId { get; set; }

    public string ProtocolHash { get; set; } = string.Empty;

    public DateTime ImportedAt { get; set; }

    public InstrumentType InstrumentType { get; set; }

    /// <summary>
    /// Each moment has its own open, centre and close gate times.
    /// </summary>
    public List<double> HighMomentGateOpenTimes { get; set; } = [];
    public List<double> HighMomentGateCenterTimes { get; set; } = [];
    public List<double> HighMomentGateCloseTimes { get; set; } = [];
    public List<double> LowMomentGateOpenTimes { get; set; } = [];
    public List<double> LowMomentGateCenterTimes { get; set; } = [];
    public List<double> LowMomentGateCloseTimes { get; set; } = [];

    /// <summary>
    /// Two entries, ordered as [low moment, high moment].
    /// </summary>
    public List<double> TargetCurrents { get; set; } = [];

    public double UniStd { get; set; }

    /// <summary>
    /// Waveform time and amplitude lists form pairs for each moment.
    /// </summary>
    public List<double> HighMomentWaveformTime { get; set; } = [];
    public List<double> LowMomentWaveformTime { get; set; } = [];
    public List<double> HighMomentWaveformAmplitude { get; set; } = [];
    public List<double> LowMomentWaveformAmplitude { get; set; } = [];

    public double HighMomentPeriodTime { get; set; }
    public double LowMomentPeriodTime { get; set; }

    public double[] RxCoilPosition { get; set; } = [];
    public double[] TxCoilPosition { get; set; } = [];
    public double[] TxXYLength { get; set; } = [];

    /// <summary>
    /// Gps0Position is the only array column that may be null.
    /// </summary>
    [Column( NotNull = false )]
    public double[]? Gps0Position { get; set; }

    public double[] FilterCutOffs { get; set; } = [];

    public int GateShapeChannelA { get; set; }
    public double GateShapeChannelAParameter1 { get; set; }
    public int GateShapeChannelB { get; set; }
    public double GateShapeChannelBParameter1 { get; set; }

    public double TxCoilArea { get; set; }
    public int TxLoopTurns { get; set; }
    public double HMCalibrationFactor { get; set; }
    public double LMCalibrationFactor { get; set; }
    public double LMGateTimeShift { get; set; }
    public double HMGateTimeShift { get; set; }

    public double BarWidth { get; set; }
}
